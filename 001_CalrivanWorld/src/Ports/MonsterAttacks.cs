using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// The monster attacks: the shipped attack ids, their timing and reach constants,
/// and the integer geometry (long millimetre cores) their strike areas are
/// resolved with.
/// </summary>
public static class MonsterAttacks
{
    /// <summary>The shipped ids of the Mother's attacks and the sump's pool.</summary>
    public const string MotherVolleyId = "tardale:bloom_mother_volley";
    public const string MotherGraspId = "tardale:bloom_mother_grasp";
    public const string MotherPoolId = "tardale:bloom_mother_pool";
    public const string SumpPoolId = "tardale:sump_mother_pool";
    public const string MotherBloomId = "tardale:bloom_mother_bloom";

    public const int VolleyCircles = 3;
    public const int VolleyGapTicks = 15;
    public const int VolleyTicks = 75;
    public const int GraspTriggerMm = 2_500;
    public const int MotherBloomHealPercent = 15;
    public const int MotherBloomBelowPercent = 80;
    public const int MotherBloomCooldownTicks = 1000;  // 20s
    public const int BreakPartyRadiusMm = 15_000;
    public const int BreakMaxPlayers = 5;
    public const int BrokenTicks = 200;
    public const int BrokenOpenMs = 4_000;
    /// <summary>The most a break wire carries: the mark's fill is scaled onto
    /// 0..this.</summary>
    public const int BreakWireMax = 15;

    /// <summary>
    /// Each read looks the id up in the shipped table afresh and throws InvalidOperationException
    /// when the packs lack it; nothing is cached.
    /// </summary>
    public static MonsterAttack MotherVolley => Shipped(MotherVolleyId);
    public static MonsterAttack MotherGrasp => Shipped(MotherGraspId);
    public static MonsterAttack MotherPool => Shipped(MotherPoolId);
    public static MonsterAttack SumpPool => Shipped(SumpPoolId);
    public static MonsterAttack MotherBloom => Shipped(MotherBloomId);

    /// <summary>Whether an action id is one of the volley's circles — the def's
    /// consecutive ids, one per repeat.</summary>
    public static bool IsVolley(AttackId id) => VolleyCircle(id) >= 0;

    /// <summary>The circle an action id names, or -1 off the volley.</summary>
    public static int VolleyCircle(AttackId id)
    {
        MonsterAttack a = MotherVolley;
        // Ids are compared as bytes, and the circles take consecutive ids from the volley's own.
        // With def id 20 and three repeats, 20..22 give circles 0..2, while 19 and 23 give -1.
        int k = (byte)id - (byte)a.Id;
        return k >= 0 && k < a.Repeats ? k : -1;
    }

    /// <summary>Packs a heading (to 2 units) and a 0..15 step count into one code.</summary>
    public static int PriorCode(byte heading, int steps) => heading >> 1 << 4 | steps & 15;

    /// <summary>Unpacks a code made by PriorCode.</summary>
    public static void PriorOf(int code, out byte heading, out int steps)
    {
        // The heading's low bit does not survive. PriorCode(37, 5) is 18 × 16 + 5 = 293, which
        // unpacks to heading 36 and 5 steps; 17 steps come back as 1.
        heading = (byte)(code >> 4 << 1);
        steps = code & 15;
    }

    /// <summary>The break wire for a fill against the fill needed, scaled onto
    /// 0..BreakWireMax; zero when nothing is needed.</summary>
    public static int BreakWire(int fill, int need)
        => need <= 0 ? 0 : (int)IntMath.Min(BreakWireMax, (long)fill * BreakWireMax / need);

    /// <summary>An attack by its shipped id, or an invalid-operation if the pack
    /// lost it.</summary>
    private static MonsterAttack Shipped(string id)
        => MonsterAttackTable.Shipped.Of(id)
            ?? throw new InvalidOperationException($"monster attacks: the shipped packs define no attack {id}");

    // --- the small furniture: the rot rat's strike, the spore cap's lob, puff,
    // and bloom, the barkback's slam ---

