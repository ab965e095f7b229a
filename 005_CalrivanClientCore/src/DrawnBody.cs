using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>a render seam: one drawn body's enclosing circle, id pinned,
/// that a swept contact is judged against.</summary>
public readonly record struct DrawnBody(uint Id, int X, int Y, int RadiusMm);
