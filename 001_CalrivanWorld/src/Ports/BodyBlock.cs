using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Blockers are flat triples of centre x, centre y and contact radius, so a blocker span's length
/// is a multiple of Stride; a trailing partial triple is ignored.
/// </summary>
public static class BodyBlock
{
    public const int Stride = 3;

    public const int DefaultRadiusMm = 400;

    public const int EaseMmPerTick = 40;

    public const int MaxRadiusMm = 2000;

    /// <summary>
    /// The widest <see cref="Contact"/>: the player's radius plus the largest body radius.
    /// </summary>
    public const int MaxContactMm = 2350;

    public const int ReachMm = 2610;

    public const int RollExitMmPerTick = 200;

    public const int RollExitTicks = 12;

    public static void CheckRadius(string what, int radiusMm)
    {
        if (radiusMm < 175 || radiusMm > MaxRadiusMm)
            throw new FormatException($"{what} must be 175 to {MaxRadiusMm}");
    }

    /// <summary>
    /// A monster with no species def gets DefaultRadiusMm.
    /// </summary>
    public static int RadiusOf(IBrainView brain, int monster)
        => brain.SpeciesDefOf(monster)?.BodyRadiusMm ?? DefaultRadiusMm;

    /// <summary>Clearance off a body's wall: the player's radius plus the body's.</summary>
    public static int Contact(int bodyRadiusMm) => 350 + bodyRadiusMm;

    /// <summary>
    /// Pushes a target that would end inside a body's <see cref="Contact"/> circle back out
    /// along the line from the body's centre through it — onto the circle, or, for a walker
    /// already inside, to the walker's own distance. Only a step closing on the body is
    /// touched; one that lands clear passes through untouched.
    /// <para>
    /// A target exactly <see cref="Contact"/> out is left alone, matching
    /// `DistSq &lt; contact²` everywhere else in this class.
    /// </para>
    /// </summary>
    public static bool Slide(int fromX, int fromY, ref int x, ref int y, ReadOnlySpan<int> blockers)
    {
        var slid = false;
        for (var i = 0; i + Stride <= blockers.Length; i += Stride)
        {
            var bx = blockers[i];
            var by = blockers[i + 1];
            var contact = blockers[i + 2];
            // Squared in long so a large contact cannot overflow int.
            long contactSq = (long)contact * contact;

            var targetSq = IntGeometry.DistSq(x, y, bx, by);
            if (targetSq >= contactSq) continue;

            var fromSq = IntGeometry.DistSq(fromX, fromY, bx, by);
            if (targetSq >= fromSq) continue; // not closing — the wall can't stop what isn't running into it

            // A walker already inside the circle is held at its own distance; one outside goes to the circle.
            var dist = fromSq < contactSq ? (int)IntGeometry.ISqrt(fromSq) : contact;

            var dx = (long)x - bx;
            var dy = (long)y - by;
            if ((dx | dy) == 0) { dx = (long)fromX - bx; dy = (long)fromY - by; } // dead centre: use the walker's side
            // Target and walker both at the centre give no direction, so this body is skipped.
            if ((dx | dy) == 0) continue;

            PushTo(bx, by, dx, dy, dist, ref x, ref y);
            slid = true;
        }
        return slid;
    }

    /// <summary>
    /// <see cref="Slide"/> a walker's step. The slid step is kept when it ends no deeper in
    /// any body; otherwise the step stops at contact.
    /// </summary>
    public static void SlideStep(int x, int y, ref int vx, ref int vy, ReadOnlySpan<int> blockers)
    {
        var tx = x + vx;
        var ty = y + vy;
        if (!Slide(x, y, ref tx, ref ty, blockers)) return;
        // Bodies are pushed in order, so a later push can drop the target into an earlier body;
        // this checks every body again.
        if (NoDeeper(x, y, tx, ty, blockers))
        {
            vx = tx - x;
            vy = ty - y;
        }
        else PlayerMotion.StopAtContact(x, y, ref vx, ref vy, blockers);
    }

