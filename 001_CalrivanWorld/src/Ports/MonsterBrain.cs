/*
 * Defines a monster species' attack brain, loads it from JSON, checks its limits, writes it in a
 * fixed binary order and works out its stand-off distances. MonsterBrainJson.Parse reads the brain
 * object and each move, turning role names into indices into the given role list, then calls
 * Validate, which throws a FormatException at the first broken rule. WriteCanonical and the custom
 * Equals cover the same brain-level fields and walk the moves in list order. MoveFor and WaitOf
 * take the species def to turn each move's role index into an attack and a reach.
 */
using Obririx.Sim.Kernel;
using System;
using System.Collections.Generic;
using System.Text.Json;
using static Obririx.Sim.Kernel.DefJson;

namespace Calrivan.World.Ports;

/// <summary>
/// A monster species' attack brain: how it walks and keeps its distance, and which moves it may pick.
/// </summary>
public sealed partial record MonsterBrain(BrainMove[] Moves)
{
    public const int FrontQuarterSteps = 32;
    public const int FrontHalfSteps = 64;

    public BrainWalk Walk { get; init; }
    public bool StandInReach { get; init; }
    public int StalkPercent { get; init; }
    public int BackOffTicks { get; init; }
    public int BackOffPercent { get; init; }
    public int BackOffWithinMm { get; init; }
    public bool GuardStaggers { get; init; }
    public bool FearsFire { get; init; }
    public bool FacesWalk { get; init; }
    public string? Steering { get; init; }
    /// <summary>
    /// Only the Stalk and Front walks count as turning in place; every other walk value gives
    /// false.
    /// </summary>
    public bool TurnsInPlace => Walk is BrainWalk.Stalk or BrainWalk.Front;
    public bool NeedsSight => AnyMove(m => m.Sight);
    public bool Blooms => AnyMove(m => m.AlliesHurt);

    public int CrowdMm
    {
        // Takes the players_within_mm of the first move that has a crowd force (at_least above 0),
        // or 0 when none does; Validate makes every crowd force share this value, so the first one
        // speaks for all.
        get { foreach (BrainMove m in Moves) if (m.Force.AtLeast > 0) return m.Force.PlayersWithinMm; return 0; }
    }

    public bool FollowsUp => AnyMove(m => m.FollowUp != null);

    private bool AnyMove(Func<BrainMove, bool> holds)
    {
        foreach (BrainMove m in Moves) if (holds(m)) return true;
        return false;
    }

    /// <summary>
    /// Maps each move's role through the species to an attack id and returns the first move that
    /// matches; if two moves map to the same attack, the earlier one wins, and null means no move
    /// uses that attack.
    /// </summary>
    public BrainMove? MoveFor(MonsterSpeciesDef sp, AttackId action)
    {
        foreach (BrainMove m in Moves) if (sp.Move(m.Role).Id == action) return m;
        return null;
    }