    /// <summary>The small furniture's ids: the nip, the lob, the puff, the bloom, the slam.</summary>
    public const string RotratNipId = "tardale:rotrat_nip";
    public const string SporecapLobId = "tardale:sporecap_lob";
    public const string SporecapPuffId = "tardale:sporecap_puff";
    public const string SporecapBloomId = "tardale:sporecap_bloom";
    public const string BarkbackSlamId = "tardale:barkback_slam";

    public const int BloomHealPercent = 30;
    public const int BloomBelowPercent = 70;
    public const int LobRangeStepMm = 500;
    public const int LobMaxSteps = 15;
    public const int FireFearMm = 3_000;
    public const int TurnExtraEveryTicks = 4;
    public const int ShellHalfArc = 43;      // 60 degrees either flank
    public const int StaggerTicks = 75;
    public const byte StaggeredAction = 8;

    /// <summary>The footprint grace a furniture attack must still clear at release.</summary>
    public const int ReachGraceMm = 200;

    /// <summary>The footprint a fresh monster returns to.</summary>
    public const int BigRadiusMm = 2_500;

    /// <summary>How far the furniture leaves its mark.</summary>
    public const int AwayMm = 1_500;

    public static MonsterAttack RotratNip => Shipped(RotratNipId);
    public static MonsterAttack SporecapLob => Shipped(SporecapLobId);
    public static MonsterAttack SporecapPuff => Shipped(SporecapPuffId);
    public static MonsterAttack SporecapBloom => Shipped(SporecapBloomId);
    public static MonsterAttack BarkbackSlam => Shipped(BarkbackSlamId);

    /// <summary>An attack by action id, or null for an id the pack does not define.</summary>
    public static MonsterAttack? Of(AttackId id) => MonsterAttackTable.Shipped.Of(id);

    // --- the lob: the nearest whole 500mm step out to the target's own
    // distance, a minimum of one and a maximum of fifteen ---

    public static int LobSteps(int dx, int dy) => (int)IntMath.Clamp(
        (IntGeometry.ISqrt((long)dx * dx + (long)dy * dy) + 250L) / 500L,
        1L,
        15L);

    /// <summary>Where one carried attack's effect reaches: the pattern's two
    /// distances NearMm/FarMm placed along its heading — a Thrown attack flies
    /// (lobSteps × LobRangeStepMm) instead, both distances.</summary>
    public static void Area(in MonsterAttack a, int x, int y, byte h, int lobSteps,
        out int x0, out int y0, out int x1, out int y1, out int radius)
    {
        Lunge.Direction(h, out int dx, out int dy);
        radius = a.RadiusMm;
        int near = a.NearMm, far = a.FarMm;
        // A thrown attack lands as a single circle with both ends at lobSteps × 500 mm, so
        // lobSteps 4 puts it 2000 mm out. Otherwise lobSteps is ignored.
        if (a.Thrown) near = far = lobSteps * LobRangeStepMm;
        // This runs after the thrown override, so even a thrown dish keeps its apex on the caster.
        if (a.Shape is StrikeShape.Cone or StrikeShape.WideCone) near = 0;   // a dish starts at its apex
        // The product goes through long before the divide by 10 000, so a direction component
        // times a distance cannot overflow int.
        x0 = (int)(x + (long)dx * near / 10_000);
        y0 = (int)(y + (long)dy * near / 10_000);
        x1 = (int)(x + (long)dx * far / 10_000);
        y1 = (int)(y + (long)dy * far / 10_000);
    }

    // --- the travel: a projectile's distance past the 600mm takeoff, up to the
    // cast's TravelMm ---

    /// <summary>The carried travel right now: the distance less the 600mm
    /// takeoff, up to the cast's TravelMm.</summary>
    public static int TravelFor(in MonsterAttack a, int dx, int dy)
        => (int)IntMath.Clamp(
            IntGeometry.ISqrt((long)dx * dx + (long)dy * dy) - 600L,
            0L,
            a.TravelMm);