    /// <summary>
    /// True when the target ends no deeper inside any body's <see cref="Contact"/> circle
    /// than the step began. Only penetration blocks: a walker already inside may move as
    /// long as it does not go deeper.
    /// </summary>
    public static bool NoDeeper(int fromX, int fromY, int toX, int toY, ReadOnlySpan<int> blockers)
    {
        for (var i = 0; i + Stride <= blockers.Length; i += Stride)
        {
            var bx = blockers[i];
            var by = blockers[i + 1];
            long contact = blockers[i + 2];
            // For a walker outside the circle, the limit is the circle itself. For one inside, the
            // limit is its own distance. With contact 750 and a walker 500 out, a target at 490
            // fails and one at 510 passes.
            if (IntGeometry.DistSq(toX, toY, bx, by) < IntMath.Min(contact * contact, IntGeometry.DistSq(fromX, fromY, bx, by)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Eases a point out of every body circle it is inside, by up to
    /// <see cref="EaseMmPerTick"/> in total.
    /// </summary>
    public static bool Ease(ref int x, ref int y, ReadOnlySpan<int> blockers)
        => EaseAt(ref x, ref y, blockers, EaseMmPerTick);

    /// <summary>
    /// Appends a blocker for each cow in the zone whose sampled spot lies within
    /// <paramref name="reachMm"/> of the point, and returns the new count.
    /// <paramref name="spots"/>, when given, caches each cow's spot per clock.
    /// </summary>
    public static int AddCows(HerdPlan plan, ReadOnlySpan<CowPet> pets, ZoneData zone,
        long tick, int x, int y, long reachMm, Span<int> dest, int n, CowSpots? spots = null)
    {
        // 20 ms per tick, so tick 50 is plan clock 1000 ms.
        var clockMs = tick * 20L;
        // Stops once dest cannot hold a whole triple, so later cows are silently left out.
        for (var i = 0; i < plan.Count && n + Stride <= dest.Length; i++)
        {
            var cow = plan.Cow(i);
            // A cow outside the zone is skipped.
            if (cow.Centre.X < zone.MinX || cow.Centre.X > zone.MaxX
                || cow.Centre.Z < zone.MinY || cow.Centre.Z > zone.MaxY) continue;

            // Cheap gate on the cow's centre before sampling its plan.
            var gate = reachMm + cow.RadiusMm + cow.Def.BodyRadiusMm;
            if (IntGeometry.DistSq(x, y, cow.Centre.X, cow.Centre.Z) > gate * gate) continue;

            // Cows past the end of pets use CowPet.None.
            var offset = i < pets.Length ? pets[i] : CowPet.None;
            var at = offset.PlanClockMs(clockMs);
            var spot = spots is null ? plan.Sample(i, at).Pos : spots.At(plan, i, at);
            // Only a spot within reach blocks.
            if (IntGeometry.DistSq(x, y, spot.X, spot.Z) > reachMm * reachMm) continue;

            dest[n++] = spot.X;
            dest[n++] = spot.Z;
            // The plan's X and Z map to this class's x and y.
            dest[n++] = Contact(cow.Def.BodyRadiusMm);
        }
        return n;
    }

    /// <summary>
    /// Whether a point lies strictly inside any of <paramref name="blockers"/>' circles;
    /// the edge itself does not count.
    /// </summary>
    public static bool Overlaps(int x, int y, ReadOnlySpan<int> blockers)
    {
        for (var i = 0; i + Stride <= blockers.Length; i += Stride)
            if (IntGeometry.DistSq(x, y, blockers[i], blockers[i + 1])
                < (long)blockers[i + 2] * blockers[i + 2]) return true;
        return false;
    }

    /// <summary>
    /// Exactly as <see cref="Ease"/>, at a caller-named rate in mm per tick. Each blocker's
    /// push is summed, and the sum is clamped to one step.
    /// </summary>
    public static bool EaseAt(ref int x, ref int y, ReadOnlySpan<int> blockers, int mmPerTick)
    {
        long ux = 0, uy = 0;
        for (var i = 0; i + Stride <= blockers.Length; i += Stride)
        {
            var bx = blockers[i];
            var by = blockers[i + 1];
            var radius = blockers[i + 2];

            var distSq = IntGeometry.DistSq(x, y, bx, by);
            if (distSq >= (long)radius * radius) continue;

            var dist = IntGeometry.ISqrt(distSq);
            // Capped at what's left of the radius, so the push never overshoots the circle.
            var gain = IntMath.Min((long)mmPerTick, radius - dist);
            long out_, outY;
            if (dist == 0)
            {
                out_ = gain; outY = 0; // dead centre: one way is as good as any
            }
            else
            {
                // Scales the offset to gain length with truncation, so the push is at most gain.
                // With offset (300, 400), dist 500 and gain 40, the push is (24, 32).
                out_ = (long)(x - bx) * gain / dist;
                outY = (long)(y - by) * gain / dist;
            }

            ux += out_;
            uy += outY;
        }

        // Pushes from opposite bodies can cancel to zero, so this returns false even for a point
        // still inside.
        if ((ux | uy) == 0) return false;

        // Two bodies that each push 40 the same way sum to 80, which is scaled back to one step of
        // 40.
        if (ux * ux + uy * uy > (long)mmPerTick * mmPerTick)
        {
            IntGeometry.ScaleTo((int)ux, (int)uy, mmPerTick, out int sx, out int sy);
            ux = sx;
            uy = sy;
        }
        x += (int)ux;
        y += (int)uy;
        return true;
    }

    private static void PushTo(int bx, int by, long dx, long dy, int dist,
        ref int x, ref int y)
    {
        var magnitude = IntGeometry.ISqrt(dx * dx + dy * dy);
        if (magnitude == 0) magnitude = 1; // callers guarantee a direction; belt over a stray one
        // Ceiled away from the body: a floor can land the target back inside the circle by
        // a millimetre, and the slide then succeeds forever and goes nowhere.
        x = bx + (int)CeilAway(dx * dist, magnitude);
        y = by + (int)CeilAway(dy * dist, magnitude);
    }

    /// <summary>
    /// Rounds the quotient away from zero. For example, 7/2 gives 4 and -7/2 gives -4.
    /// </summary>
    private static long CeilAway(long num, long den)
        => num >= 0 ? (num + den - 1) / den : -((-num + den - 1) / den);
}
