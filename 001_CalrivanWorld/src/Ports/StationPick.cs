namespace Calrivan.World.Ports;

/// <summary>Pure helper choosing the nearest zone station of one kind, as
/// SecretPick does for secrets.</summary>
public static class StationPick
{
    /// <summary>Index in <paramref name="stations"/> of the nearest station of
    /// <paramref name="kind"/> within <paramref name="reachMm"/> of (x, y); equal
    /// distances go to the lowest index. -1 when none is in reach.</summary>
    public static int Nearest(ReadOnlySpan<ZoneStation> stations, uint kind, int x, int y, int reachMm)
        => NodePick.Nearest(stations, (_, s) => s.Kind == kind ? (s.X, s.Y) : null, x, y, reachMm);
}
