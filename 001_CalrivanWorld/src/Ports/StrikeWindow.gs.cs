namespace Calrivan.World.Ports;

/// <summary>Where a monster strike's damage lies over each tick of its active window.</summary>
public static class StrikeWindow
{
    /// <summary>
    /// Half the cone's arc in thirds of a heading step, so 96 gives 32 steps either side of the
    /// heading.
    /// </summary>
    private const int ConeHalfThirds = 96;
    private const int WideHalfThirds = 128;

    /// <summary>
    /// How a strike's area moves over its window. A pool stays still, an attack that travels is carried with its
    /// body, a cone sweeps, a zero-length trace grows as a circle and a positive length is a thrust.
    /// </summary>
    public static StrikeMotion MotionOf(in MonsterAttack a, in StrikeArea area)
    {
        // Pool is tested before travel, so a pool never moves. Travel is tested before shape, so a
        // travelling cone is carried rather than swept.
        if (area.Shape is StrikeShape.Pool) return StrikeMotion.Still;
        if (a.TravelMm > 0) return StrikeMotion.Carried;
        if (area.Shape is StrikeShape.Cone or StrikeShape.WideCone) return StrikeMotion.Sweep;
        return area.X0 == area.X1 && area.Y0 == area.Y1 ? StrikeMotion.Grow : StrikeMotion.Thrust;
    }

    /// <summary>Builds one whole outgoing strike message.</summary>
    public static MonsterStrikeMessage Strike(in MonsterAttack a, in StrikeArea area, int damage)
    {
        StrikeMotion motion = MotionOf(a, area);
        return new MonsterStrikeMessage(area.X0, area.Y0, area.X1, area.Y1, area.Radius, damage)
        {
            Attack = a.Id,
            Shape = area.Shape,
            ActiveTicks = a.ActiveTicks,
            Motion = motion,
            Heading = motion == StrikeMotion.Sweep ? Lunge.HeadingOf(area.X1 - area.X0, area.Y1 - area.Y0) : (byte)0,
            SweepCw = a.SweepCw,
        };
    }

    /// <summary>
    /// Tightens a grown strike against the swing's real body: when the strike grows from the body's own point and
    /// the body was in contact closer than the strike's full reach, the growth never shrinks below that contact.
    /// <paramref name="x"/> and <paramref name="y"/> are the body <em>before</em> this round's convergence or lunge.
    /// </summary>
    public static MonsterStrikeMessage FromBody(in MonsterStrikeMessage s, int x, int y, int contactMm)
    {
        // Every case except a Grow from exactly the body's point, with contact inside the reach,
        // returns the message unchanged.
        if (s.Motion != StrikeMotion.Grow || s.X0 != x || s.Y0 != y || contactMm >= s.HalfWidthMm) return s;
        return s with { GrowMinMm = contactMm };
    }

    /// <summary>The distance covered to finish tick <paramref name="k"/> of a message lasting <paramref name="ticks"/>.</summary>
    public static int Travelled(int travel, int k, int ticks) =>
    k < 0 ? 0 : k >= ticks - 1 ? travel : (int)((long)travel * (k + 1) / ticks);

