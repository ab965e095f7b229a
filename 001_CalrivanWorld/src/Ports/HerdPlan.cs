/*
 * Turns herd definitions into per-cow motion that is a pure function of a cow index and a clock,
 * so any moment can be sampled without stored history. The constructor gives each cow a home point
 * and a circular patch; Sample then splits time into fixed-length segments per herd. In each
 * segment the cow waits, ambles along a curved leg to a new random spot in its patch, and either
 * idles there or, when grazing, drifts along a second short leg. Every random choice comes from
 * Noise keyed by cow seed, segment index and a draw number, so a segment's start and heading can
 * be recomputed from the previous one.
 */
using System.Collections.Generic;
using Obririx.Sim.Kernel;
namespace Calrivan.World.Ports
{
    /// <summary>
    /// Centre and RadiusMm describe the whole herd; Home and SpotRadiusMm bound where this cow's
    /// spots may fall.
    /// </summary>
    public sealed record HCow(
        HerdDef    Def,
        string     Model,
        VPoint     Centre,
        int        RadiusMm,
        VPoint     Home,
        int        SpotRadiusMm,
        ulong      Seed);

    /// <summary>
    /// TurnWay is +1 or -1 only while turning on the spot and 0 in every other pose.
    /// </summary>
    public readonly record struct HPose(
        VPoint Pos,
        int    HeadX,
        int    HeadZ,
        bool   Moving,
        int    SpeedMmPerS,
        string Clip,
        int    TurnWay = 0);

    public sealed class HerdPlan
    {
        public const string Graze = "graze";
        public const string Idle  = "idle";
        public const string Walk  = "walk";

        public const string GrazeWalk = "graze_walk";
        public const string Turn = "turn";

        /// <summary>
        /// The wait at the start of a segment is drawn from zero up to SegmentMs divided by this.
        /// </summary>
        public const int WaitShare = 3;

        /// <summary>
        /// Half of the 256 heading steps that make a full turn.
        /// </summary>
        public const int HalfTurn = 128;

        /// <summary>
        /// A drift leg keeps its incoming heading, with no turn, when the target is within this
        /// many heading steps of it.
        /// </summary>
        private const int CarryOnSteps = 28;
        private const int SpotTries    = 8;

        private readonly HCow[] _cows;

        public HerdPlan(IReadOnlyList<HerdDef> herds)
        {
            var cows = new List<HCow>();
            foreach (var herd in herds)
            {
                var centre = new VPoint(herd.CentreX, herd.CentreY);
                int n = herd.Cows.Count;
                for (int i = 0; i < n; i++)
                {
                    // A single cow sits at the herd centre; otherwise homes lie on a ring at 60%
                    // of the herd radius, e.g. RadiusMm 5000 gives 3000.
                    long ringRadius = n == 1 ? 0L : herd.RadiusMm * 600L / 1000L;

                    // Cows are spaced evenly round the ring in heading steps; for 4 cows, cow 1
                    // gets heading 64. The arm components are divided by 10000 to give offsets in
                    // mm.
                    Lunge.Direction((byte)(256 * i / n), out int armX, out int armZ);
                    var home = new VPoint(
                        centre.X + (int)((long)armX * ringRadius / 10000L),
                        centre.Z + (int)((long)armZ * ringRadius / 10000L));

                    // For several cows each patch is 38% of the herd radius, e.g. 1900 mm for
                    // 5000.
                    int spotRadius = n == 1
                        ? herd.RadiusMm
                        : (int)((long)herd.RadiusMm * 380L / 1000L);

                    cows.Add(new HCow(
                        herd,
                        herd.Cows[i],
                        centre,
                        herd.RadiusMm,
                        home,
                        spotRadius,
                        (ulong)((long)herd.Seed * 1000L) + (ulong)i));
                }
            }
            _cows = cows.ToArray();
        }

