namespace Calrivan.World.Ports;

/// <summary>One pocket of a map's cave band: walkable ground of its own, beside the
/// overworld's bounds, in world millimetres.</summary>
/// <param name="Id">The cave's id.</param>
public readonly record struct ZoneCave(uint Id, int MinX, int MinY, int MaxX, int MaxY)
{
    /// <summary>
    /// Both edges are inclusive, so a point on MaxX or MaxY is inside.
    /// </summary>
    public bool Contains(int x, int y) =>
        x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
}
