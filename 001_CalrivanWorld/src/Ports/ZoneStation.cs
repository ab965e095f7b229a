namespace Calrivan.World.Ports;

/// One station the renderer paints: a typed station at a cell.
public readonly record struct ZoneStation(uint Kind, int X, int Y);
