/*
 * Turns a species' boss script from JSON into a BossScript, and throws a FormatException naming
 * the species, and for a move its role, when the shape is wrong. Parse checks the top-level keys
 * with DefJson.Only, hands each entry of the moves array to Move, and reads an optional fire
 * object through Fire. Move builds a move from its own keys, layers an optional when object on top
 * through ParseWhen, and only then validates the result. Flag reads the strict true/false keys for
 * moves and their conditions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

internal static class BossScriptJson
{
    public static BossScript Parse(string id, JsonElement e)
    {
        // A non-object script fails here, before DefJson.Only or any property read sees it.
        if (e.ValueKind != JsonValueKind.Object) throw new FormatException($"species {id}: script must be an object");
        DefJson.Only(e, "rooted", "moves", "room", "phase_move", "fire", "steering");
        // rooted counts only a JSON true; false, absence or any other kind reads as not rooted
        // without an error, unlike the keys read through Flag.
        var rooted = e.TryGetProperty("rooted", out var r) && r.ValueKind == JsonValueKind.True;
        // A missing moves key and a moves value that is not an array throw the same error; an
        // empty array passes this check and yields no moves.
        if (!e.TryGetProperty("moves", out var moves) || moves.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException($"species {id}: script needs a moves list");
        }
        var parsed = new List<BossScriptMove>();
        // Moves keep their file order, and the first bad move throws and stops the whole parse.
        foreach (var m in moves.EnumerateArray()) parsed.Add(Move(id, m));
        // room, like rooted, takes only true as true; phase_move, fire and steering stay null when
        // their keys are absent.
        return new BossScript(rooted, parsed.ToArray())
        {
            Room = e.TryGetProperty("room", out var rm) && rm.ValueKind == JsonValueKind.True,
            PhaseMove = e.TryGetProperty("phase_move", out var p) ? DefJson.Str(e, "phase_move") : null,
            Fire = e.TryGetProperty("fire", out var f) ? Fire(id, f) : null,
            Steering = e.TryGetProperty("steering", out var s) ? Steering.Check(id, DefJson.Str(e, "steering")) : null,
        };
    }

    static BossFire Fire(string id, JsonElement e)
    {
        DefJson.Only(e, "role", "near_mm", "taken_percent", "taken_max", "break_percent");
        var f = new BossFire(
            DefJson.Str(e, "role"),
            DefJson.Int(e, "near_mm"),
            DefJson.Int(e, "taken_percent"),
            DefJson.Int(e, "taken_max"),
            DefJson.Int(e, "break_percent"));
        // Validate gets the species prefix so that its own errors name where they came from.
        f.Validate($"species {id}: script");
        return f;
    }

    public static BossScriptMove Move(string id, JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) throw new FormatException($"species {id}: each script move must be an object");
        DefJson.Only(e, "role", "phase", "every_ticks", "cooldown_ticks", "first_after_ticks", "block", "heal_percent",
            "when", "until_phase", "skip_every", "reserve", "mark", "hold", "guard_opens", "then", "weight");
        var role = DefJson.Str(e, "role");
        var where = $"species {id}: script move '{role}'";
        // every_ticks and cooldown_ticks fill the same constructor argument, so a move may give
        // only one; with neither, the value is whatever DefJson.Int gives for the missing
        // cooldown_ticks.
        if (e.TryGetProperty("every_ticks", out _) && e.TryGetProperty("cooldown_ticks", out _)) throw new FormatException($"{where}: every_ticks or cooldown_ticks, not both");
        var block = e.TryGetProperty("block", out var bk) ? DefJson.Str(e, "block") : null;
        // A block must be one of BossScript.Blocks; an unknown name fails with the whole allowed
        // list in the message.
        if (block is not null && Array.IndexOf(BossScript.Blocks, block) < 0) throw new FormatException($"{where}: unknown block '{block}' ({string.Join(", ", BossScript.Blocks)})");
        var move = new BossScriptMove(
            role,
            DefJson.Int(e, "phase"),
            e.TryGetProperty("every_ticks", out _) ? DefJson.Int(e, "every_ticks") : DefJson.Int(e, "cooldown_ticks"),
            DefJson.Int(e, "first_after_ticks"),
            block,
            DefJson.Int(e, "heal_percent"))
        {
            UntilPhase = DefJson.Int(e, "until_phase"),
            SkipEvery = DefJson.Int(e, "skip_every"),
            Weight = DefJson.Int(e, "weight"),
            Reserve = e.TryGetProperty("reserve", out var rs) ? DefJson.Str(e, "reserve") : null,
            Mark = e.TryGetProperty("mark", out var mk) ? DefJson.Str(e, "mark") : null,
            Hold = Flag(where, e, "hold"),
            GuardOpens = Flag(where, e, "guard_opens"),
            Then = e.TryGetProperty("then", out var th) ? DefJson.Str(e, "then") : null,
        };
        // The conditions are copied onto the already built move, so the Validate call below checks
        // the move with them in place.
        if (e.TryGetProperty("when", out var w)) move = ParseWhen(where, move, w);
        move.Validate(where);
        return move;
    }

    static BossScriptMove ParseWhen(string where, BossScriptMove m, JsonElement w)
    {
        if (w.ValueKind != JsonValueKind.Object) throw new FormatException(where + ": when must be an object");
        DefJson.Only(w, "target_within_mm", "target_beyond_mm", "players_within_mm", "at_least", "health_below_percent",
            "meter_broken", "arena_role", "lit_at_least", "enraged", "extra_pattern");
        // Comparing the two presence tests requires both keys or neither: players_within_mm alone
        // throws, and so does at_least alone.
        if (w.TryGetProperty("players_within_mm", out _) != w.TryGetProperty("at_least", out _))
        {
            throw new FormatException(where + ": players_within_mm and at_least come together");
        }
        if (w.TryGetProperty("arena_role", out _) != w.TryGetProperty("lit_at_least", out _))
        {
            throw new FormatException(where + ": arena_role and lit_at_least come together");
        }
        // Only target_within_mm stays null when absent; lit_at_least reads 0 when absent, as it must
        // without an arena_role, and the other numbers go through DefJson.Int.
        // The file key meter_broken sets MeterOpen.
        return m with
        {
            TargetWithinMm = w.TryGetProperty("target_within_mm", out var tw) ? DefJson.Int(w, "target_within_mm") : null,
            TargetBeyondMm = DefJson.Int(w, "target_beyond_mm"),
            PlayersWithinMm = DefJson.Int(w, "players_within_mm"),
            AtLeast = DefJson.Int(w, "at_least"),
            HealthBelowPercent = DefJson.Int(w, "health_below_percent"),
            MeterOpen = Flag(where, w, "meter_broken"),
            ArenaRole = w.TryGetProperty("arena_role", out var ar) ? DefJson.Str(w, "arena_role") : null,
            LitAtLeast = DefJson.Int(w, "lit_at_least", 0),
            Enraged = Flag(where, w, "enraged"),
            ExtraPattern = Flag(where, w, "extra_pattern"),
        };
    }

    /// <summary>
    /// Absent means false; a present value must be a JSON true or false, so a string "true" or a
    /// number 1 throws with the key's name.
    /// </summary>
    static bool Flag(string where, JsonElement e, string key) => e.TryGetProperty(key, out var v)
        ? v.ValueKind == JsonValueKind.True ? true
            : v.ValueKind == JsonValueKind.False ? false
            : throw new FormatException($"{where}: {key} must be true or false")
        : false;
}
