namespace Calrivan.World.Ports;

using System;
using Obririx.Sim.Kernel;

/// <summary>
/// Contact-fight handling. Tokens and pool size, the view and front gates, and their timings.
/// </summary>
public static class AttackTokens
{
    /// <summary>
    /// These are pool sizes at the default dial. At 1500, a base of 1 becomes 2 and a base of 2
    /// becomes 3.
    /// </summary>
    public const int MeleePool = 1;

    public const int RangedPool = 2;

    public const int HeavyPool = 1;

    public const int LightPool = 2;

    /// <summary>The token classes, in bit order. Index zero is unused.</summary>
    public const int Classes = 5;

    /// <summary>The largest token cost one move bids, two bits' worth.</summary>
    public const int MaxCost = 3;

    /// <summary>
    /// The aggression dial, per mille. A monster's pool runs in proportion to it, from half
    /// the default to one and a half times it.
    /// </summary>
    public const int AggressionMin = 500;

    public const int AggressionMax = 1500;
    public const int AggressionDefault = 1000;

    /// <summary>A stepper's beat comes every hundred to hundred and fifty ticks at the default dial.</summary>
    public const int PaceMinTicks = 100;

    /// <summary>
    /// At dial 1500 the 100 to 150 bracket shrinks to 66 to 100 ticks. At 500 it grows to 200 to
    /// 300.
    /// </summary>
    public const int PaceMaxTicks = 150;

    public const int BeatGapTicks = 25;

    public const int AuditEveryTicks = 100;

    public const int ViewHalfWidthMm = 5500, ViewSouthMm = 4500, ViewNorthMm = 10000;

    /// <summary>The front arc, in heading steps either side of the facing heading.</summary>
    public const int FrontSteps = 64, AllClasses = 31;

    /// <summary>A monster's pool at one dial reading: <c>base * m / 1000</c> rounded to nearest, floored at one.</summary>
    public static int Pool(TokenClass c, int aggressionPerMille)
    {
        var baseline = c switch
        {
            TokenClass.Melee => MeleePool,
            TokenClass.Ranged => RangedPool,
            TokenClass.Heavy => HeavyPool,
            TokenClass.Light => LightPool,
            _ => 0,
        };
        // None and any class outside the four named get no pool, so any bid on them has nothing of
        // its own to draw on.
        if (baseline == 0) return 0;
        // Adding half of the default (500) before dividing by 1000 rounds to the nearest whole
        // token. A base of 2 at dial 1250 gives (2500 + 500) / 1000 = 3, and at dial 500 it gives
        // 1500 / 1000 = 1.
        var scaled = (baseline * ClampAggression(aggressionPerMille) + AggressionMin) / AggressionDefault;
        return scaled < 1 ? 1 : scaled;
    }

    /// <summary>Confined to the dial's band, so a config reading past the ends cannot move it.</summary>
    public static int ClampAggression(int perMille) =>
        IntMath.Clamp(perMille, AggressionMin, AggressionMax);

    /// <summary>The two dials run multiplicatively and the product is clamped.</summary>
    public static int Aggression(int zonePerMille, int nightPerMille) =>
        ClampAggression((int)((long)zonePerMille * nightPerMille / 1000));

    /// <summary>
    /// Ticks between one stepper's beats. The one hundred to one hundred and fifty draw is the
    /// roll, and the dial divides it. At the default reading this is the bracket.
    /// </summary>
    public static int PaceTicks(ulong draw, int aggressionPerMille) =>
        (PaceMinTicks + (int)(draw % (PaceMaxTicks - PaceMinTicks + 1)))
            * AggressionDefault / ClampAggression(aggressionPerMille);

    public static int Count(byte take, TokenClass c) =>
        c == TokenClass.None ? 0 : (take >> Shift(c)) & 3;

