using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// The boss's wind-up strike, as geometry. The host needs to know, on the
/// client, which tile the lunge will sweep, and ask the question with the same
/// numbers and the same rounding the simulation will use or the highlight lies.
/// </summary>
public static class Lunge
{
    /// <summary>Forward reach past the snout, mm.</summary>
    public const int LeapMm = 2600;

    /// <summary>Boss radius, mm.</summary>
    public const int SnoutMm = 600;

    /// <summary>Fixed point for <see cref="Direction"/>; the unit vector is this long.</summary>
    public const int Unit = 10000;

    /// <summary>Unit vector for a heading byte.</summary>
    public static void Direction(byte h, out int x, out int y)
    {
        // Walked by quadrant and sine table, integer end to end.
        int q = h >> 6, i = h & 63;
        var s = QuarterSine;
        // i runs 0 to 63, so 64 - i stays within the 65 entries; the complement index gives the
        // cosine from the same table.
        int c = s[64 - i];
        int n = s[i];
        // Each quadrant is the first rotated by a quarter turn, so 256 headings make one turn. For
        // example, h = 64 gives q = 1, i = 0, so (0, 10000).
        switch (q)
        {
            case 0: x = c;  y = n;  break;
            case 1: x = -n; y = c;  break;
            case 2: x = -c; y = -n; break;
            default: x = n; y = -c; break;
        }
    }

    /// <summary>
    /// Nearest lunge heading to a vector: the one whose unit vector has the
    /// largest dot product with it. A zero vector gives heading 0.
    /// </summary>
    public static byte HeadingOf(int dx, int dy)
    {
        // Every dot product would be zero, so the answer is pinned here rather than left to the
        // loop.
        if ((dx | dy) == 0) return 0;
        long best = long.MinValue;
        int arg = 0;
        for (int h = 0; h < 256; h++)
        {
            Direction(unchecked((byte)h), out int ux, out int uy);
            long d = (long)dx * ux + (long)dy * uy;
            // Strict comparison keeps the lowest heading on a tie.
            if (d > best) { best = d; arg = h; }
        }
        return unchecked((byte)arg);
    }

    /// <summary>
    /// Does the capsule from (x0,y0) to (x1,y1) of radius <paramref name="r"/>
    /// cover (px,py). One test, two callers that must agree: the strike itself
    /// and the tiles the client paints red. Rounded at both ends.
    /// </summary>
    public static bool InCapsule(int px, int py, int x0, int y0, int x1, int y1, int r)
    {
        long dx = x1 - x0, dy = y1 - y0;
        long cx = px - x0, cy = py - y0;
        long rr = (long)r * r;
        long dot = cx * dx + cy * dy;
        // The projection falls before the start, so the nearest point is the start itself.
        if (dot <= 0) return cx * cx + cy * cy <= rr;
        long len = dx * dx + dy * dy;
        if (dot >= len)
        {
            long ex = px - x1, ey = py - y1;
            return ex * ex + ey * ey <= rr;
        }
        long box = IntMath.Abs(dx) + IntMath.Abs(dy) + r;
        // This rejects points that cannot lie within r of the segment before the cross product is
        // squared.
        if (IntMath.Abs(cx) > box || IntMath.Abs(cy) > box) return false;
        long cross = cx * dy - cy * dx; // distance to the line times segment length
        // Comparing squared distance times len avoids division and square roots, so both callers
        // round the same way.
        return cross * cross <= rr * len;
    }

    // Unit * sin over a quarter turn, 65 entries.
    private static readonly short[] QuarterSine =
    {
        0, 245, 491, 736, 980, 1224, 1467, 1710, 1951, 2191, 2430, 2667, 2903, 3137, 3369, 3599,
        3827, 4052, 4276, 4496, 4714, 4929, 5141, 5350, 5556, 5758, 5957, 6152, 6344, 6532, 6716,
        6895, 7071, 7242, 7410, 7572, 7730, 7883, 8032, 8176, 8315, 8449, 8577, 8701, 8819, 8932,
        9040, 9142, 9239, 9330, 9415, 9495, 9569, 9638, 9700, 9757, 9808, 9853, 9892, 9925, 9952,
        9973, 9988, 9997, 10000
    };
}