    /// <summary>Where the carried attack's effect reaches right now: NearMm out
    /// along its heading, FarMm less TravelMm plus the travel so far, the
    /// pattern's radius.</summary>
    public static StrikeArea CarriedArea(in MonsterAttack a, int x, int y, byte h,
        int travel, out int travelX, out int travelY)
    {
        Lunge.Direction(h, out int dx, out int dy);
        travelX = (int)((long)dx * travel / 10_000);
        travelY = (int)((long)dy * travel / 10_000);
        // At zero travel the far end sits TravelMm short of FarMm, and it reaches FarMm at full
        // travel. FarMm 8000, TravelMm 6000 and travel 1500 put it 3500 mm out.
        int far0 = a.FarMm - a.TravelMm;
        return new StrikeArea(a.Shape,
            (int)(x + (long)dx * a.NearMm / 10_000), (int)(y + (long)dy * a.NearMm / 10_000),
            (int)(x + (long)dx * far0 / 10_000) + travelX, (int)(y + (long)dy * far0 / 10_000) + travelY,
            a.RadiusMm);
    }

    /// <summary>Whether (px,py) takes the shape's blow — the pure predicate of
    /// the area either struck shape carries.</summary>
    public static bool Covers(StrikeShape shape, int px, int py, int x0, int y0, int x1, int y1, int radius)
        => shape switch
        {
            StrikeShape.Cone => InCone(px, py, x0, y0, x1, y1),
            StrikeShape.WideCone => InCone(px, py, x0, y0, x1, y1, wide: true),
            // everything else: a capsule
            _ => Lunge.InCapsule(px, py, x0, y0, x1, y1, radius),
        };

    /// <summary>Whether (px,py) stands in the dish from (x0,y0) to (x1,y1): the
    /// apex cap, the range, and the half-angle either side of the heading — wide
    /// for the broader dish. Squared comparisons.</summary>
    public static bool InCone(int px, int py, int x0, int y0, int x1, int y1, bool wide = false)
    {
        long dx = x1 - x0, dy = y1 - y0;
        long px0 = px - x0, py0 = py - y0;
        long rr = px0 * px0 + py0 * py0;
        long ll = dx * dx + dy * dy;
        // The 700 mm apex cap is tested first, so a point there counts even behind the heading or
        // on a zero-length dish.
        if (OnApex(px, py, x0, y0)) return true;
        if (rr > ll || ll == 0) return false;
        long cross = px0 * dx + py0 * dy;   // = |p|·|L|·cos
        // The dot product must be positive, so the point is in front. cos² ≥ 1/2 gives a 45°
        // half-angle, and the wide dish's cos² ≥ 1/4 gives 60°.
        return cross > 0 && (wide ? 4 * cross * cross >= rr * ll : 2 * cross * cross >= rr * ll);
    }

    /// <summary>Whether (px,py) is on the dish's apex cap: within 700mm of (x0,y0).</summary>
    public static bool OnApex(int px, int py, int x0, int y0)
        => IntGeometry.DistSq(px, py, x0, y0) <= 490_000L;

    /// <summary>The angular gap between two headings, 0..128.</summary>
    public static int HeadingGap(byte a, byte b)
    {
        // Headings run 256 to a turn and wrap as bytes. 10 against 250 gives (10 − 250) & 255 =
        // 16, and 250 against 10 gives 240, which folds to 16.
        int g = (a - b) & 255;
        return g > 128 ? 256 - g : g;
    }

    /// <summary>Move h toward want by at most steps along the shortest way round.</summary>
    public static byte TurnToward(byte h, byte want, int steps)
    {
        int d = (want - h) & 255;
        if (d == 0) return h;
        // A gap of exactly 128 turns the positive way. The byte cast wraps: turning h 250 toward 5
        // gives 254 with 4 steps and 5 with 20, never overshooting.
        return d <= 128 ? (byte)(h + Math.Min(d, steps)) : (byte)(h - Math.Min(256 - d, steps));
    }