    /// <summary>Writes every field, in a fixed order.</summary>
    public void WriteCanonical(SimWriter w)
    {
        // The order of these writes is the format, so adding, removing or reordering a field
        // changes the bytes for every brain.
        w.WriteByte((byte)Walk);
        // Packs the four brain switches into one byte: StandInReach 1, GuardStaggers 2, FearsFire
        // 4, FacesWalk 8.
        w.WriteByte((byte)((StandInReach ? 1 : 0) | (GuardStaggers ? 2 : 0) | (FearsFire ? 4 : 0) | (FacesWalk ? 8 : 0)));
        w.WriteInt32(StalkPercent);
        w.WriteInt32(WaitMm);
        w.WriteInt32(CircleMm);
        w.WriteInt32(BackOffTicks);
        w.WriteInt32(BackOffPercent);
        w.WriteInt32(BackOffWithinMm);
        // A null Steering is written as an empty string, so null and "" give the same bytes.
        w.WriteString(Steering ?? "");
        w.WriteInt32(Moves.Length);
        foreach (BrainMove m in Moves)
        {
            w.WriteInt32(m.Role);
            w.WriteInt32(m.MinMm);
            // Per-move switches: Front 1, Cooldown 2, AlliesHurt 4, Channel 0x10; Sight gets its
            // own byte below.
            w.WriteByte((byte)((m.Front ? 1 : 0) | (m.Cooldown ? 2 : 0) | (m.AlliesHurt ? 4 : 0) | (m.Channel ? 0x10 : 0)));
            // An absent first_after_ticks is written as -1, which ValidateMove keeps out of real
            // values by requiring 0 or more.
            w.WriteInt32(m.FirstAfterTicks ?? -1);
            w.WriteByte((byte)m.Aim);
            w.WriteByte((byte)m.Landing);
            w.WriteByte(m.Sight ? (byte)1 : (byte)0);
            w.WriteInt32(m.Weight);
            w.WriteInt32(m.MinAttacksBetween);
            w.WriteInt32(m.MaxConsecutive);
            w.WriteByte(m.Force.Ready ? (byte)1 : (byte)0);
            w.WriteInt32(m.Force.BeyondMm);
            w.WriteInt32(m.Force.WithinMm);
            w.WriteInt32(m.Force.BelowPercent);
            w.WriteInt32(m.Force.AfterAttacks);
            // The crowd force and the follow-up are written only when present, each behind its own
            // tag byte, so a move without them adds nothing here.
            if (m.Force.AtLeast > 0) { w.WriteByte(0xC4); w.WriteInt32(m.Force.PlayersWithinMm); w.WriteInt32(m.Force.AtLeast); }
            if (m.FollowUp is { } fu) { w.WriteByte(0xB2); w.WriteInt32(fu.Role); w.WriteInt32(fu.AfterTicks); }
        }
    }

    public const int MaxMoves = 8;

    /// <summary>Throws a FormatException, prefixed with where, on the first rule the brain breaks.</summary>
    internal void Validate(string where, MonsterRank rank = MonsterRank.Elite)
    {
        // A brain with no move at all leaves a monster nothing to pick.
        if (Moves.Length == 0 || Moves.Length > MaxMoves) throw new FormatException($"{where}: brain needs 1 to {MaxMoves} moves");

        // Counts cooldown moves while each move also passes its own checks, so a bad move is
        // reported before any brain-wide rule.
        var cooldowns = 0;
        foreach (BrainMove m in Moves)
        {
            if (m.Cooldown) cooldowns++;
            ValidateMove(where, m);
        }

        // Parse validates at Elite rank, under which this follow-up rule passes.
        if (FollowsUp && rank == MonsterRank.Common)
            throw new FormatException($"{where}: a brain follow_up is for elites and up (commons never get a second beat)");
        if (cooldowns > 1)
            throw new FormatException($"{where}: brain has one move clock: at most one cooldown move");
        // Compares every crowd force against CrowdMm, which is the first crowd force's radius.
        foreach (BrainMove m in Moves)
            if (m.Force.AtLeast > 0 && m.Force.PlayersWithinMm != CrowdMm)
                throw new FormatException($"{where}: brain crowd forces share one players_within_mm");
        // Walk Stalk and a StalkPercent above 0 must come together; for example, walk Stalk with
        // stalk_percent 0 fails, and so does any other walk with stalk_percent 40.
        if ((Walk == BrainWalk.Stalk) != (StalkPercent > 0) || StalkPercent > 100)
            throw new FormatException($"{where}: brain stalk_percent (1 to 100) goes with walk stalk");
        // Spacing is both zero or both set, with the circle strictly inside the wait: wait 3000
        // with circle 2000 passes, while wait 2000 with circle 2000 fails.
        if (WaitMm is < 0 or > 50_000 || CircleMm is < 0 or > 50_000 || (WaitMm > 0) != (CircleMm > 0) || (CircleMm > 0 && CircleMm >= WaitMm))
            throw new FormatException($"{where}: brain spacing wait_mm and circle_mm both 1 to 50000, circle under wait (or neither)");
        if (BackOffTicks is < 0 or > 1000 || BackOffPercent is < 0 or > 100 || BackOffWithinMm is < 0 or > 50_000)
            throw new FormatException($"{where}: brain back_off ticks 0 to 1000, percent 0 to 100, within_mm 0 to 50000");
    }

