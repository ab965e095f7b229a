namespace Calrivan.World.DungeonGen;

/// <summary>
/// A named attachment point on a facade: an anchor (world-space X and Z) and the side it
/// faces.
/// </summary>
public readonly record struct GenSocket(string Name, int X, int Z, GenSide Side);
