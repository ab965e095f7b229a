namespace Calrivan.World.Ports;

/// <summary>A respawn at the given position, for clients.</summary>
public readonly record struct RespawnedMessage(int X, int Y);