    /// <summary>Whether the strike's area is drawn on the floor: always for the
    /// boss and any pool, never for a dish or a line, and for a circle only when
    /// it is small or the point stands more than 1500mm from its centre.</summary>
    public static bool OnFloor(bool boss, in StrikeArea area, int x, int y)
    {
        if (boss || area.Shape == StrikeShape.Pool) return true;
        if (area.Shape is StrikeShape.Cone or StrikeShape.WideCone) return false;   // a dish starts at its apex
        // Differing ends mean a line or capsule. Only point areas, such as a thrown landing, a
        // douse or a seed spot, reach the radius test.
        if (area.X0 != area.X1 || area.Y0 != area.Y1) return false;   // a line or capsule
        if (area.Radius < 2_500) return true;
        // Widening before the subtraction keeps far-apart coordinates from overflowing int.
        long dx = (long)area.X0 - x, dy = (long)area.Y0 - y;
        return dx * dx + dy * dy > 2_250_000L;  // > 1500mm: beside it
    }

    // --- the living stack's pair: its slam, and the embers it throws around
    // it ---

    public const string StackSlamId = "tardale:living_stack_slam";
    public const string StackShedId = "tardale:living_stack_shed";
    public const int StackWakeTicks = 75;

    public static MonsterAttack StackSlam => Shipped(StackSlamId);
    public static MonsterAttack StackShed => Shipped(StackShedId);

    /// <summary>Where ember k lands: 3500mm along the heading turned by k × 85.</summary>
    public const int EmberRingMm = 3_500;
    public const int EmberCount = 3;

    public static void Ember(int x, int y, byte h, int k, out int ex, out int ey)
    {
        // With EmberCount 3, the embers sit at h, h + 85 and h + 170, a near-even third of the
        // turn apart; the byte cast wraps past 255.
        Lunge.Direction((byte)(h + k * 85), out int dx, out int dy);
        ex = x + (int)(dx * (long)EmberRingMm / 10_000);
        ey = y + (int)(dy * (long)EmberRingMm / 10_000);
    }

    /// <summary>Disengaged from the body this long the battle is abandoned.</summary>
    public const int BossLeaveGraceTicks = 150;

    // --- the Old Taproot ---

    /// <summary>The Old Taproot's seven ids.</summary>
    public const string TaprootSweepId = "tardale:old_taproot_sweep";
    public const string TaprootLanesId = "tardale:old_taproot_lanes";
    public const string TaprootDouseId = "tardale:old_taproot_douse";
    public const string TaprootShiftId = "tardale:old_taproot_shift";
    public const string TaprootHeartrotId = "tardale:old_taproot_heartrot";
    public const string TaprootSeedsId = "tardale:old_taproot_seeds";
    public const string TaprootEruptionId = "tardale:old_taproot_eruption";

    public const int DouseCrowdMm = 4_000;
    public const int BloomBossHealPercent = 5;
    /// <summary>An add's membership radius: past it the add is gone.</summary>
    public const int AddLeashMm = 14_000;
    public const int SeedDistanceMm = 5_000;
    /// <summary>How far a lane must keep from every standing brazier.</summary>
    public const int BrazierSafeMm = 3_000;
    public const int BrokenOpenTicks = 250;
    /// <summary>The broken heartwood's damage taken, in percent.</summary>
    public const int BrokenTakenPercent = 150;

    /// <summary>
    /// LaneCode halves the gap with its own literal 2, so this step must stay 2 for the second lane
    /// to land where it was coded.
    /// </summary>
    public const int LaneCodeStep = 2;
    public const int LaneCodeZero = 64;
    public const int MaxSeeds = 3;

    public static MonsterAttack TaprootSweep => Shipped(TaprootSweepId);
    public static MonsterAttack TaprootLanes => Shipped(TaprootLanesId);
    public static MonsterAttack TaprootDouse => Shipped(TaprootDouseId);
    public static MonsterAttack TaprootShift => Shipped(TaprootShiftId);
    public static MonsterAttack TaprootHeartrot => Shipped(TaprootHeartrotId);
    public static MonsterAttack TaprootSeeds => Shipped(TaprootSeedsId);
    public static MonsterAttack TaprootEruption => Shipped(TaprootEruptionId);