    /// <summary>
    /// Class 1 sits in bits 0 and 1, and class 4 in bits 6 and 7, so four classes fill the byte.
    /// </summary>
    static int Shift(TokenClass c) => 2 * ((byte)c - 1);
    /// <summary>
    /// The two bits of the class are cleared before n is written. n must be 0 to 3, or it runs into
    /// the next class's bits.
    /// </summary>
    static byte With(byte take, TokenClass c, int n) =>
        (byte)((take & ~(3 << Shift(c))) | (n << Shift(c)));

    /// <summary>
    /// Takes up to <paramref name="cost"/> from a pool, overflowing into the others in
    /// <see cref="SpillOrder"/>. Without <paramref name="force"/> it takes nothing and fails
    /// when the pools cannot cover the cost; with it the shortfall is charged to the pool itself.
    /// </summary>
    public static bool TryTake(TokenClass c, int cost, int aggressionPerMille,
        ReadOnlySpan<int> held, bool force, out byte take)
    {
        take = 0;
        if (c == TokenClass.None || cost <= 0) return true;
        var want = cost;
        // Free room is floored at zero, because held can exceed a pool after a forced take or a
        // lower dial.
        var here = IntMath.Min(want, IntMath.Max(0, Pool(c, aggressionPerMille) - held[(int)c]));
        // Without force the own pool must cover as much of the cost as its full size allows. With
        // a pool of 2, one held and a cost of 2, this fails. With a pool of 1, none held and a
        // cost of 3, it passes and 2 spill.
        if (here < IntMath.Min(want, Pool(c, aggressionPerMille)) && !force) return false;
        take = With(take, c, here);
        want -= here;
        // The held span is indexed by class value, so it must be longer than the largest class.
        foreach (var other in SpillOrder)
        {
            if (want == 0 || other == c) continue;
            var got = IntMath.Min(want, IntMath.Max(0, Pool(other, aggressionPerMille) - held[(int)other]));
            take = With(take, other, got);
            want -= got;
        }
        if (want == 0) return true;
        // The take is cleared here so partial spills are not handed back on failure.
        if (!force) { take = 0; return false; }
        // The shortfall lands on the own class, so its held count can pass its pool. The total
        // stays at or below cost, so a cost of at most MaxCost keeps this within two bits.
        take = With(take, c, Count(take, c) + want);
        return true;
    }

    /// <summary>
    /// The creature's view box, in millimetres from it: a half width either side, a reach
    /// south and a reach north.
    /// </summary>
    public static bool InView(long dx, long dy) =>
        dx >= -ViewHalfWidthMm && dx <= ViewHalfWidthMm && dy >= -ViewSouthMm && dy <= ViewNorthMm;

    /// <summary>
    /// The front test. <paramref name="facingOctant"/> is the octant the creature faces. A target
    /// on the creature's own spot counts as in front.
    /// </summary>
    public static bool InFront(byte facingOctant, long dx, long dy)
    {
        if ((dx | dy) == 0) return true;
        // Octant times 32 gives a heading on a 256-step byte turn. FrontSteps of 64 is then a
        // quarter turn either side.
        var deltaSteps = MonsterAttacks.HeadingGap(
            (byte)(facingOctant * 32),
            Lunge.HeadingOf((int)dx, (int)dy));
        // The bound is inclusive, so a target exactly a quarter turn off still counts as in front.
        return deltaSteps <= FrontSteps;
    }

    /// <summary>
    /// A move's bid, read off its species entry for the role it was mapped to.
    /// </summary>
    public static (TokenClass Token, int Cost) Of(MonsterSpeciesDef sp, BrainMove m)
    {
        var a = sp.Move(m.Role);
        return (a.Token, a.TokenCost);
    }

    public static int Bit(TokenClass c) => 1 << (int)c;

    /// <summary>
    /// Where a swing's overflow goes, in order.
    /// </summary>
    public static readonly TokenClass[] SpillOrder =
    {
        TokenClass.Heavy, TokenClass.Melee, TokenClass.Ranged,
    };
}
