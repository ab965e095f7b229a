using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A *named* monster's telegraph (G275, parent G271 §3c): every windup's length jitters off its
/// base, and on a read some strings arrive fast, so "long windup" is never a promise and never a
/// lie. The punish reviewer reads the windup's *shortest* fair length. Commons keep their one fixed
/// rhythm and never carry one. Owner: sim-world.
/// </summary>
public sealed record WindUpRhythm(int JitterPercent, IReadOnlyList<WindUpString> Strings)
{
    /// <summary>The jitter band (G275): fairness cost, authored.</summary>
    public const int MinJitterPercent = 15;
    /// <summary>The jitter band's top.</summary>
    public const int MaxJitterPercent = 25;

    /// <summary>A windup's length after the draw: the base, spread within the band.</summary>
    public int Jittered(int telegraphTicks, bool big, ulong draw)
    {
        // With a 50-tick base at 20 percent the spread is 10, so the draw lands from 40 to 60
        // before the floor applies. The floor is Shortest, so the reviewer's window is never
        // undercut.
        var spread = Spread(telegraphTicks);
        return IntMath.Max(telegraphTicks - spread + (int)CounterRng.Below(draw, (uint)(2 * spread + 1)),
                           Shortest(telegraphTicks, big));
    }

    /// <summary>The shortest length the windup can take (a player-achievable reaction window,
    /// documentation §20): the band's bottom, floored at 25 ticks (0.5 s) for a small role and
    /// 40 ticks (0.8 s) for a big one, but never above the windup itself. G279 asks this, not
    /// the jitter, so the read is the reaction window the player measures.</summary>
    public int Shortest(int telegraphTicks, bool big)
    {
        // Capping the floor at the base keeps Shortest from exceeding the windup. A 30-tick big
        // windup at 20 percent gets max(24, 30) = 30, not 40.
        var floor = IntMath.Min(telegraphTicks, big ? 40 : 25);
        return IntMath.Max(telegraphTicks - Spread(telegraphTicks), floor);
    }

    /// <summary>The LONGEST length the windup can take: the base, spread within the band.</summary>
    public int Longest(int telegraphTicks) => telegraphTicks + Spread(telegraphTicks);

    /// <summary>A fast-window string's length on a read: its after length plus a draw within
    /// twice the band's spread (G275): a draw the telegraph determines, never an input the
    /// player holds.</summary>
    public int FastAfter(in WindUpString fast, ulong draw)
    {
        // The fast draw only lengthens the window. With 40 after-ticks at 20 percent the spread is
        // 8, so the result runs 40 to 56, which is the range LatestAfter tops.
        var spread = Spread(fast.AfterTicks);
        return fast.AfterTicks + (int)CounterRng.Below(draw, (uint)(2 * spread + 1));
    }

    /// <summary>A fast-window string's LONGEST length: the top of its drawn range (G275,
    /// G279).</summary>
    public int LatestAfter(in WindUpString fast) => fast.AfterTicks + 2 * Spread(fast.AfterTicks);

    /// <summary>The string in a role, if this windup names one.</summary>
    public WindUpString? StringOf(int role)
    {
        for (var i = 0; i < Strings.Count; i++)
            if (Strings[i].Role == role) return Strings[i];
        return null;
    }

    /// <summary>
    /// Integer division truncates, so short bases get little or no spread. At 20 percent, 4 ticks
    /// gives 0.
    /// </summary>
    private int Spread(int ticks) => ticks * JitterPercent / 100;

    /// <summary>Canonical field order (the simulation hash, docs §24.4).</summary>
    public void WriteCanonical(SimWriter w)
    {
        // The order and count of these writes feed the simulation hash. Strings go out in list
        // order, so reordering them changes the hash.
        w.WriteInt32(JitterPercent);
        w.WriteInt32(Strings.Count);
        for (var i = 0; i < Strings.Count; i++)
        {
            var s = Strings[i];
            w.WriteInt32(s.Role);
            w.WriteInt32(s.Then);
            w.WriteInt32(s.SlowTicks);
            w.WriteInt32(s.AfterTicks);
            w.WriteInt32(s.ChancePercent);
        }
    }

