namespace Calrivan.World.Ports;

/// <summary>What wore a piece down.</summary>
public enum WearCause : byte { Death = 1, Revive = 2 }