    /// <summary>Whether a carried special is one of the Old Taproot's own: every
    /// one of its attacks but the sweep.</summary>
    public static bool IsTaprootSpecial(in MonsterAttack a) => a.Def switch
    {
        TaprootLanesId or TaprootDouseId or TaprootShiftId or TaprootHeartrotId or TaprootSeedsId or TaprootEruptionId => true,
        _ => false,
    };

    /// <summary>The signed column of want from first, in 2-unit steps, clamped
    /// to ±63 and offset by LaneCodeZero.</summary>
    public static int LaneCode(byte first, byte want)
    {
        // Reading the byte difference as sbyte gives the signed gap, -128..127, so the shorter way
        // round decides the sign.
        int gap = (sbyte)(byte)(want - first);
        // This rounds away from zero to 2-unit steps: a gap of 5 gives 3, -5 gives -3, 4 gives 2,
        // and 0 gives 0.
        int steps = (gap + (gap >= 0 ? 1 : -1)) / 2;
        // The result is 1..127 and never 0, which Areas reads as no second lane; it fits the seven
        // bits Flags2Of keeps, and 64 means the same heading.
        return IntMath.Clamp(steps, -63, 63) + LaneCodeZero;
    }

    /// <summary>The flags2 byte for a code — bits 4-7 the code's low four, bits
    /// 0-2 its high three.</summary>
    public static byte Flags2Of(int code) => (byte)((code & 15) << 4 | (code >> 4 & 7));

    /// <summary>A carried code's flags2 byte.</summary>
    public static int CodeOf(byte flags2) => flags2 >> 4 & 15 | (flags2 & 7) << 4;

    /// <summary>The lot a roll casts: half the party rounded up, one to MaxSeeds.</summary>
    public static int SeedCount(int players)
        => IntMath.Clamp((players + 1) / 2, 1, MaxSeeds);

    /// <summary>The known areas of an action id, written into dest; the count
    /// written, or zero for an id the pack does not define.</summary>
    public static int Areas(AttackId id, int x, int y, byte h, int code,
        ReadOnlySpan<(int X, int Y, bool Standing)> braziers, Span<StrikeArea> dest)
        => Of(id) is { } a ? Areas(in a, x, y, h, code, braziers, dest) : 0;

    /// <summary>The known areas of an attack: the sweep's wide dish, the lanes
    /// from the carried columns, the douse's brazier, the seeds' fan; zero for
    /// anything else.</summary>
    public static int Areas(in MonsterAttack a, int x, int y, byte h, int code,
        ReadOnlySpan<(int X, int Y, bool Standing)> braziers, Span<StrikeArea> dest)
    {
        // dest must hold two areas for the lanes and MaxSeeds for the seeds; a shorter span throws
        // on the write.
        switch (a.Def)
        {
            case TaprootSweepId:   // the wide dish
            {
                // With lobSteps 0, a non-thrown sweep is placed by NearMm and FarMm. The area is
                // tagged a wide dish whatever shape the def carries.
                Area(in a, x, y, h, 0, out int ax, out int ay, out int bx, out int by, out int rm);
                dest[0] = new StrikeArea(StrikeShape.WideCone, ax, ay, bx, by, rm);
                return 1;
            }
            case TaprootLanesId:   // the lane on the heading, and the one the code's column carries
                int n = 0;
                dest[n++] = Lane(in a, x, y, h, braziers);
                // Code 0 leaves only the heading lane. Any other code turns the second lane by
                // (code − 64) × 2 units, so code 67 turns it 6.
                if (code != 0) dest[n++] = Lane(in a, x, y, (byte)(h + (code - LaneCodeZero) * LaneCodeStep), braziers);
                return n;
            case TaprootDouseId:   // the brazier the code names
                // The code is a 1-based brazier index, so 0, a negative code, or one past the span
                // yields no area.
                if (code < 1) return 0;
                if (code - 1 >= braziers.Length) return 0;
                var d = braziers[code - 1];
                dest[0] = new StrikeArea(StrikeShape.Lane, d.X, d.Y, d.X, d.Y, a.RadiusMm);
                return 1;
            case TaprootSeedsId:   // the lot's spots: a fan around the caster, 5000mm out
                // Clamping to 0 means a code of 0 casts nothing, and the divide below never runs
                // with no lots.
                int lots = IntMath.Clamp(code, 0, MaxSeeds);
                for (int k = 0; k < lots; k++)
                {
                    // The spots spread evenly round the turn: three lots sit at h, h + 85 and h +
                    // 170, and two sit at h and h + 128.
                    Lunge.Direction((byte)(h + k * 256 / lots), out int sdx, out int sdy);
                    int sax = x + (int)(sdx * 5_000L / 10_000), say = y + (int)(sdy * 5_000L / 10_000);
                    dest[k] = new StrikeArea(StrikeShape.Lane, sax, say, sax, say, a.RadiusMm);
                }
                return lots;
            default:
                return 0;
        }
    }

