namespace Calrivan.World.Village;

/// <summary>
/// The kinds of a village segment.
/// </summary>
public enum VSegKind : byte { Hidden = 0, Walk = 1, Act = 2 }
