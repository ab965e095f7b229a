using System;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>The stairs: two landings a level goes down through, chosen by the players standing on
/// them.</summary>
internal sealed class StairsState : IStairsView
{
    public bool IsSet;
    public ObjectivePoint First;
    public ObjectivePoint Second;
    public int Radius;
    public int Rise;
    public int Pull;
    public int UnmodifiedValue;
    public int LeaderValue;
    /// <summary>
    /// -1 means not yet: the stairs have not begun to rise, no one has voted, nothing is chosen.
    /// </summary>
    public long RiseAt = -1;
    public long FirstVoteAt = -1;
    public long ChosenAt = -1;
    public int ChosenValue = -1;
    public readonly StairVoter[] VoterBuf = new StairVoter[8];
    public int VoterCount;
    public readonly int[] Count = new int[2];
    public long Now;

    // --- view ---
    public bool Set => IsSet;
    /// <summary>
    /// Any k other than 0 gives the second landing.
    /// </summary>
    public ObjectivePoint Stair(int k) => k == 0 ? First : Second;
    public int RadiusMm => Radius;
    public int Unmodified => UnmodifiedValue;
    public long RiseTick => RiseAt;
    public int RiseTicks => Rise;

    /// <summary>Whether the stairs have risen: the rise tick is set and its length has passed.</summary>
    public bool Risen => RiseAt is not -1 && RisenAt(RiseAt + Rise);

    private bool RisenAt(long tick) => Now >= tick;
    public long FirstVoteTick => FirstVoteAt;
    public int PullTicks => Pull;
    /// <summary>
    /// This is -1 until the first vote. For example, a first vote at tick 100 with Pull 300 gives
    /// 400.
    /// </summary>
    public long PullTick => FirstVoteAt is -1 ? -1 : FirstVoteAt + Pull;
    public int Leader => LeaderValue;
    public int Votes(int k) => Count[k];
    public ReadOnlySpan<StairVoter> Voters => VoterBuf.AsSpan(0, VoterCount);
    public int Chosen => ChosenValue;
    public long ChosenTick => ChosenAt;

    /// <summary>
    /// This sets only the command's values. RiseAt, FirstVoteAt, ChosenAt, ChosenValue and the vote
    /// counts keep what they held.
    /// </summary>
    public void Apply(SetStairsCommand c)
    {
        var (first, second, radius, rise, pull, unmodified, leader) =
            (c.First, c.Second, c.RadiusMm, c.RiseTicks, c.PullTicks, c.Unmodified, c.Leader);
        IsSet = true;
        First = first;
        Second = second;
        Radius = radius;
        Rise = rise;
        Pull = pull;
        UnmodifiedValue = unmodified;
        LeaderValue = leader;
    }

    /// <summary>Which landing a point is on, within the radius: the nearer one, the first on a tie;
    /// -1 for neither.</summary>
    public int At(int x, int y) =>
        IntGeometry.DistSq(x, y, First.X, First.Y) is var a && a <= (long)Radius * Radius
            && a <= IntGeometry.DistSq(x, y, Second.X, Second.Y) ? 0
            : IntGeometry.DistSq(x, y, Second.X, Second.Y) is var b && b <= (long)Radius * Radius ? 1
            : -1;

    /// <summary>
    /// Unset stairs are written as a single false, and Read stops at that same bool.
    /// </summary>
    public void Write(SimWriter w)
    {
        w.WriteBool(IsSet);
        if (!IsSet) return;
        w.WriteInt32(First.X);
        w.WriteInt32(First.Y);
        w.WriteInt32(Second.X);
        w.WriteInt32(Second.Y);
        w.WriteInt32(Radius);
        w.WriteInt32(Rise);
        w.WriteInt32(Pull);
        w.WriteInt32(UnmodifiedValue);
        w.WriteInt32(LeaderValue);
        w.WriteInt64(RiseAt);
        w.WriteInt64(FirstVoteAt);
        // ChosenValue comes before ChosenAt here. Read takes them in the same order: Int64, Int64,
        // Int32, Int64.
        w.WriteInt32(ChosenValue);
        w.WriteInt64(ChosenAt);
    }

    public void Read(ref SimReader r)
    {
        IsSet = r.ReadBool();
        if (!IsSet) return;
        var first = new ObjectivePoint(r.ReadInt32(), r.ReadInt32());
        var second = new ObjectivePoint(r.ReadInt32(), r.ReadInt32());
        First = first;
        Second = second;
        var (radius, rise, pull, unmodified, leader) =
            (r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        Radius = radius;
        Rise = rise;
        Pull = pull;
        UnmodifiedValue = unmodified;
        LeaderValue = leader;
        // Tuple elements are evaluated left to right, so the reads follow the write order.
        var (rise2, vote, chosen, at) = (r.ReadInt64(), r.ReadInt64(), r.ReadInt32(), r.ReadInt64());
        RiseAt = rise2;
        FirstVoteAt = vote;
        ChosenValue = chosen;
        ChosenAt = at;

        // A saved set keeps the ranges a command could have given it.
        SaveRule.Require(StairRules.Valid(Radius, Rise, Pull, UnmodifiedValue, LeaderValue),
            "descent save: stairs outside their ranges");
        // -1 means no stair chosen, and 0 or 1 names a landing.
        var c = ChosenValue;
        SaveRule.Require(c is >= -1 and < 2, "descent save: a chosen stair past the two");
    }
}

/// <summary>
/// The stairs' ranges, the route's, and the rule that reads the crowd.
/// </summary>
internal static class StairRules
{
    /// <summary>
    /// Example: radius 500 to 4000 mm, rise 0 to 500 ticks, pull 1 to 6000 ticks. Unmodified names
    /// landing 0 or 1, and leader 0 means no leader.
    /// </summary>
    public static bool Valid(int radius, int rise, int pull, int unmodified, int leader) =>
        radius is >= 500 and <= 4000
        && rise is >= 0 and <= 500
        && pull is >= 1 and <= 6000
        && unmodified is >= 0 and < 2
        && leader >= 0;

    public static bool RouteEmbersInRange(int embers) => embers is >= 0 and <= 10000;
    public static bool FreeRerollsInRange(int rerolls) => rerolls is >= 0 and <= 3;
    /// <summary>-1, not 0, is what says "nothing standing by".</summary>
    public static bool CreepAfterInRange(int ticks) => ticks is >= -1 and <= 30000;
    public static bool CreepEveryInRange(int ticks) => ticks is >= 0 and <= 30000;

    /// <summary>Whether a route replaces the level's standing creep: it names a start or a
    /// bracket.</summary>
    public static bool ChangesCreep(RunRouteCommand route) =>
        route.CreepAfterTicks >= 0 || route.CreepEveryTicks > 0;

    /// <summary>What the level goes through. The crowd's answer is the majority; a tie goes to the
    /// leader's stair, or failing that to the unmodified one.</summary>
    public static int Decide(StairsState s, IBodyView bodies)
    {
        // A strict majority decides. For example, 3 votes against 2 chooses landing 0.
        if (s.Count[0] != s.Count[1]) return s.Count[0] > s.Count[1] ? 0 : 1;
        // The tie goes to the leader only if there is a leader and that leader's body is found.
        if (s.LeaderValue is not 0 && bodies.TryGetPlayer(s.LeaderValue, out var body))
        {
            // A leader standing on neither landing does not break the tie.
            foreach (var v in s.Voters) if (v.Body == body && v.Stair is not -1) return v.Stair;
        }
        return s.UnmodifiedValue;
    }
}