    /// <summary>One lane from NearMm along its heading, cut short where it comes
    /// within reach of a standing brazier.</summary>
    private static StrikeArea Lane(in MonsterAttack a, int x, int y, byte h,
        ReadOnlySpan<(int X, int Y, bool Standing)> braziers)
    {
        Lunge.Direction(h, out int dx, out int dy);
        // far starts at FarMm and only shrinks, so the lane ends at the nearest cut over all
        // standing braziers.
        long far = a.FarMm;
        for (int k = 0; k < braziers.Length; k++)
        {
            if (!braziers[k].Standing) continue;
            long rx = braziers[k].X - x, ry = braziers[k].Y - y;
            // along is the brazier's distance down the heading and across its signed offset to the
            // side, both in millimetres.
            long along = (rx * dx + ry * dy) / 10_000;
            // A brazier at or behind the lane's near end never shortens it.
            if (along <= a.NearMm) continue;
            long across = (rx * dy - ry * dx) / 10_000;
            // The 3000 is BrazierSafeMm written as a literal; adding the radius keeps the lane's
            // edge, not its centre line, that far away.
            long reach = 3_000L + a.RadiusMm;
            if (across * across >= reach * reach) continue;
            // Example: NearMm 1000, radius 1000, a brazier 8000 along and 3000 across gives reach
            // 4000 and √(16 000 000 − 9 000 000) ≈ 2645, so the lane stops 5355 mm out.
            long stop = along - IntGeometry.ISqrt(reach * reach - across * across);   // the first point within reach
            // A cut never goes inside NearMm, so a brazier close to the near end leaves a
            // zero-length lane, which is a circle at the near end.
            if (stop < far) far = Math.Max(a.NearMm, stop);
        }
        int ax = (int)(x + (long)dx * a.NearMm / 10_000), ay = (int)(y + (long)dy * a.NearMm / 10_000);
        int bx = (int)(x + dx * far / 10_000), by = (int)(y + dy * far / 10_000);
        return new StrikeArea(StrikeShape.Lane, ax, ay, bx, by, a.RadiusMm);
    }

    /// <summary>The reaction actions: staggered, flinched, knocked down.</summary>
    public static bool IsReaction(byte action) => action is StaggeredAction or FlinchedAction or KnockedDownAction;

    /// <summary>The break actions: staggered, knocked down.</summary>
    public static bool IsBreak(byte action) => action is StaggeredAction or KnockedDownAction;

    /// <summary>Whether a cast has passed the point its contact no longer turns:
    /// the landing is within commitMs, at 20 milliseconds a tick.</summary>
    public static bool Committed(long landTick, long tick, int commitMs)
        => (landTick - tick) * 20L <= commitMs;

    // ====== the poise discipline ======

