namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// <summary>A boss attack's phases, in server ticks: the telegraph's anticipation, its committed tail (rounded up to server ticks), the
/// impact's active span, the held end pose, and the recovery after the strike.</summary>
public readonly record struct AttackPhases(int AnticipationTicks, int CommitTicks, int ActiveTicks, int EndPoseTicks, int ReturnTicks)
{
    /// <summary>The committed tail rounded up to a whole server tick.</summary>
    public static int CommitTicksOf(int commitMs) => (commitMs + 20 - 1) / 20;

    /// <summary>From the authored tick counts (telegraph, recover) and the active/end-pose locks, with the committed millisecond tail rounded
    /// up to server ticks.</summary>
    public static AttackPhases Of(int telegraph, int recover, int active, int endPose, int commitMs)
    {
        // Rounded up at 20 ms per tick, e.g. 45 ms gives (45 + 19) / 20 = 3 ticks, 40 ms gives 2
        // and 0 ms gives 0.
        int committed = CommitTicksOf(commitMs);
        // Nothing is clamped. With telegraph 30, commit 45 ms, recover 40, active 5 and end pose
        // 10, the result is anticipation 27, commit 3 and return 25. A commit longer than the
        // telegraph gives a negative anticipation.
        return new(telegraph - committed, committed, active, endPose, recover - active - endPose);
    }

    public static AttackPhases Of(in MonsterAttack a, int commitMs) => Of(a.TelegraphTicks, a.RecoverTicks, a.ActiveTicks, a.EndPoseTicks, commitMs);
}

/// <summary>A strike's impact geometry: its shape, two corner points and a radius.</summary>
public readonly record struct StrikeArea(StrikeShape Shape, int X0, int Y0, int X1, int Y1, int Radius);

/// <summary>One monster summon: the tick it happens on, the slot, the species, the count and the target.</summary>
public readonly record struct MonsterSummon(long Tick, uint Slot, uint Species, int Count, EntityId Target)
{
    /// <summary>The summon as a command, called at its tick.</summary>
    public SummonToSlotCommand ToCommand() => new(Slot, Species, Count, Target) { Called = Tick };
}
