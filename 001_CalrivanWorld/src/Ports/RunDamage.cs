namespace Calrivan.World.Ports;

/// <summary>
/// The same blow, its base and its added part broken out - so a client can show where the
/// damage came from instead of just the total.
/// </summary>
public readonly record struct RunDamage(long Base, long Added);