    public const byte FlinchedAction = 9;
    public const byte KnockedDownAction = 10;
    public const int PoiseBreakTicks = 100;
    public const int PoiseRefillTicks = 250;
    public const int PoiseCalmTicks = 150;
    public const int PoiseWindUpTimes = 2;
    public const int PoiseBrokenDamagePercent = 150;
    public const int BackstabDamagePercent = 200;
    public const int BackstabHalfArc = 43;
    public const int FlinchTicks = 20;
    public const int FlinchMinPercent = 20;
    public const int MaxFlinchRun = 2;
    public const int HoldPoise = 1;
    public const int KnockbackMm = 1_000;
    public const int KnockbackTicks = 6;

    /// <summary>A body's own poise: its pool scaled by per-mille, flooring at
    /// one; zero means no poise at all.</summary>
    public static int PoiseAt(int pool, int scalePerMille)
        => pool <= 0 ? 0 : scalePerMille == 1000 ? pool
                               : (int)IntMath.Max(1L, (long)pool * scalePerMille / 1000);

    // --- circling ---

    public const int CirclePercent = 50;
    public const int CirclePullDivisor = 4;
    public const int CircleCheckTicks = 20;
    public const int CircleStuckMm = 150;
    public const int CircleFlipOneIn = 12;
    public const int StrafeFlipOneIn = 2;
    public const int SlotArriveSteps = 16;

    // --- the tar arm: the tusked sow's mark, charge, gore and squeal ---

    /// <summary>The arm's ids.</summary>
    public const string TarSowMarkId = "tardale:tar_sow_mark";
    public const string TarSowChargeId = "tardale:tar_sow_charge";
    public const string TarSowGoreId = "tardale:tar_sow_gore";
    public const string TarSowSquealId = "tardale:tar_sow_squeal";

    /// <summary>The dash's reach.</summary>
    public const int ChargeReachMm = 16_000;
    public const int ChargeSpeedMmPerTick = 500;
    public const int ChargeStepMm = 250;
    /// <summary>The wall's stun and its damage per ram.</summary>
    public const int StunTicks = 150;
    public const int StunDamagePercent = 150;
    /// <summary>A pillar takes two rams.</summary>
    public const int RamsToBreak = 2;
    /// <summary>How many pillars an arena can hold.</summary>
    public const int MaxPillars = 4;
    /// <summary>The charge's sustained action.</summary>
    public const byte ChargeRunAction = 6;
    /// <summary>The wall's recovery action.</summary>
    public const byte StunnedAction = 7;

    public static MonsterAttack TarSowMark => Shipped(TarSowMarkId);
    public static MonsterAttack TarSowCharge => Shipped(TarSowChargeId);
    public static MonsterAttack TarSowGore => Shipped(TarSowGoreId);
    public static MonsterAttack TarSowSqueal => Shipped(TarSowSquealId);

    /// <summary>The indices of the room's tall circle colliders, in authored
    /// order, at most four.</summary>
    public static int Pillars(ZoneData zone, in DungeonRoom room, Span<int> dest)
    {
        int n = 0;
        ReadOnlySpan<ZoneCollider> colliders = zone.Colliders;
        // Both the span's length and MaxPillars cap the count, and the first qualifying colliders
        // in authored order are kept.
        for (int k = 0; k < colliders.Length && n < dest.Length && n < MaxPillars; k++)
        {
            // Only tall circles inside the room count; low ones are skipped.
            if (colliders[k].Kind == ColliderKind.Circle && !colliders[k].Low
                && room.Contains(colliders[k].X, colliders[k].Y))
                dest[n++] = k;
        }
        return n;
    }

