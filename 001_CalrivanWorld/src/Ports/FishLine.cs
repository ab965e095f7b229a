using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// The fish of one bite, on the same timeline as the swing minigame. Every number is a
/// function of the bite's seed.
/// </summary>
public readonly record struct FishSetup(
    uint       Seed,
    long       CastMs,
    FishBehaviour Behaviours,
    int        Need,
    int        EaseMs,
    int        TensionMax)
{
    /// <summary>
    /// Any overlap counts, so passing several flags asks whether the fish has at least one of them.
    /// </summary>
    public bool Has(FishBehaviour b) => (Behaviours & b) != 0;
}

/// <summary>The hook windows of a swing, in ms of the swing's cycle.</summary>
public readonly record struct FishBand(
    int CenterMs,
    int GoodHalfMs,
    int PerfectHalfMs)
{
    public int GoodFromMs    => CenterMs - GoodHalfMs;
    public int GoodToMs      => CenterMs + GoodHalfMs;
    public int PerfectFromMs => CenterMs - PerfectHalfMs;
    public int PerfectToMs   => CenterMs + PerfectHalfMs;
}

/// <summary>
/// The fish, everything a function of its seed. The first bite comes 2000 to 6000 ms
/// after the cast and the later ones 2000 to 4000.
/// </summary>
public static class FishLine
{
    public const int FirstBiteMinMs    = 2000;
    public const int FirstBiteMaxMs    = 6000;
    public const int NextBiteMinMs     = 2000;
    public const int NextBiteMaxMs     = 4000;
    public const int MaxNibbles        = 3;
    public const int NibbleGapMs       = 600;
    public const int PerfectHookMs     = 150;
    public const int HookWindowMs      = 650;
    public const int BaseCycleMs       = 1200;
    public const int RunnerMinCycleMs  = 900;
    /// <summary>
    /// A Runner's cycle shrinks 75 ms per clean hit from 1200 and bottoms out at 900 after 4 hits.
    /// </summary>
    public const int RunnerStepMs      = 75;
    public const int TailMs            = 300;
    public const int GoodHalfMs        = 180;
    public const int PerfectHalfMs     = 60;
    public const int DartLeadMs        = 360;
    public const int DartTailMs        = 60;
    public const int TirerNarrowMs     = 90;
    public const int TirerStepMs       = 30;
    public const int TirerWidenMs      = 60;
    public const int SurgePerMille     = 250;
    public const int EasePerLevelMs    = 20;
    public const int EaseMaxMs         = 120;
    public const int SizeSteps         = 8;

    /// <summary>
    /// Stream numbers must stay distinct and fixed, because every draw of a seeded fish is keyed by
    /// one of them.
    /// </summary>
    private const uint StreamBite    = 1;
    private const uint StreamNibbles = 2;
    private const uint StreamDart    = 3;
    private const uint StreamSurge   = 4;
    private const uint StreamSize    = 5;

    private static uint Roll(uint seed, uint stream, long index, uint n)
        => CounterRng.Below(CounterRng.Draw(seed, stream, index, EntityId.None, 0), n);

    /// <summary>The ease in ms, more for more levels above, capped.</summary>
    public static int EaseMs(int levelsAbove)
        => levelsAbove <= 0 ? 0 : IntMath.Min(EaseMaxMs, levelsAbove * EasePerLevelMs);

    /// <summary>The timestamp of the bite of this cast, after the wait before it.</summary>
    public static long BiteMs(in FishSetup s, int attempt, long attemptMs)
    {
        int min = attempt == 0 ? FirstBiteMinMs : NextBiteMinMs;
        int max = attempt == 0 ? FirstBiteMaxMs : NextBiteMaxMs;
        // Roll returns 0 to max − min, so both ends are inclusive: a first bite lands 2000 to 6000
        // ms after attemptMs.
        return attemptMs + min + Roll(s.Seed, StreamBite, attempt, (uint)(max - min + 1));
    }

    /// <summary>The nibbles this cast, 0 to 3.</summary>
    public static int Nibbles(in FishSetup s, int attempt)
        => (int)Roll(s.Seed, StreamNibbles, attempt, (uint)(MaxNibbles + 1));

