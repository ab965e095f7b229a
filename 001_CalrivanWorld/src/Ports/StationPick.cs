namespace Calrivan.World.Ports;

/// <summary>Pure helper choosing the nearest zone station of one kind, as
/// SecretPick does for secrets.</summary>
public static class StationPick
{
    /// <summary>Index in <paramref name="stations"/> of the nearest station of
    /// <paramref name="kind"/> within <paramref name="reachMm"/> of (x, y); equal
    /// distances go to the lowest index. -1 when none is in reach.</summary>
    public static int Nearest(ReadOnlySpan<ZoneStation> stations, uint kind, int x, int y, int reachMm)
    {
        int best = -1;
        long bestSq = (long)reachMm * reachMm;
        for (int i = 0; i < stations.Length; i++)
        {
            if (stations[i].Kind != kind) { continue; }
            long dx = x - stations[i].X, dy = y - stations[i].Y;
            long dd = dx * dx + dy * dy;
            if (dd > bestSq || (best >= 0 && dd == bestSq)) { continue; }
            best = i; bestSq = dd;
        }
        return best;
    }
}