    /// <summary>
    /// Cuts a charge from (<paramref name="x"/>, <paramref name="y"/>) toward
    /// (<paramref name="endX"/>, <paramref name="endY"/>) short where it meets a pillar, run as the
    /// boss runs it: ChargeSpeedMmPerTick along <paramref name="h"/> each tick, stopping within
    /// ChargeStepMm of a pillar. <paramref name="pillars"/> are the collider indices to test; empty
    /// tests every tall circle of the zone.
    /// </summary>
    public static void ChargeStop(ZoneData zone, ReadOnlySpan<int> pillars, int x, int y, byte h,
        ref int endX, ref int endY)
    {
        Lunge.Direction(h, out int hx, out int hy);
        long dx = endX - x, dy = endY - y;
        long length = IntGeometry.ISqrt(dx * dx + dy * dy);
        ReadOnlySpan<ZoneCollider> colliders = zone.Colliders;
        int n = pillars.IsEmpty ? colliders.Length : pillars.Length;
        // The run is tested where it stands at each tick, from its start, as the boss tests it.
        for (long run = 0; run < length; run += ChargeSpeedMmPerTick)
        {
            int px = (int)(x + hx * run / 10_000), py = (int)(y + hy * run / 10_000);
            for (int k = 0; k < n; k++)
            {
                ZoneCollider c = colliders[pillars.IsEmpty ? k : pillars[k]];
                // Only tall circles are pillars.
                if (c.Kind != ColliderKind.Circle || c.Low) continue;
                long cx = c.X - px, cy = c.Y - py, reach = (long)c.R + ChargeStepMm;
                if (cx * cx + cy * cy > reach * reach) continue;
                endX = px;
                endY = py;
                return;
            }
        }
    }

    // --- the furry roster ---

    /// <summary>The furry roster's named attacks: the lynx's pounce and rake,
    /// the root wolf's lunge, the grey wolf's lunge and rot howl.</summary>
    public const string LynxPounceId = "tardale:lynx_pounce";
    public const string LynxRakeId = "tardale:lynx_rake";
    public const string RootWolfLungeId = "tardale:root_wolf_lunge";
    public const string GreyLungeId = "tardale:grey_wolf_lunge";
    public const string GreyRotHowlId = "tardale:grey_wolf_rot_howl";

    public const int MaxWireActions = 31;

    public static MonsterAttack LynxPounce => Shipped(LynxPounceId);
    public static MonsterAttack LynxRake => Shipped(LynxRakeId);
    public static MonsterAttack RootWolfLunge => Shipped(RootWolfLungeId);
    public static MonsterAttack GreyLunge => Shipped(GreyLungeId);
    public static MonsterAttack GreyRotHowl => Shipped(GreyRotHowlId);

    /// <summary>Whether a strike from the offset (dx, dy) lands behind the body
    /// whose heading h names: within a flank of the straight back.</summary>
    public static bool FromBehind(int dx, int dy, byte heading)
        => HeadingGap(Lunge.HeadingOf(dx, dy), (byte)(heading + 128)) <= ShellHalfArc;

    /// <summary>A monster's attack menu, in wire action byte order.</summary>
    public static ReadOnlySpan<byte> ActionsOf(uint species) => MonsterAttackTable.Shipped.ActionsOf(species);

    /// <summary>The index of an action byte in the species's authored menu, or
    /// 255 off the menu.</summary>
    public static byte WireIndex(uint species, byte action) => MonsterAttackTable.Shipped.WireIndex(species, action);

    /// <summary>The action byte a monster's wire index names.</summary>
    public static byte FromWire(uint species, byte index) => MonsterAttackTable.Shipped.FromWire(species, index);

    /// <summary>A readable name for an action byte: the reactions' own names, else
    /// the attack's shipped id, else the enum's name.</summary>
    public static string ActionName(byte action) => action switch
    {
        ChargeRunAction => "run",
        StunnedAction => "stunned",
        StaggeredAction => "staggered",
        FlinchedAction => "flinched",
        KnockedDownAction => "knocked_down",
        _ => AttackCodes.Shipped.IdOf((AttackId)action) ?? ((AttackId)action).ToString(),
    };

    /// <summary>The attack a monster's wire index names, or null.</summary>
    public static MonsterAttack? Of(uint species, byte index) => Of((AttackId)FromWire(species, index));

    public static readonly int[] SlotSteps = [48, -48, 80, -80, 24, -24];
}