    /// <summary>A monster's rhythm against its rank (G275): commons keep one fixed rhythm and
    /// never carry one; a named one jitters inside the band and splits its strings across
    /// roles. An authoring fault fails loudly (G063).</summary>
    public static void Check(string where, MonsterRank rank, WindUpRhythm? rhythm)
    {
        // A missing rhythm passes for every rank; only a present one is held to the rules.
        if (rhythm is null) return;
        if (rank == MonsterRank.Common)
            throw new System.FormatException(where + ": commons keep one fixed rhythm (G275): no wind_up");
        if (rhythm.JitterPercent is < MinJitterPercent or > MaxJitterPercent)
            throw new System.FormatException($"{where}: wind_up jitter_percent must be {MinJitterPercent} to {MaxJitterPercent}");
        for (var i = 0; i < rhythm.Strings.Count; i++)
        {
            rhythm.Strings[i].Validate(where);
            // Each string is validated before its role is compared with the earlier ones, so a bad
            // field is reported ahead of a duplicate role. One string per role lets StringOf
            // return the first match.
            for (var j = 0; j < i; j++)
                if (rhythm.Strings[j].Role == rhythm.Strings[i].Role)
                    throw new System.FormatException(where + ": wind_up strings: one per role");
        }
    }

    /// <summary>The archetype's reading (G275): a band and its strings, the roles named.</summary>
    public static WindUpRhythm Parse(string where, IReadOnlyList<string> roles, System.Text.Json.JsonElement e)
    {
        DefJson.Only(e, "jitter_percent", "strings");
        // A missing, non-array or empty strings list all fail the same way.
        if (!e.TryGetProperty("strings", out var strings) || strings.ValueKind != System.Text.Json.JsonValueKind.Array
            || strings.GetArrayLength() == 0)
            throw new System.FormatException(where + ": wind_up needs its strings (G275)");

        var parsed = new List<WindUpString>();
        foreach (var s in strings.EnumerateArray())
        {
            DefJson.Only(s, "role", "then", "slow_ticks", "after_ticks", "chance_percent");
            var role = RoleOf(where, roles, DefJson.Str(s, "role"));
            // Without "then", the slow read stays in its own role.
            var then = DefJson.OptStr(s, "then") is { } t ? RoleOf(where, roles, t) : role;
            parsed.Add(new WindUpString(role, then, DefJson.Int(s, "slow_ticks"), DefJson.Int(s, "after_ticks"),
                                        DefJson.Int(s, "chance_percent")));
        }
        // Ranges are not checked here; Check does that against the monster's rank.
        return new WindUpRhythm(DefJson.Int(e, "jitter_percent"), parsed);
    }

    /// <summary>
    /// The role is its index in the roles list, matched exactly and case-sensitively.
    /// </summary>
    private static int RoleOf(string where, IReadOnlyList<string> roles, string role)
    {
        for (var i = 0; i < roles.Count; i++)
            if (roles[i] == role) return i;
        throw new System.FormatException($"{where}: wind_up string role '{role}' names no attack role ({string.Join(", ", roles)})");
    }
}

/// <summary>
/// One string on a named monster's windup (G275): the role it announces, the role its slow
/// read becomes, how long the slow read takes, how long the fast read takes, and how often
/// this moment arrives fast. The slow length is a *maximum*, never a floor.
/// </summary>
public readonly record struct WindUpString(int Role, int Then, int SlowTicks, int AfterTicks, int ChancePercent)
{
    /// <summary>The shortest fast window authored anywhere (G275).</summary>
    public const int MinAfterTicks = 40;
    /// <summary>The longest fast window authored anywhere (G275).</summary>
    public const int MaxAfterTicks = 60;
    /// <summary>The longest slow window authored anywhere (G273).</summary>
    public const int MaxSlowTicks = 50;

    internal void Validate(string where)
    {
        // Every bound is inclusive, and a chance of 0 is refused.
        if (SlowTicks is < 1 or > MaxSlowTicks || AfterTicks is < MinAfterTicks or > MaxAfterTicks || ChancePercent is < 1 or > 100)
            throw new System.FormatException($"{where}: wind_up string slow_ticks 1 to {MaxSlowTicks}, after_ticks {MinAfterTicks} to {MaxAfterTicks}, chance_percent 1 to 100");
    }
}
