namespace Calrivan.World.Ports;

/// <summary>What a shield bash lands: shove the monsters on the tile ahead one tile along it.</summary>
public readonly record struct ShoveMessage(int Dx, int Dy);
