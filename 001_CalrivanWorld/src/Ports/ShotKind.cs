namespace Calrivan.World.Ports;

/// <summary>
/// The bow's shot kinds.
/// </summary>
public enum ShotKind : byte { Drawn = 0, Snap = 1, Full = 2, True = 3 }
