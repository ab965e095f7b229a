namespace Calrivan.World.Ports;

/// <summary>Pure helper choosing the nearest zone node, as SecretPick does for
/// secrets.</summary>
public static class NodePick
{
    /// <summary>Index in <paramref name="nodes"/> of the nearest node within
    /// <paramref name="reachMm"/> of (x, y) whose <paramref name="charges"/> are
    /// above 0; equal distances go to the lowest index. -1 when none is in reach.</summary>
    public static int Nearest(ReadOnlySpan<ZoneNode> nodes, Func<int, int> charges, int x, int y, int reachMm)
    {
        int best = -1;
        long bestSq = (long)reachMm * reachMm;
        for (int i = 0; i < nodes.Length; i++)
        {
            if (charges(i) <= 0) { continue; }
            long dx = x - nodes[i].X, dy = y - nodes[i].Y;
            long dd = dx * dx + dy * dy;
            if (dd > bestSq || (best >= 0 && dd == bestSq)) { continue; }
            best = i; bestSq = dd;
        }
        return best;
    }
}