    /// <summary>One move's own limits: its minimum range, its weight and repeat rules, its force
    /// and the wait before its follow-up.</summary>
    private static void ValidateMove(string where, BrainMove m)
    {
        // A null FirstAfterTicks does not match the "< 0" pattern, so an unset value passes.
        if (m.MinMm is < 0 or > 50_000 || m.FirstAfterTicks is < 0)
            throw new FormatException($"{where}: brain move min_mm must be 0 to 50000 and first_after_ticks 0 or more");
        if (m.Weight is < 1 or > 1000)
            throw new FormatException($"{where}: brain move weight must be 1 to 1000");
        if (m.MinAttacksBetween is < 0 or > MovePick.MaxRepeatRule || m.MaxConsecutive is < 0 or > MovePick.MaxRepeatRule)
            throw new FormatException($"{where}: brain move min_attacks_between and max_consecutive must be 0 to {MovePick.MaxRepeatRule}");
        ValidateForce(where, m.Force);
        if (m.FollowUp is { } f && f.AfterTicks is < BrainFollowUp.MinTicks or > BrainFollowUp.MaxTicks)
            throw new FormatException($"{where}: brain follow_up after_ticks must be {BrainFollowUp.MinTicks} to {BrainFollowUp.MaxTicks}");
    }

    private static void ValidateForce(string where, BrainForce f)
    {
        // within_mm must be under beyond_mm only when beyond_mm is set; with beyond_mm 0, any
        // within_mm from 0 to 50000 passes.
        if (f.BeyondMm is < 0 or > 50_000 || f.WithinMm is < 0 or > 50_000 || (f.BeyondMm > 0 && f.WithinMm >= f.BeyondMm))
            throw new FormatException($"{where}: brain force beyond_mm and within_mm must be 0 to 50000, within under beyond");
        if (f.BelowPercent is < 0 or > 100 || f.AfterAttacks is < 0 or > 7)
            throw new FormatException($"{where}: brain force below_percent must be 0 to 100, after_attacks 0 to {7}");
        // at_least and players_within_mm are both zero (no crowd force) or both positive.
        if (f.PlayersWithinMm is < 0 or > 50_000 || f.AtLeast is < 0 or > 5 || (f.AtLeast > 0) != (f.PlayersWithinMm > 0))
            throw new FormatException($"{where}: brain force at_least (1 to {5}) goes with players_within_mm (1 to 50000)");
    }

    /// <summary>
    /// Replaces the record's generated equality so that the Moves array is compared move by move in
    /// order, not by reference.
    /// </summary>
    public bool Equals(MonsterBrain? other)
    {
        if (other is null) return false;
        if (Walk != other.Walk || StandInReach != other.StandInReach || StalkPercent != other.StalkPercent
            || WaitMm != other.WaitMm || CircleMm != other.CircleMm || BackOffTicks != other.BackOffTicks
            || BackOffPercent != other.BackOffPercent || BackOffWithinMm != other.BackOffWithinMm)
            return false;
        if (GuardStaggers != other.GuardStaggers || FearsFire != other.FearsFire || FacesWalk != other.FacesWalk
            || Steering != other.Steering || Moves.Length != other.Moves.Length)
            return false;
        for (int i = 0; i < Moves.Length; i++) if (Moves[i] != other.Moves[i]) return false;
        return true;
    }

    /// <summary>
    /// Uses only the move count and walk, which equal brains always share, so it stays consistent
    /// with Equals; 3 moves with a walk value of 1 hash to 94.
    /// </summary>
    public override int GetHashCode() => Moves.Length * 31 + (byte)Walk;

