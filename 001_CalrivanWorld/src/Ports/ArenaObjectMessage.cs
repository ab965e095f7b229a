namespace Calrivan.World.Ports;

/// <summary>
/// An arena edit sent as a message: the point and the operation on it.
/// </summary>
public readonly record struct ArenaObjectMessage(int Point, ArenaOp Op);
