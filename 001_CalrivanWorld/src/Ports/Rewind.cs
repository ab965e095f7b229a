using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// HISTORICAL COLLISION - the public rewind arithmetic. One definition. Speed rewinds; the CAP
/// is the datum. Cost: O(1).
///
/// Rewinding is therefore BOUNDED: a player fast enough to pull their lag above the cap gets an
/// honest hit that is LATE on screen - never a dodge the server did not see.
///
/// Two judging modes select HOW the judged time relates to the player's own lag: <see cref="JudgeMode.Client"/>
/// as the client told it, <see cref="JudgeMode.ServerLag"/> as the SERVER measured it. The
/// latter collapses the authority gap in its own favour (and a spoofing client loses what it
/// gained) provided the bound is derived from the server's measured round trip, NOT the
/// client's wire-reported lag. The consumer passes the bound in, keeping this static.
///
/// O(1) - every path below is constant work.
/// </summary>
public static class Rewind
{
    /// <summary>The judged time (ms since the epoch, the ring's clock) for a tick's snapshot.</summary>
    public static long StateMs(long tick) => (tick + 1) * 20;

    /// <summary>The longest a melee strike may be judged in the past - the shipped cap, bounded by the client's own authenticated bound.</summary>
    public static int MaxRewindMs(CombatTuning t, int lagBoundMs) => Bound(t.RewindCapMs, lagBoundMs);

    /// <summary>The longest an ARROW may be judged in the past - the shipped arrow cap, bounded the same way.</summary>
    public static int ArrowMaxRewindMs(CombatTuning t, int lagBoundMs) => Bound(t.ArrowRewindCapMs, lagBoundMs);

    /// <summary>The rewind bound for whatever the COUNTER answers to: the arrow cap when the
    /// counter answers arrows, the melee cap otherwise.</summary>
    public static int CounterMaxRewindMs(CombatTuning t, int lagBoundMs)
        => t.CounterCap == CounterCap.Arrow ? ArrowMaxRewindMs(t, lagBoundMs) : MaxRewindMs(t, lagBoundMs);

    /// <summary>How long a strike request waits for its target's history, and the window's
    /// reach - the longer of the two bounds, so a tap read inside EITHER bound is judged.</summary>
    public static int StrikeWaitMs(CombatTuning t, int lagBoundMs)
    {
        int melee = MaxRewindMs(t, lagBoundMs);
        int counter = CounterMaxRewindMs(t, lagBoundMs);
        // When the counter does not answer arrows, both bounds are the melee cap and either one is
        // returned.
        return counter > melee ? counter : melee;
    }

    /// <summary>
    /// This is min(cap, lagBound) with a negative lag treated as 0. With cap 200: lag 350 gives
    /// 200, lag 80 gives 80, and lag -5 gives 0.
    /// </summary>
    private static int Bound(int capMs, int lagBoundMs)
        => lagBoundMs < capMs ? (lagBoundMs < 0 ? 0 : lagBoundMs) : capMs;

    /// <summary>The judged time: the client's AUTHORED instant under <see cref="JudgeMode.Client"/>
    /// (clamped to <c>[now - bound, now]</c>), or server-now-minus-bound under
    /// <see cref="JudgeMode.ServerLag"/>. Bounded by <c>bound = min(cap, lagBoundMs)</c> -
    /// <c>lagBoundMs</c> MUST be server-derived. Floor only at history's start (never clears).</summary>
    public static long JudgedMs(CombatTuning t, long nowMs, long viewMs, int lagBoundMs, long floorMs)
        => Judged(t.Judge, MaxRewindMs(t, lagBoundMs), nowMs, viewMs, floorMs);

    /// <summary>As <see cref="JudgedMs"/>, bounded by the ARROW cap - for judging a projectile's hit.</summary>
    public static long ArrowJudgedMs(CombatTuning t, long nowMs, long viewMs, int lagBoundMs, long floorMs)
        => Judged(t.Judge, ArrowMaxRewindMs(t, lagBoundMs), nowMs, viewMs, floorMs);

    /// <summary>The judged time for a strike whose COUNTER the move has named - bounded by the
    /// arrow cap when the counter answers arrows, by the melee cap otherwise.</summary>
    public static long CounterJudgedMs(CombatTuning t, long nowMs, long viewMs, int lagBoundMs, long floorMs)
        => Judged(t.Judge, CounterMaxRewindMs(t, lagBoundMs), nowMs, viewMs, floorMs);

    private static long Judged(JudgeMode judge, int max, long nowMs, long viewMs, long floorMs)
    {
        long jms;
        // ServerLag ignores viewMs entirely, so a client's reported instant has no effect in this
        // mode.
        if (judge == JudgeMode.ServerLag) jms = nowMs - max;
        else
        {
            // A negative viewMs is read as no instant given and is judged at now.
            jms = viewMs < 0 ? nowMs : viewMs;
            if (jms > nowMs) jms = nowMs;
            // This clamps into [now - max, now]. With now 10000 and max 150, a view of 9700
            // becomes 9850.
            if (jms < nowMs - max) jms = nowMs - max;
        }
        // The floor is applied after the bound, so history's start overrides the cap. A floor
        // later than now is pulled back to now.
        if (jms < floorMs) jms = floorMs > nowMs ? nowMs : floorMs;
        return jms;
    }

    /// <summary>Whether an instant falls inside a <c>[start, start + length)</c> window - the
    /// shape every swing, dash and expiry in the core and the client is written in.</summary>
    public static bool Covers(long startMs, int lengthMs, long atMs)
        => startMs <= atMs && atMs < startMs + lengthMs;
}