    /// <summary>0 = taken from the monster's moves, see <see cref="WaitOf"/>.</summary>
    public int WaitMm { get; init; }

    /// <summary>0 = taken from the monster's moves, see <see cref="WaitOf"/>.</summary>
    public int CircleMm { get; init; }

    public const int CircleOutsideMm = 1000;
    public const int WaitOutsideMm = 1200;
    public const int MinCircleMm = 1700;
    public const int MaxCircleMm = 4500;

    /// <summary>The monster's stand-off: the written spacing if there is one, else circle just outside the
    /// shortest reach of its moves, and wait a step outside the circle or at the furthest reach.</summary>
    public (int wait, int circle) WaitOf(MonsterSpeciesDef sp)
    {
        // Written spacing wins; Validate guarantees that a positive circle comes with a larger
        // wait.
        if (CircleMm > 0) return (WaitMm, CircleMm);

        int nearest = int.MaxValue;
        int furthest = 0;
        foreach (BrainMove m in Moves)
        {
            int reach = MovePick.ReachMm(sp, m);
            // Skips moves whose attack tokens are default or whose reach is 0, so they shape
            // neither the circle nor the wait.
            if (AttackTokens.Of(sp, m).Item1 == default || reach == 0) continue;
            nearest = IntMath.Min(nearest, reach);
            furthest = IntMath.Max(furthest, reach);
        }

        // With reaches 800 and 3000, circle = clamp(800 + 1000, 1700, 4500) = 1800; with only a
        // 4000 reach, the circle caps at 4500; with no usable move, it is 1700.
        int circle = nearest == int.MaxValue ? MinCircleMm : IntMath.Clamp(nearest + CircleOutsideMm, MinCircleMm, MaxCircleMm);
        // Wait is a step outside the circle or the furthest reach, whichever is larger: 800/3000
        // gives max(3000, 3000) = 3000, 4000 alone gives 5700, and no usable move gives 2900.
        return (IntMath.Max(circle + WaitOutsideMm, furthest), circle);
    }
}

internal static class MonsterBrainJson
{
    public static MonsterBrain Parse(string id, IReadOnlyList<string> roles, JsonElement e)
    {
        string where = $"species {id}";
        if (e.ValueKind != JsonValueKind.Object) throw new FormatException($"{where}: brain must be an object");
        // Only is given every key the brain object accepts; the nested spacing, back_off, move,
        // force and follow_up objects each get their own list.
        Only(e, ["walk", "stand_in_reach", "stalk_percent", "spacing", "back_off", "guard_staggers", "fears_fire", "faces_walk", "steering", "moves"]);

        // moves is the one required key; Validate then rejects an empty list or one longer than
        // MaxMoves.
        if (!(e.TryGetProperty("moves", out JsonElement moves) && moves.ValueKind == JsonValueKind.Array))
            throw new FormatException($"{where}: brain needs a moves list");

        List<BrainMove> parsed = [];
        foreach (JsonElement m in moves.EnumerateArray())
            parsed.Add(Move(where, roles, m));

        MonsterBrain brain = new(parsed.ToArray())
        {
            Walk = Enum<BrainWalk>(e, "walk", default),
            StandInReach = Bool(e, "stand_in_reach", false),
            StalkPercent = Int(e, "stalk_percent", 0),
            GuardStaggers = Bool(e, "guard_staggers", false),
            FearsFire = Bool(e, "fears_fire", false),
            FacesWalk = Bool(e, "faces_walk", false),
        };
        // A given steering string is passed through Steering.Check with the species id before it
        // is stored; an absent one stays null.
        string? steering = OptStr(e, "steering");
        brain = brain with { Steering = steering is null ? null : Steering.Check(id, steering) };

        if (e.TryGetProperty("spacing", out JsonElement sp))
        {
            Only(sp, ["wait_mm", "circle_mm"]);
            // Neither spacing key has a fallback, unlike the optional brain keys above.
            brain = brain with { WaitMm = Int(sp, "wait_mm"), CircleMm = Int(sp, "circle_mm") };
        }

        if (e.TryGetProperty("back_off", out JsonElement b))
        {
            Only(b, ["ticks", "percent", "within_mm"]);
            // ticks and percent are read without a fallback, while within_mm falls back to 0.
            brain = brain with
            {
                BackOffTicks = Int(b, "ticks"),
                BackOffPercent = Int(b, "percent"),
                BackOffWithinMm = Int(b, "within_mm", 0),
            };
        }

        // Parse checks the finished brain as a whole, after spacing and back_off have been folded
        // in.
        brain.Validate(where, MonsterRank.Elite);
        return brain;
    }