    /// <summary>
    /// A nibble's timestamp, spread evenly in (attemptMs + 600, bite − 600).
    /// </summary>
    public static long NibbleMs(in FishSetup s, int attempt, long attemptMs, int k)
    {
        long biteMs = BiteMs(in s, attempt, attemptMs);
        long from   = attemptMs + NibbleGapMs;
        long to     = biteMs - NibbleGapMs;
        // Multiplying before dividing keeps the spacing even. Example: attemptMs 0, bite 5000,
        // three nibbles: the span is 600 to 4400, and nibble 0 lands at 600 + 3800 × 1 / 4 = 1550.
        // The shortest bite still leaves 800 ms between the ends.
        return from + (to - from) * (k + 1) / (Nibbles(in s, attempt) + 1);
    }

    /// <summary>The grade of a hook at this timestamp against the bite.</summary>
    public static HookGrade HookOf(long biteMs, long atMs)
        => atMs < biteMs                   ? HookGrade.Early
         : atMs < biteMs + PerfectHookMs   ? HookGrade.Perfect
         : atMs < biteMs + HookWindowMs    ? HookGrade.Good
         :                                   HookGrade.Late;

    /// <summary>Moves past casts whose hook window ran out before this timestamp.</summary>
    public static void Advance(in FishSetup s, ref int attempt, ref long attemptMs, long atMs)
    {
        // The next cast starts when this one's hook window closes, at bite + 650. BiteMs is
        // re-derived each turn because it depends on both attempt and attemptMs. Each turn moves
        // attemptMs on by at least 2650 ms, so the loop ends.
        for (long next = BiteMs(in s, attempt, attemptMs) + HookWindowMs; atMs >= next;
             next = BiteMs(in s, attempt, attemptMs) + HookWindowMs)
        {
            attemptMs = next;
            attempt += 1;
        }
    }

    /// <summary>The reel opened at its first cycle.</summary>
    public static ReelState StartReel(in FishSetup s, long hookMs, bool perfectHook)
        => new()
        {
            AnchorMs    = hookMs,
            AnchorCycle = 0,
            CycleMs     = CycleMsAt(in s, 0),
            Clean       = perfectHook,
        };

    /// <summary>The cycle in effect at this many clean hits, walking the Runner down by step.</summary>
    public static int CycleMsAt(in FishSetup s, int hits)
        => s.Has(FishBehaviour.Runner)
         ? IntMath.Max(RunnerMinCycleMs, BaseCycleMs - hits * RunnerStepMs)
         : BaseCycleMs;

    /// <summary>The swing's bands at this many clean hits, walking the Tirer's band by step.</summary>
    public static FishBand Band(in FishSetup s, int hits, int cycleMs)
    {
        // Ease widens each side by half its value, at most 60 ms at the 120 ms cap.
        int halfMs = GoodHalfMs + s.EaseMs / 2;
        if (s.Has(FishBehaviour.Tirer))
        {
            // A Tirer starts 90 ms narrower and widens 30 per clean hit, capped at +150, so the
            // half runs 90 to 240 ms before ease.
            halfMs += IntMath.Min(hits * TirerStepMs, PerfectHookMs) - TirerNarrowMs;
        }

        // Without a Darter the band sits 300 ms before the cycle ends, which is 900 for a 1200 ms
        // cycle.
        int centerMs    = cycleMs - TailMs;
        bool hasDarter = s.Has(FishBehaviour.Darter);
        if (hasDarter)
        {
            // A Darter's center is re-rolled for each hit count. It is kept so the good band
            // starts no earlier than 360 ms and ends at least 60 ms before the cycle does.
            // Example: cycle 1200 with half 180 gives centers 540 to 960.
            int minCenter = DartLeadMs + halfMs;
            int maxCenter = cycleMs - halfMs - DartTailMs;
            // When the band is too wide for that range, the center keeps its tail position.
            if (maxCenter >= minCenter)
            {
                centerMs = minCenter + (int)Roll(s.Seed, StreamDart, hits, (uint)(maxCenter - minCenter + 1));
            }
        }

        return new FishBand(centerMs, halfMs, PerfectHalfMs);
    }

    /// <summary>True when this cycle opens a run of two in a row on a Surger.</summary>
    public static bool Surge(in FishSetup s, long cycle)
        => s.Has(FishBehaviour.Surge) && cycle >= 1 && SurgeRoll(in s, cycle) && !SurgeRoll(in s, cycle - 1);

    /// <summary>The 1 in 4 roll of a cycle, regardless of the one before it.</summary>
    private static bool SurgeRoll(in FishSetup s, long cycle)
        => cycle >= 1
         && Roll(s.Seed, StreamSurge, cycle, 1000) < SurgePerMille;

