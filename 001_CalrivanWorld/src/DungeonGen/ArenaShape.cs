namespace Calrivan.World.DungeonGen;

/// <summary>
/// One arena kind: its id, role, footprint in millimetres, doorway sockets and an optional
/// reach rectangle relative to the arena's origin.
/// </summary>
public sealed record ArenaShape(
    string Id,
    ArenaRole Role,
    int SizeXMm,
    int SizeZMm,
    GenSocket[] Sockets,
    GenRect? Reach = default)
{
    /// <summary>The reach rectangle moved to an arena placed at (x, z), or null when there is none.</summary>
    public GenRect? ReachAt(int x, int z) =>
        Reach is { } r ? new GenRect(x + r.MinX, z + r.MinZ, x + r.MaxX, z + r.MaxZ) : null;
}
