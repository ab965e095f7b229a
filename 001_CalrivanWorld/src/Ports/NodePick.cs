namespace Calrivan.World.Ports;

/// <summary>Pure helper choosing the nearest zone node, as SecretPick does for
/// secrets.</summary>
public static class NodePick
{
    /// <summary>Index in <paramref name="nodes"/> of the nearest node within
    /// <paramref name="reachMm"/> of (x, y) whose <paramref name="charges"/> are
    /// above 0; equal distances go to the lowest index. -1 when none is in reach.</summary>
    public static int Nearest(ReadOnlySpan<ZoneNode> nodes, Func<int, int> charges, int x, int y, int reachMm)
        => Nearest(nodes, (i, n) => charges(i) > 0 ? (n.X, n.Y) : null, x, y, reachMm);

    /// <summary>Index in <paramref name="items"/> of the nearest one within
    /// <paramref name="reachMm"/> of (x, y) at the place <paramref name="at"/> gives
    /// (null passes it over); equal distances go to the lowest index. -1 when none
    /// is in reach. StationPick picks through it too.</summary>
    internal static int Nearest<T>(ReadOnlySpan<T> items, Func<int, T, (int X, int Y)?> at, int x, int y, int reachMm)
    {
        int best = -1;
        long bestSq = (long)reachMm * reachMm;
        for (int i = 0; i < items.Length; i++)
        {
            if (at(i, items[i]) is not { } p) { continue; }
            long dx = x - p.X, dy = y - p.Y;
            long dd = dx * dx + dy * dy;
            if (dd > bestSq || (best >= 0 && dd == bestSq)) { continue; }
            best = i; bestSq = dd;
        }
        return best;
    }
}