    /// <summary>The cycle a timestamp falls in, or -1 before the reel opened.</summary>
    public static long CycleOf(in ReelState r, long atMs)
        => atMs < r.AnchorMs ? -1 : r.AnchorCycle + (atMs - r.AnchorMs) / r.CycleMs;

    /// <summary>The timestamp's place in its cycle.</summary>
    public static int PhaseMs(in ReelState r, long atMs)
        => atMs < r.AnchorMs ? 0 : (int)((atMs - r.AnchorMs) % r.CycleMs);

    /// <summary>The reel's current bands.</summary>
    public static FishBand BandAt(in FishSetup s, in ReelState r)
        => Band(in s, r.Hits, r.CycleMs);

    /// <summary>A timestamp's grade against these bands.</summary>
    public static SwingGrade GradeOf(FishBand b, int phaseMs)
        => phaseMs >= b.PerfectFromMs && phaseMs < b.PerfectToMs ? SwingGrade.Perfect
         : phaseMs >= b.GoodFromMs    && phaseMs < b.GoodToMs    ? SwingGrade.Good
         :                                                         SwingGrade.Miss;

    /// <summary>
    /// Settles a press at a timestamp against the reel. Null before the reel opened. A
    /// surge cycle counts as a miss without progress; otherwise the press is graded against
    /// the band, and a Runner's cycle re-derives from the hits after the settle.
    /// </summary>
    public static ReelGrade? Press(in FishSetup s, ref ReelState r, long atMs)
    {
        long cycle = CycleOf(in r, atMs);
        if (cycle < 0)
        {
            return null;
        }

        ReelGrade grade;
        // A surge only falls on a rolled cycle whose predecessor did not roll, so surges never
        // come back to back and cycle 0 never surges. A surge press gives no progress and no hit.
        if (Surge(in s, cycle))
        {
            grade = ReelGrade.SurgePress;
            r.Tension += 1;
            r.Clean   = false;
        }
        else
        {
            SwingGrade settle = GradeOf(Band(in s, r.Hits, r.CycleMs), PhaseMs(in r, atMs));
            // The cast keeps the numeric value, so ReelGrade's members must line up with
            // SwingGrade's.
            grade      = (ReelGrade)settle;
            r.Progress += SwingMeter.Progress(settle);
            if (settle == SwingGrade.Miss)
            {
                r.Tension += 1;
                r.Clean   = false;
            }
            else
            {
                r.Hits++;
                // A perfect hit eases tension by one, never below zero.
                if (settle == SwingGrade.Perfect && r.Tension > 0)
                {
                    r.Tension--;
                }
            }
        }

        // Re-anchor at the start of the cycle after the pressed one, using the length that cycle
        // was measured with. Only then may CycleMs change. A later press before the new anchor
        // gets null, so each cycle takes one press. Example: anchor 0 at cycle 0, 1200 ms cycle,
        // press at 3500: cycle 2, new anchor 3600 at cycle 3.
        r.AnchorMs    += (cycle - r.AnchorCycle + 1) * r.CycleMs;
        r.AnchorCycle  = cycle + 1;
        r.CycleMs      = CycleMsAt(in s, r.Hits);
        return grade;
    }

    /// <summary>The meter filled.</summary>
    public static bool Landed(in FishSetup s, in ReelState r) => r.Progress >= s.Need;

    /// <summary>The line broke at this tension.</summary>
    public static bool Snapped(in FishSetup s, in ReelState r) => r.Tension >= s.TensionMax;

    /// <summary>The fish's size step 0 to 7: the mean of two rolls, one up for each perfect.</summary>
    public static int SizeStep(in FishSetup s, bool perfectHook, bool perfectCatch)
    {
        // Each roll is 0 to 7 and the mean is floored. Each perfect then adds one, capped at 7.
        // Example: rolls 3 and 6 give 4, or 6 with both perfects.
        int mean = (int)(Roll(s.Seed, StreamSize, 0, SizeSteps)
                       + Roll(s.Seed, StreamSize, 1, SizeSteps)) / 2;
        return IntMath.Min(mean + (perfectHook ? 1 : 0) + (perfectCatch ? 1 : 0), SizeSteps - 1);
    }

    /// <summary>The fish's centimetres, its target's range walked by step.</summary>
    public static int SizeCm(int minCm, int maxCm, int step) => minCm + (maxCm - minCm) * step / (SizeSteps - 1);
}