    private static BrainMove Move(string where, IReadOnlyList<string> roles, JsonElement e)
    {
        Only(e, ["role", "min_mm", "front", "cooldown", "first_after_ticks", "allies_hurt",
            "aim", "lands", "channel", "sight", "weight", "min_attacks_between", "max_consecutive", "force", "follow_up"]);

        int role = RoleIndex(where, roles, Str(e, "role"));

        BrainLanding lands = BrainLanding.None;
        // Each name in lands ORs in one landing flag, so a list can combine several; an unknown
        // name throws and lists the accepted ones.
        if (e.TryGetProperty("lands", out JsonElement a))
            foreach (string s in Strs(e, "lands"))
                lands |= s switch
                {
                    "heal" => BrainLanding.Heal,
                    "spore_pool" => BrainLanding.SporePool,
                    "embers" => BrainLanding.Embers,
                    "rouse_camp" => BrainLanding.RouseCamp,
                    _ => throw new FormatException($"{where}: unknown brain landing '{s}' (heal, spore_pool, embers, rouse_camp)"),
                };

        return new BrainMove(role)
        {
            MinMm = Int(e, "min_mm", 0),
            Sight = Bool(e, "sight", false),
            Weight = Int(e, "weight", 1),
            MinAttacksBetween = Int(e, "min_attacks_between", 0),
            MaxConsecutive = Int(e, "max_consecutive", 0),
            Force = e.TryGetProperty("force", out a) ? Force(a) : default,
            Front = Bool(e, "front", false),
            Cooldown = Bool(e, "cooldown", false),
            FirstAfterTicks = e.TryGetProperty("first_after_ticks", out a) ? Int(e, "first_after_ticks") : null,
            AlliesHurt = Bool(e, "allies_hurt", false),
            Aim = Enum<BrainAim>(e, "aim", default),
            Landing = lands,
            Channel = Bool(e, "channel", false),
            FollowUp = e.TryGetProperty("follow_up", out a) ? FollowUp(where, roles, a) : null,
        };
    }

    private static int RoleIndex(string where, IReadOnlyList<string> roles, string role)
    {
        // Returns the first index whose name matches exactly; this index is what MoveFor later
        // passes to the species to find the attack.
        for (int i = 0; i < roles.Count; i++) if (roles[i] == role) return i;
        throw new FormatException($"{where}: brain move '{role}' names no attack role ({string.Join(", ", roles)})");
    }

    private static BrainForce Force(JsonElement e)
    {
        Only(e, ["ready", "beyond_mm", "within_mm", "below_percent", "after_attacks", "players_within_mm", "at_least"]);
        // Every force key falls back to 0 or false, so an empty force object equals the default
        // force used when the key is absent.
        return new BrainForce(Bool(e, "ready", false), Int(e, "beyond_mm", 0), Int(e, "within_mm", 0),
            Int(e, "below_percent", 0), Int(e, "after_attacks", 0), Int(e, "players_within_mm", 0), Int(e, "at_least", 0));
    }

    private static BrainFollowUp FollowUp(string where, IReadOnlyList<string> roles, JsonElement e)
    {
        Only(e, ["role", "after_ticks"]);
        return new BrainFollowUp(RoleIndex(where, roles, Str(e, "role")), Int(e, "after_ticks"));
    }
}
