/*
 * Turns a species' boss JSON block into a BossBlocks object, checks its limits and writes its
 * canonical bytes. Parse reads each key into arrays and optional objects, builds the instance, and
 * then calls Validate, which checks phases, reserves, waves and summons first, then
 * ValidateTransition and ValidateArena. The role lookups (ArenaRole, Mark, Reserve, Summon) each
 * return the first entry whose role matches, and validation uses them to find repeated roles.
 * WriteCanonical writes every field in a fixed order and ends with WriteArenaCanonical and the
 * transition ticks, so reordering any write changes the bytes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A boss's play blocks, inside its species: the reserves, the phases and
/// waves, the summoned adds, the break meter, the arena, the enrage and the
/// marks. A species without them is not a boss.
/// </summary>
public sealed class BossBlocks
{
    /// <summary>
    /// The boss's positional devices, by role, inside its arena.
    /// </summary>
    public BossArena[] Arena { get; }
    /// <summary>The boss's enrage: from a phase, every so many ticks, optionally breaking an arena role.</summary>
    public BossEnrage Enrage { get; }
    /// <summary>
    /// The players the boss picks out, by role: the one it is fighting or
    /// the rest.
    /// </summary>
    public BossMark[] Marks { get; }

    /// <summary>
    /// Scans Arena in order and returns the first entry with this role, or null when none matches,
    /// even though the return type is not nullable; the enrage check in ValidateArena relies on
    /// that null.
    /// </summary>
    public BossArena ArenaRole(string role)
    {
        foreach (var a in Arena) if (a.Role == role) return a;
        return null!;
    }

    /// <summary>
    /// Same first-match scan as ArenaRole, over Marks; it returns null when no mark has the role.
    /// </summary>
    public BossMark Mark(string role)
    {
        foreach (var m in Marks) if (m.Role == role) return m;
        return null!;
    }

    /// <summary>The positional half of the canonical bytes.</summary>
    void WriteArenaCanonical(SimWriter w)
    {
        // Each list is written as its count followed by its entries, and an enum is written as a
        // single byte.
        w.WriteInt32(Arena.Length);
        foreach (var a in Arena)
        {
            w.WriteString(a.Role);
            w.WriteByte((byte)a.Kind);
        }
        // A presence flag comes before the enrage fields. After validation a non-null Breaks
        // always names a non-empty arena role, so the empty string written here for a null Breaks
        // cannot be mistaken for a real role.
        w.WriteBool(Enrage is not null);
        if (Enrage is not null)
        {
            w.WriteInt32(Enrage.Phase);
            w.WriteInt32(Enrage.EveryTicks);
            w.WriteString(Enrage.Breaks ?? "");
        }
        w.WriteInt32(Marks.Length);
        foreach (var m in Marks)
        {
            w.WriteString(m.Role);
            w.WriteByte((byte)m.Pick);
            w.WriteInt32(m.Count);
            w.WriteBool(m.Follow);
        }
    }

    /// <summary>
    /// Accepts only the kind "lantern", so every arena entry becomes a DungeonPointKind.Lantern
    /// device. The role is read only after the kind check passes.
    /// </summary>
    static BossArena ParseArena(string id, JsonElement o)
    {
        DefJson.Only(o, "role", "kind");
        string kind = DefJson.Str(o, "kind");
        if (kind != "lantern")
            throw new FormatException(
                $"species {id}: boss.arena: kind '{kind}' is not an arena kind (lantern)");
        return new BossArena(DefJson.Str(o, "role"), DungeonPointKind.Lantern);
    }

    /// <summary>
    /// The range checks for phase and every_ticks happen later in ValidateArena. Breaks stays null
    /// when the key is absent.
    /// </summary>
    static BossEnrage ParseEnrage(JsonElement o)
    {
        DefJson.Only(o, "phase", "every_ticks", "breaks");
        return new BossEnrage(
            DefJson.Int(o, "phase"),
            DefJson.Int(o, "every_ticks"),
            o.TryGetProperty("breaks", out var b) ? DefJson.Str(o, "breaks") : null);
    }

    /// <summary>
    /// Reads one mark. For example, {"role":"chosen","pick":"target"} gives Pick Target, Count 1
    /// and Follow false.
    /// </summary>
    static BossMark ParseMark(string id, JsonElement o)
    {
        DefJson.Only(o, "role", "pick", "count", "follow");
        BossMarkPick pick = DefJson.Str(o, "pick") switch
        {
            PickTarget => BossMarkPick.Target,
            PickOthers => BossMarkPick.Others,
            _ => throw new FormatException(
                $"species {id}: boss.marks: pick must be {PickTarget} or {PickOthers}"),
        };
        bool follow = false;
        if (o.TryGetProperty("follow", out var f))
        {
            // The value kind is checked first, so a string or a number for follow gives a
            // FormatException that names the species, rather than the exception GetBoolean throws
            // on a non-boolean value.
            if (f.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new FormatException($"species {id}: boss.marks: follow is true or false");
            follow = f.GetBoolean();
        }
        // A missing count defaults to 1, which is also the only count a target mark may have.
        return new BossMark(
            DefJson.Str(o, "role"),
            pick,
            o.TryGetProperty("count", out _) ? DefJson.Int(o, "count") : 1,
            follow);
    }

    /// <summary>The positional limits, after <see cref="Validate"/>'s scalar
    /// ones. Each role is named once.</summary>
    void ValidateArena(string where)
    {
        // The arena cap is MaxArenaObjects, 8 roles.
        if (Arena.Length > MaxArenaObjects)
            throw new FormatException($"{where}.arena: at most {MaxArenaObjects} roles");
        for (int i = 0; i < Arena.Length; i++)
        {
            Role(where, Arena[i].Role);
            // ArenaRole returns the first entry with this role, so a later entry that repeats the
            // role gets back a different, earlier entry and is rejected.
            if (ArenaRole(Arena[i].Role) != Arena[i])
                throw new FormatException($"{where}.arena: role '{Arena[i].Role}' twice");
        }
        var e = Enrage;
        if (e is not null)
        {
            // With Phases [75, 50], LastPhase is 3, so the enrage phase may be 1, 2 or 3.
            if (e.Phase < 1 || e.Phase > LastPhase)
                throw new FormatException($"{where}.enrage: phase must be 1 to {LastPhase}");
            if (e.EveryTicks < 1 || e.EveryTicks > MaxTicks)
                throw new FormatException(
                    $"{where}.enrage: every_ticks must be 1 to {MaxTicks}");
            // Breaks must name a role that is present in Arena.
            if (e.Breaks is not null && ArenaRole(e.Breaks) is null)
                throw new FormatException($"{where}.enrage: no arena role '{e.Breaks}'");
        }
        if (Marks.Length > MaxMarks)
            throw new FormatException($"{where}.marks: at most {MaxMarks}");
        for (int i = 0; i < Marks.Length; i++)
        {
            var m = Marks[i];
            Role(where, m.Role);
            if (Mark(m.Role) != m)
                throw new FormatException($"{where}.marks: role '{m.Role}' twice");
            // Count is bounded by MaxMarks (4), the same cap as the number of marks.
            if (m.Count < 1 || m.Count > MaxMarks)
                throw new FormatException($"{where}.marks: count must be 1 to {MaxMarks}");
            // A target mark picks out exactly one player, so its count must be 1; an others mark
            // may have a count from 1 to 4.
            if (m.Pick == BossMarkPick.Target && m.Count != 1)
                throw new FormatException($"{where}.marks: a target mark marks one player");
        }
    }

    /// <summary>The words a mark's pick is written with.</summary>
    public const string PickTarget = "target";
    public const string PickOthers = "others";

    /// <summary>
    /// The ticks a phase change's transition runs, when the boss names none.
    /// </summary>
    public const int DefaultTransitionTicks = 75;

    /// <summary>The most ticks a phase change's transition may run.</summary>
    public const int MaxTransitionTicks = 250;

    /// <summary>
    /// The ticks a phase change's transition runs.
    /// </summary>
    public int TransitionTicks { get; init; } = DefaultTransitionTicks;

    /// <summary>
    /// Does no checking; Parse calls Validate afterwards. A null arena or marks becomes an empty
    /// array, so the loops and writers need no null checks there. Enrage and meter may stay null.
    /// </summary>
    public BossBlocks(int[] phases, BossReserve[] reserves, BossWave[] waves,
        BossSummon[] summons, BossMeter meter, BossArena[]? arena = null,
        BossEnrage? enrage = null, BossMark[]? marks = null)
    {
        Arena = arena ?? [];
        Enrage = enrage;
        Marks = marks ?? [];
        Phases = phases;
        Reserves = reserves;
        Waves = waves;
        Summons = summons;
        Meter = meter;
    }

    /// <summary>The break levels, each a percent, falling.</summary>
    public int[] Phases { get; }
    public BossReserve[] Reserves { get; }
    public BossWave[] Waves { get; }
    public BossSummon[] Summons { get; }
    /// <summary>
    /// The meter is null when break_meter is absent, and WriteCanonical writes a flag for whether
    /// it is present.
    /// </summary>
    public BossMeter Meter { get; }

    /// <summary>The reserve of a role, else -1.</summary>
    public int Reserve(string role)
    {
        // Returns the index of the first reserve with the role. Validate compares that index with
        // the entry's own index to find repeats, and waves use a result of -1 to detect an unknown
        // reserve.
        for (int i = 0; i < Reserves.Length; i++) if (Reserves[i].Role == role) return i;
        return -1;
    }

    /// <summary>
    /// Returns the first summon with the role, or null when none matches.
    /// </summary>
    public BossSummon Summon(string role)
    {
        foreach (var s in Summons) if (s.Role == role) return s;
        return null!;
    }

    /// <summary>The last phase a wave or enrage can name: one past each break line.</summary>
    public int LastPhase => Phases.Length + 1;

    /// <summary>Every pack reference, to load-check once the catalog stands.</summary>
    public IEnumerable<string> SpeciesIds()
    {
        // Yields the reserve species first and then the summon species. Repeats are not removed.
        foreach (var r in Reserves) yield return r.Species;
        foreach (var s in Summons) yield return s.Species;
    }

    /// <summary>
    /// The field order here is fixed: phases, reserves, waves, summons, meter, the arena part, then
    /// the transition ticks.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteInt32(Phases.Length);
        foreach (var p in Phases) w.WriteInt32(p);
        w.WriteInt32(Reserves.Length);
        foreach (var r in Reserves)
        {
            w.WriteString(r.Role);
            w.WriteString(r.Species);
            w.WriteInt32(r.Count);
        }
        w.WriteInt32(Waves.Length);
        foreach (var wv in Waves)
        {
            w.WriteString(wv.Reserve);
            w.WriteInt32(wv.Count);
            w.WriteInt32(wv.Phase);
            w.WriteInt32(wv.FirstAfterTicks);
            w.WriteInt32(wv.EveryTicks);
            // The offsets are stored flat, so the count is twice the number of pairs; for example,
            // [[1,2],[3,4]] writes 4 and then 1, 2, 3, 4.
            w.WriteInt32(wv.OffsetsMm.Length);
            foreach (var o in wv.OffsetsMm) w.WriteInt32(o);
        }
        w.WriteInt32(Summons.Length);
        foreach (var s in Summons)
        {
            w.WriteString(s.Role);
            w.WriteString(s.Species);
            w.WriteInt32(s.Min);
            w.WriteInt32(s.Max);
        }
        w.WriteBool(Meter is not null);
        if (Meter is not null)
        {
            // Hits is true for "hits" and false for "damage_percent".
            w.WriteBool(Meter.Hits);
            w.WriteInt32(Meter.PerPlayer);
        }
        WriteArenaCanonical(w);
        w.WriteInt32(TransitionTicks);
    }

    /// <summary>
    /// Builds the object from the JSON and then runs Validate on it, so the result it returns has
    /// already passed every limit check.
    /// </summary>
    public static BossBlocks? Parse(string id, JsonElement e)
    {
        DefJson.Only(e, "phases", "reserves", "waves", "summons", "break_meter",
            "arena", "enrage", "marks", "transition_ticks");
        // When phases is missing, the array is empty and LastPhase is 1, so every wave and the
        // enrage must name phase 1.
        int[] phases = e.TryGetProperty("phases", out var ph) ? Ints(id, ph, "phases") : [];
        var reserves = Objects(id, e, "reserves", o =>
        {
            DefJson.Only(o, "role", "species", "count");
            return new BossReserve(DefJson.Str(o, "role"), DefJson.Str(o, "species"),
                DefJson.Int(o, "count"));
        });
        var waves = Objects(id, e, "waves", o =>
        {
            DefJson.Only(o, "reserve", "count", "phase", "first_after_ticks",
                "every_ticks", "offsets_mm");
            var offs = new List<int>();
            // offsets_mm is optional while parsing, but Validate rejects a wave with no offsets,
            // so leaving it out fails later.
            if (o.TryGetProperty("offsets_mm", out var of))
            {
                if (of.ValueKind != JsonValueKind.Array)
                    throw new FormatException(
                        $"species {id}: boss.waves[].offsets_mm must be a list of [dx, dy]");
                foreach (var pair in of.EnumerateArray())
                {
                    var p = Ints(id, pair, "offsets_mm[]");
                    if (p.Length != 2)
                        throw new FormatException(
                            $"species {id}: boss.waves[].offsets_mm entries are [dx, dy]");
                    // Each [dx, dy] pair is appended as two ints, so the list always has an even
                    // length.
                    offs.AddRange(p);
                }
            }
            // first_after_ticks and every_ticks default to 0 when they are absent.
            return new BossWave(DefJson.Str(o, "reserve"), DefJson.Int(o, "count"),
                DefJson.Int(o, "phase"),
                o.TryGetProperty("first_after_ticks", out _) ? DefJson.Int(o, "first_after_ticks") : 0,
                o.TryGetProperty("every_ticks", out _) ? DefJson.Int(o, "every_ticks") : 0,
                offs.ToArray());
        });
        var summons = Objects(id, e, "summons", o =>
        {
            DefJson.Only(o, "role", "species", "min", "max");
            return new BossSummon(DefJson.Str(o, "role"), DefJson.Str(o, "species"),
                DefJson.Int(o, "min"), DefJson.Int(o, "max"));
        });
        BossMeter? meter = null;
        if (e.TryGetProperty("break_meter", out var m))
        {
            DefJson.Only(m, "by", "per_player");
            string by = DefJson.Str(m, "by");
            // Only a boolean is kept, so any other string for by is rejected here.
            if (by is not ("hits" or "damage_percent"))
                throw new FormatException(
                    $"species {id}: boss.break_meter.by must be {"hits"} or {"damage_percent"}");
            meter = new BossMeter(by == "hits", DefJson.Int(m, "per_player"));
        }
        var arena = Objects(id, e, "arena",
            o => ParseArena(id, o));
        var enrage = e.TryGetProperty("enrage", out var en) ? ParseEnrage(en) : null;
        var marks = Objects(id, e, "marks", o => ParseMark(id, o));
        // transition_ticks is read with DefaultTransitionTicks (75) passed as the default, and
        // ValidateTransition bounds it to 1 to 250.
        var blocks = new BossBlocks(phases, reserves, waves, summons, meter,
            arena, enrage, marks)
        {
            TransitionTicks = DefJson.Int(e, "transition_ticks", DefaultTransitionTicks),
        };
        blocks.Validate(id);
        return blocks;
    }

    /// <summary>
    /// Checks run in this order: phases, the entry caps, reserves, waves, summons, transition,
    /// meter, then the arena part. Waves are checked after reserves so that each wave can resolve
    /// its reserve name. The first broken rule throws.
    /// </summary>
    public void Validate(string id)
    {
        string where = $"species {id}: boss";
        if (Phases.Length > MaxPhases)
            throw new FormatException($"{where}.phases: at most {MaxPhases} lines");
        for (int i = 0; i < Phases.Length; i++)
        {
            // Each line is 1 to 99 and must fall strictly, so [75, 50, 25] passes while [50, 50]
            // and [25, 50] are rejected.
            if (Phases[i] < 1 || Phases[i] > 99)
                throw new FormatException($"{where}.phases: each line is 1 to 99 percent");
            if (i > 0 && Phases[i] >= Phases[i - 1])
                throw new FormatException($"{where}.phases: lines must fall");
        }
        if (Reserves.Length > MaxEntries || Waves.Length > MaxEntries || Summons.Length > MaxEntries)
            throw new FormatException($"{where}: at most {MaxEntries} reserves, waves and summons each");
        for (int i = 0; i < Reserves.Length; i++)
        {
            var r = Reserves[i];
            Role(where, r.Role);
            if (!ContentId.IsValid(r.Species))
                throw new FormatException($"{where}.reserves: species '{r.Species}' is not <pack>:<name>");
            if (r.Count < 1 || r.Count > MaxCount)
                throw new FormatException($"{where}.reserves: count must be 1 to {MaxCount}");
            // A repeated role makes Reserve return the earlier index, which does not match i.
            if (Reserve(r.Role) != i)
                throw new FormatException($"{where}.reserves: role '{r.Role}' twice");
        }
        foreach (var w in Waves)
        {
            // A wave's reserve name is not checked as a role itself; it must match the role of an
            // existing reserve.
            if (Reserve(w.Reserve) < 0)
                throw new FormatException($"{where}.waves: no reserve '{w.Reserve}'");
            if (w.Count < 1 || w.Count > MaxCount)
                throw new FormatException($"{where}.waves: count must be 1 to {MaxCount}");
            if (w.Phase < 1 || w.Phase > LastPhase)
                throw new FormatException($"{where}.waves: phase must be 1 to {LastPhase}");
            if (w.FirstAfterTicks < 0 || w.FirstAfterTicks > MaxTicks || w.EveryTicks < 0 || w.EveryTicks > MaxTicks)
                throw new FormatException($"{where}.waves: first_after_ticks and every_ticks must be 0 to {MaxTicks}");
            // The length counts ints, so the cap of MaxOffsets * 2 is 32 ints, which is 16 pairs;
            // an empty list is rejected.
            if (w.OffsetsMm.Length is 0 || w.OffsetsMm.Length > MaxOffsets * 2)
                throw new FormatException($"{where}.waves: 1 to {MaxOffsets} offsets_mm");
            // Each dx and dy must lie within plus or minus 64,000 mm.
            foreach (int o in w.OffsetsMm)
                if (o < -MaxOffsetMm || o > MaxOffsetMm)
                    throw new FormatException($"{where}.waves: offsets within {MaxOffsetMm} mm");
        }
        for (int i = 0; i < Summons.Length; i++)
        {
            var s = Summons[i];
            Role(where, s.Role);
            if (!ContentId.IsValid(s.Species))
                throw new FormatException($"{where}.summons: species '{s.Species}' is not <pack>:<name>");
            // Requires 1 <= min <= max <= 8; for example, min 2 with max 1 fails.
            if (s.Min < 1 || s.Max < s.Min || s.Max > MaxEntries)
                throw new FormatException($"{where}.summons: 1 <= min <= max <= {MaxEntries}");
            if (Summon(s.Role) != s)
                throw new FormatException($"{where}.summons: role '{s.Role}' twice");
        }
        ValidateTransition(where);
        // per_player must be 1 to 100.
        if (Meter is not null && (Meter.PerPlayer < 1 || Meter.PerPlayer > 100))
            throw new FormatException($"{where}.break_meter: per_player must be 1 to 100");
        ValidateArena(where);
    }

    /// <summary>The transition's bounds.</summary>
    void ValidateTransition(string where)
    {
        if (TransitionTicks < 1 || TransitionTicks > MaxTransitionTicks)
            throw new FormatException(
                $"{where}.transition_ticks: 1 to {MaxTransitionTicks}");
    }

    /// <summary>
    /// MaxEntries caps the number of reserves, waves and summons, and also a summon's max.
    /// </summary>
    public const int MaxPhases = 4;
    public const int MaxEntries = 8;
    public const int MaxCount = 64;
    public const int MaxOffsets = 16;
    public const int MaxOffsetMm = 64_000;
    public const int MaxTicks = 1_000_000;

    /// <summary>The positional caps: arena roles and marks.</summary>
    public const int MaxArenaObjects = 8;
    public const int MaxMarks = 4;

    static void Role(string where, string role)
    {
        // A role is 1 to 32 characters, using only a to z and the underscore; digits and capital
        // letters are rejected.
        if (role.Length is 0 or > 32)
            throw new FormatException($"{where}: a role name is 1 to 32 characters");
        foreach (char c in role)
            if (c != '_' && c is not (>= 'a' and <= 'z'))
                throw new FormatException($"{where}: role '{role}' is lowercase letters and underscores");
    }

    /// <summary>
    /// TryGetInt32 fails for fractions and for values outside the int range, so 1.5 and 3000000000
    /// are both rejected.
    /// </summary>
    static int[] Ints(string id, JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Array)
            throw new FormatException($"species {id}: boss.{name} must be a list of integers");
        var nums = new List<int>();
        foreach (var n in e.EnumerateArray())
        {
            if (n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out int v))
                throw new FormatException($"species {id}: boss.{name} must be a list of integers");
            nums.Add(v);
        }
        return nums.ToArray();
    }

    /// <summary>
    /// A missing key gives an empty array. A present key must hold a list of objects, and each
    /// object goes to the given parse function in order.
    /// </summary>
    static T[] Objects<T>(string id, JsonElement e, string name, Func<JsonElement, T> parse)
    {
        if (!e.TryGetProperty(name, out var arr)) return [];
        if (arr.ValueKind != JsonValueKind.Array)
            throw new FormatException($"species {id}: boss.{name} must be a list");
        var list = new List<T>();
        foreach (var x in arr.EnumerateArray())
        {
            if (x.ValueKind != JsonValueKind.Object)
                throw new FormatException($"species {id}: boss.{name} entries are objects");
            list.Add(parse(x));
        }
        return list.ToArray();
    }
}

/// <summary>A reserve: its role, the species it holds, how many, and the species' hash.</summary>
public sealed record BossReserve(string Role, string Species, int Count)
{
    /// <summary>
    /// The hash is computed from Species when the record is constructed.
    /// </summary>
    public uint SpeciesHash { get; } = ContentId.Hash(Species);
}

/// <summary>A wave: one reserve, the phase that starts it, when and where
/// it comes (offsets about the boss, as [dx, dy] pairs).</summary>
public sealed record BossWave(string Reserve, int Count, int Phase,
    int FirstAfterTicks, int EveryTicks, int[] OffsetsMm);
