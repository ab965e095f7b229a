namespace Calrivan.World.Ports;

/// <summary>
/// A zone's hearth: the position the zone grows from. Owner: sim-world.
/// </summary>
public readonly record struct ZoneHearth(int X, int Y);