        /// <summary>
        /// Sorting by Id ordinally fixes the cow order, and so each cow index, whatever order the
        /// definitions come in.
        /// </summary>
        public static HerdPlan From(DefDb defs)
        {
            var all = defs.All<HerdDef>("herds");
            var arr = new HerdDef[all.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = all[i];
            System.Array.Sort(arr,
                (a, b) => string.CompareOrdinal(a.Id, b.Id));
            return new HerdPlan(arr);
        }

        public int Count => _cows.Length;

        public HCow Cow(int cow) => _cows[cow];

        public string Model(int cow) => _cows[cow].Model;

        public HPose Sample(int cow, long clockMs)
        {
            var c = _cows[cow];
            var d = c.Def;
            // Each cow gets its own phase offset within a segment, e.g. SegmentMs 9000 and offset
            // 2500 at clock 20000 give phase 22500, segment k 2 and ms 4500.
            long phase = clockMs + (long)(Noise(c.Seed, 0L, 0) % (ulong)d.SegmentMs);
            long k  = phase / d.SegmentMs;
            int  ms = (int)(phase - k * d.SegmentMs);

            // The segment starts where segment k-1 ended, facing the way that segment's last leg
            // finished.
            var (headX, headZ) = EndHeading(c, k - 1);

            // Standing before the amble starts shows the previous segment's end point and clip.
            int wait = (int)(Noise(c.Seed, k, 1) % (ulong)(d.SegmentMs / WaitShare));
            if (ms < wait)
                return new HPose(End(c, k - 1), headX, headZ, false, 0,
                    Clip(c, k - 1), TurnWay: 0);

            // The amble begins from the previous heading, so its turn time covers the change of
            // direction.
            var amble = Amble(c, k, Lunge.HeadingOf(headX, headZ));
            int into  = ms - wait;

            if (into < amble.Ms)
                return Along(d, amble, into, Walk);
            into -= amble.Ms;

            // The drift leg runs only when this segment's clip is graze and DriftPoint gave a
            // point other than the spot.
            var clip = Clip(c, k);
            if (clip == Graze &&
                Drift(c, k, amble) is var graze && graze.HasValue)
            {
                if (into < graze.Value.Ms)
                    return Along(d, graze.Value, into, GrazeWalk);

                var (gx, gz) = graze.Value.Arc.EndHeading();
                return new HPose(graze.Value.Arc.To, gx, gz, false, 0, clip);
            }

            // A zero-length amble has no arc direction, so the cow keeps the heading it came in
            // with.
            int aimX, aimZ;
            if (amble.LenMm <= 0)
                (aimX, aimZ) = (headX, headZ);
            else
                (aimX, aimZ) = amble.Arc.EndHeading();
            return new HPose(amble.Arc.To, aimX, aimZ, false, 0, clip);
        }

        /// <summary>
        /// A leg plays as a turn in place for TurnMs, then a walk along the arc with eased speed.
        /// </summary>
        private static HPose Along(HerdDef d, in Leg leg, int intoMs, string clip)
        {
            if (intoMs < leg.TurnMs)
            {
                // Converts elapsed ms to heading steps turned, e.g. 500 ms at 90 deg/s gives
                // 500*256*90/360000 = 32.
                int interp = (int)((long)intoMs * 256L * d.TurnDegPerS / 360000L);
                Lunge.Direction(
                    MonsterAttacks.TurnToward(leg.HeadIn, leg.HeadOut, interp),
                    out int tx, out int tz);
                // The heading difference taken modulo 256 picks the shorter way round: up to
                // HalfTurn is +1, more is -1.
                int wayturn = (leg.HeadOut - leg.HeadIn & 255) <= HalfTurn ? 1 : -1;
                return new HPose(leg.Arc.From, tx, tz, false, 0, Turn, wayturn);
            }
            var (arc, speed) = Eased(d, leg, intoMs - leg.TurnMs);
            var (pos, headX, headZ) = leg.Arc.Walk(arc);
            return new HPose(pos, headX, headZ, true, speed, clip);
        }

        /// <summary>
        /// Returns distance along the arc in mm and current speed for a profile that speeds up over
        /// the ramp, cruises, then slows down over the same ramp before MoveMs.
        /// </summary>
        private static (int Arc, int Speed) Eased(
            HerdDef d, in Leg leg, int ms)
        {
            long speed = leg.MmPerS;
            long ramp  = d.EaseRampMs(leg.LenMm, leg.MmPerS);
            long move  = leg.MoveMs;

            // With no ramp the leg counts as already finished at full length.
            if (ramp <= 0) return (leg.LenMm, 0);
            // Accelerating: with speed 1000 mm/s and ramp 500, ms 250 gives 62 mm at 500 mm/s.
            if (ms < ramp)
                return ((int)(speed * ms * ms / (2 * ramp * 1000)),
                        (int)(speed * ms / ramp));
            long left = move - ms;
            if (left < ramp)
                return (IntMath.Max(0,
                            leg.LenMm - (int)(speed * left * left / (2 * ramp * 1000))),
                        (int)(speed * IntMath.Max(0L, left) / ramp));
            // Cruising loses half a ramp of distance to the acceleration, e.g. ms 1000 gives
            // 1000*(1000-250)/1000 = 750 mm.
            return ((int)(speed * (ms - ramp / 2) / 1000), (int)speed);
        }

        /// <summary>
        /// Builds a curved leg whose control point lies along the outgoing heading, pulled into the
        /// patch so the curve stays near home.
        /// </summary>
        private static Leg MakeLeg(HCow c, VPoint from, byte headIn, VPoint to,
            int bendSteps, int carryOnSteps, int mmPerS)
        {
            // Equal endpoints give an empty leg with no turn and no move time.
            if (from == to) return new Leg(new VArc(from, from, to), headIn, headIn, 0, 0, 0, mmPerS);

            byte toward = Lunge.HeadingOf(to.X - from.X, to.Z - from.Z);
            // Within carryOnSteps of the target direction the cow does not turn; otherwise it
            // faces the target offset by bendSteps.
            byte headOut = MonsterAttacks.HeadingGap(headIn, toward) <= carryOnSteps
                ? headIn
                : (byte)(toward + bendSteps);

            int run = VPoint.Dist(from, to);
            int reach = HerdDef.ReachMm(run);
            Lunge.Direction(headOut, out int dirX, out int dirZ);
            var mid = InPatch(c, new VPoint(
                from.X + (int)((long)dirX * reach / 10000),
                from.Z + (int)((long)dirZ * reach / 10000)));

            var arc = new VArc(from, mid, to);
            int len = arc.LengthMm();
            return new Leg(arc, headIn, headOut,
                c.Def.TurnMs(MonsterAttacks.HeadingGap(headIn, headOut)),
                len, c.Def.MoveMs(len, mmPerS), mmPerS);
        }

        /// <summary>
        /// bend is drawn uniformly from -maxBend to maxBend; BendDeg 30 gives maxBend 21. With
        /// carryOnSteps 0 the amble turns unless already facing the target exactly.
        /// </summary>
        private static Leg Amble(HCow c, long k, byte headIn)
        {
            int maxBend = c.Def.BendDeg * 256 / 360;
            int bend    = (int)(Noise(c.Seed, k, 5)
                          % (ulong)(2 * maxBend + 1)) - maxBend;
            return MakeLeg(c, End(c, k - 1), headIn,
                           Spot(c, k), bend, 0, c.Def.WalkMmPerS);
        }

        /// <summary>
        /// A short graze leg from the amble's end spot to the drift point.
        /// </summary>
        private static Leg? Drift(HCow c, long k, in Leg amble)
        {
            var spot  = amble.Arc.To;
            var where = DriftPoint(c, k, spot);
            if (where == spot) return null;

            var (aheadX, aheadZ) =
                amble.LenMm <= 0 ? Direction(amble.HeadOut) : amble.Arc.EndHeading();
            return MakeLeg(c, spot, Lunge.HeadingOf(aheadX, aheadZ), where, 0,
                CarryOnSteps, c.Def.GrazeWalkMmPerS);
        }

        private static (int X, int Z) Direction(byte h)
        {
            Lunge.Direction(h, out int x, out int z);
            return (x, z);
        }

        /// <summary>
        /// Points beyond the patch radius are scaled back along the line from Home onto the patch
        /// edge.
        /// </summary>
        private static VPoint InPatch(HCow c, VPoint p)
        {
            int d = VPoint.Dist(p, c.Home);
            if (d <= c.SpotRadiusMm) return p;
            return new VPoint(
                c.Home.X + (int)((long)(p.X - c.Home.X) * c.SpotRadiusMm / d),
                c.Home.Z + (int)((long)(p.Z - c.Home.Z) * c.SpotRadiusMm / d));
        }

        /// <summary>
        /// Where segment k leaves the cow: the drift point when grazing, else the spot.
        /// </summary>
        private static VPoint End(HCow c, long k)
        {
            var s = Spot(c, k);
            return Clip(c, k) == Graze ? DriftPoint(c, k, s) : s;
        }

        /// <summary>
        /// Rebuilds segment k's amble twice, first facing heading 0 and then facing the first
        /// pass's outgoing heading, so the result depends on segment k alone and never on earlier
        /// segments.
        /// </summary>
        private static (int X, int Z) EndHeading(HCow c, long k)
        {
            var mid  = Amble(c, k, 0);
            var amb  = Amble(c, k, mid.HeadOut);

            var graze = Clip(c, k) == Graze ? Drift(c, k, amb) : null;

            if (graze is { } g && g.LenMm > 0) return g.Arc.EndHeading();
            return amb.LenMm > 0 ? amb.Arc.EndHeading() : Direction(amb.HeadOut);
        }

        /// <summary>
        /// Offsets the spot by up to GrazeDriftMm on each axis; a point outside the patch returns
        /// the spot itself, which Drift reads as no drift.
        /// </summary>
        private static VPoint DriftPoint(HCow c, long k, VPoint spot)
        {
            long window = 2L * c.Def.GrazeDriftMm + 1;
            var  where  = new VPoint(
                spot.X + (int)((long)(Noise(c.Seed, k, 3) % (ulong)window) - c.Def.GrazeDriftMm),
                spot.Z + (int)((long)(Noise(c.Seed, k, 4) % (ulong)window) - c.Def.GrazeDriftMm));
            return VPoint.Dist(where, c.Home) <= c.SpotRadiusMm ? where : spot;
        }

        /// <summary>
        /// Rejection-samples a point inside the patch disc using draws 10 upward, two per try.
        /// </summary>
        private static VPoint Spot(HCow c, long k)
        {
            long radius = c.SpotRadiusMm;
            long window = 2 * radius + 1;
            for (int t = 0; t < SpotTries; t++)
            {
                long dx = (long)(Noise(c.Seed, k, 10 + 2 * t) % (ulong)window) - radius;
                long dz = (long)(Noise(c.Seed, k, 11 + 2 * t) % (ulong)window) - radius;
                if (dx * dx + dz * dz > radius * radius) continue;
                return new VPoint(c.Home.X + (int)dx, c.Home.Z + (int)dz);
            }
            // After SpotTries misses the cow falls back to its home point.
            return c.Home;
        }

        /// <summary>
        /// Grazes when the draw modulo 1000 is below GrazePermille, e.g. 400 gives a 40% chance.
        /// </summary>
        private static string Clip(HCow c, long k) =>
            (int)(Noise(c.Seed, k, 2) % 1000UL) < c.Def.GrazePermille
                ? Graze : Idle;

        /// <summary>
        /// Mixes seed, segment and draw into a hash, so equal inputs always give the same value.
        /// Draws used here: 0 phase, 1 wait, 2 clip, 3 and 4 drift, 5 bend, 10 and up spot.
        /// </summary>
        private static ulong Noise(ulong seed, long segment, int draw)
        {
            ulong x = (seed << 32) ^ (ulong)(segment * unchecked((long)0x9E3779B97F4A7C15UL))
                   ^ ((ulong)(draw + 1) * 0xBF58476D1CE4E5B9UL);
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }

        /// <summary>
        /// Ms is the leg's full duration, turn followed by movement.
        /// </summary>
        private readonly record struct Leg(
            VArc Arc, byte HeadIn, byte HeadOut,
            int TurnMs, int LenMm, int MoveMs, int MmPerS)
        {
            public int Ms => TurnMs + MoveMs;
        }
    }
}