    /// <summary>Where tick <paramref name="k"/> of the message's window puts the damage, whole — the targeter's read.</summary>
    public static LiveArea At(in MonsterStrikeMessage s, int k)
    {
        // A window of zero or fewer ticks counts as one, and k is clamped into it.
        int n = s.ActiveTicks < 1 ? 1 : s.ActiveTicks;
        if (k < 0) k = 0;
        if (k > n - 1) k = n - 1;
        // Every shape but a pool gets a 200 margin. For example, a half-width of 1000 strikes out
        // to 1200.
        int surface = s.Shape == StrikeShape.Pool ? 0 : 200;
        int full = s.HalfWidthMm + surface;
        if (s.Motion == StrikeMotion.Grow)
        {
            // Reach grows linearly over the window. With a half-width of 1000 and n = 4, tick 0
            // reaches 250 and tick 3 reaches 1000, never under GrowMinMm.
            int reach = (int)((long)s.HalfWidthMm * (k + 1) / n);
            return LiveArea.Whole(new StrikeArea(s.Shape, s.X0, s.Y0, s.X1, s.Y1, (reach > s.GrowMinMm ? reach : s.GrowMinMm) + surface));
        }
        if (s.Motion == StrikeMotion.Thrust)
        {
            // Each tick covers the segment from step k-1 to step k+1, overlapping its neighbours.
            // With n = 4, tick 0 spans 0 to 2/4 and tick 3 spans 2/4 to the end.
            int a = k - 1 < 0 ? 0 : k - 1;
            int b = k + 1;
            return LiveArea.Whole(new StrikeArea(s.Shape,
            Along(s.X0, s.X1, a, n), Along(s.Y0, s.Y1, a, n),
            Along(s.X0, s.X1, b, n), Along(s.Y0, s.Y1, b, n), full));
        }
        // X1/Y1 is where the far end stands once all travel is done. At the last tick the far end
        // reaches it, and at tick 0 the near end has not moved.
        if (s.Motion == StrikeMotion.Carried)
        {
            // The thrust's segment, moved along with the body's travel over the window.
            return LiveArea.Whole(new StrikeArea(s.Shape,
            s.X0 + Travelled(s.TravelX, k - 1, n), s.Y0 + Travelled(s.TravelY, k - 1, n),
            s.X1 - s.TravelX + Travelled(s.TravelX, k, n), s.Y1 - s.TravelY + Travelled(s.TravelY, k, n), full));
        }
        if (s.Motion == StrikeMotion.Sweep) return Slice(s, k, n);
        // A pool uses its own radius, without the margin.
        int radius = s.Shape == StrikeShape.Pool ? s.HalfWidthMm : full;
        return LiveArea.Whole(new StrikeArea(s.Shape, s.X0, s.Y0, s.X1, s.Y1, radius));
    }

    /// <summary>Whether tick <paramref name="k"/> of the message's window can strike a point.</summary>
    public static bool Covers(in MonsterStrikeMessage s, int k, int px, int py) => At(s, k).Covers(px, py);

    /// <summary>
    /// One tick's share of a swing: the cone the blow will be once it has landed, cut to the slice of it that
    /// tick [<paramref name="k"/>, <paramref name="k"/>+1) may be thought to have swept so far.
    /// </summary>
    private static LiveArea Slice(in MonsterStrikeMessage s, int k, int n)
    {
        Lunge.Direction(s.Heading, out int hx, out int hy); // the blow's heading, lengthening the cone's far end.
        StrikeArea area = new(s.Shape, s.X0, s.Y0, s.X1 + hx * 200 / 10000, s.Y1 + hy * 200 / 10000, 0);
        // Cut boundaries run from step k-1 to k+1, like a thrust's segment.
        int half = s.Shape == StrikeShape.WideCone ? WideHalfThirds : ConeHalfThirds;
        int a = k - 1 < 0 ? 0 : k - 1;
        int b = k + 1;
        // A clockwise sweep mirrors the step as n - j, so it starts from the other edge of the
        // arc.
        int j0 = Bound(half, s.SweepCw ? n - b : a, n);
        int j1 = Bound(half, s.SweepCw ? n - a : b, n);
        // The tick at each end of the window leaves its outer side open, so the cone's own edge
        // bounds it rather than a rounded heading.
        bool fromOpen = s.SweepCw ? b >= n : a <= 0;
        bool toOpen = s.SweepCw ? a <= 0 : b >= n;
        // The byte cast wraps the heading around the full turn.
        return new LiveArea(area, (byte)(s.Heading + j0), (byte)(s.Heading + j1), fromOpen, toOpen);
    }

    /// <summary>Where within the cone's full arc the boundary of tick <paramref name="j"/> of <paramref name="n"/> falls, as a heading offset.</summary>
    private static int Bound(int halfThirds, int j, int n)
    {
        // The offset is half*(2j-n)/(3n), rounded half away from zero. With half 96 and n = 4: j =
        // 0 gives -32, j = 1 gives -16, j = 4 gives +32.
        long v = (long)halfThirds * (2L * j - n);
        long d = 3L * n;
        return (int)(v >= 0 ? (v + d / 2) / d : -((-v + d / 2) / d));
    }

    /// <summary>Tick <paramref name="j"/> of <paramref name="n"/> on the segment from <paramref name="a"/> to <paramref name="b"/>, the shared formula.</summary>
    private static int Along(int a, int b, int j, int n) => a + (int)((long)(b - a) * (j > n ? n : j) / n);
}
