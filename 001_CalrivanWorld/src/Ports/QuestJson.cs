/*
 * Turns quest definitions from JSON into QuestDef records and checks their limits before they are
 * used. Parse works from the top of the object down: each step goes through ParseStep, each
 * objective in a way goes through ParseObjective, and then rewards and version migrations are
 * read. It builds the QuestDef and calls its Validate before returning it. Validate checks the
 * whole definition and uses ValidateStep for each step. HoldSites collects the hold objectives
 * from parsed definitions into one sorted table with one entry per site.
 */
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public static class QuestJson
{
    public static QuestDef Parse(JsonElement e)
    {
        // Each object level is passed to DefJson.Only with the keys it accepts. "steps" is read
        // with GetProperty, so a definition without it throws KeyNotFoundException, not
        // FormatException.
        DefJson.Only(e, "id", "version", "giver", "turn_in", "requires", "excludes", "title", "steps", "rewards", "migrate");
        var id = DefJson.Str(e, "id");

        var steps = new List<QuestStep>();
        // Steps are parsed first. The quest id is passed down so an unknown objective kind can
        // name its quest.
        foreach (var s in e.GetProperty("steps").EnumerateArray()) steps.Add(ParseStep(id, s));

        var items = new List<QuestItemReward>();
        // When "rewards" is absent, these stay as no items, zero coins, zero xp and an empty flag
        // mask.
        int coins = 0, xp = 0;
        ulong flags = 0;
        if (e.TryGetProperty("rewards", out var r))
        {
            DefJson.Only(r, "items", "coins", "xp", "flags");
            if (r.TryGetProperty("items", out var its))
            {
                foreach (var it in its.EnumerateArray())
                {
                    DefJson.Only(it, "item", "count");
                    // 1 is passed as the default, so an entry with only "item" gives one of that
                    // item.
                    items.Add(new QuestItemReward(DefJson.Str(it, "item"), DefJson.Int(it, "count", 1)));
                }
            }
            coins = DefJson.Int(r, "coins");
            xp = DefJson.Int(r, "xp");
            // Each flag name becomes a bit position through QuestFlags.BitOf and is ORed into the
            // mask. For example, flags at bits 0 and 3 give 0x9.
            if (r.TryGetProperty("flags", out _))
                foreach (var f in DefJson.Strs(r, "flags")) flags |= 1UL << QuestFlags.BitOf(f);
        }

        var migrations = new List<QuestMigration>();
        if (e.TryGetProperty("migrate", out var ms))
            foreach (var m in ms.EnumerateArray())
            {
                DefJson.Only(m, "from", "steps");
                var map = new List<int>();
                // The checked cast makes a step index outside the int range throw
                // OverflowException instead of wrapping.
                foreach (var st in DefJson.Longs(m, "steps")) map.Add(checked((int)st));
                migrations.Add(new QuestMigration(
                    DefJson.Int(m, "from"), map));
            }

        // Excludes is not a constructor parameter, so it is set in the initializer. It becomes
        // empty when the key is absent, the same as requires.
        var d = new QuestDef(
            id,
            DefJson.Int(e, "version", 1),
            OptStr(e, "giver"),
            OptStr(e, "turn_in"),
            e.TryGetProperty("requires", out _) ? DefJson.Strs(e, "requires") : [],
            DefJson.Str(e, "title"),
            steps,
            items,
            coins,
            xp,
            flags,
            migrations)
        {
            Excludes = e.TryGetProperty("excludes", out _) ? DefJson.Strs(e, "excludes") : [],
        };
        // Parse never returns a definition whose Validate has thrown.
        d.Validate();
        return d;
    }

    /// <summary>
    /// A null result means the key was absent, so a missing giver or turn_in NPC is null rather
    /// than an empty string.
    /// </summary>
    static string? OptStr(JsonElement e, string name)
        => e.TryGetProperty(name, out _) ? DefJson.Str(e, name) : null;

    /// <summary>
    /// Accepts only a JSON array of exactly two elements. GetInt32 throws if either element is not
    /// a number that fits in an int.
    /// </summary>
    internal static (int x, int y) Point(JsonElement p)
    {
        if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() != 2)
            throw new FormatException("a point is [x_mm, y_mm]");
        return (p[0].GetInt32(), p[1].GetInt32());
    }

    static QuestStep ParseStep(string quest, JsonElement s)
    {
        // "ways" is required, but it may be an empty array. Validate allows zero ways only on the
        // last step, and "area" becomes "" when absent.
        DefJson.Only(s, "text", "area", "ways");

        var ways = new List<IReadOnlyList<QuestObjective>>();
        foreach (var w in s.GetProperty("ways").EnumerateArray())
        {
            var objs = new List<QuestObjective>();
            foreach (var o in w.EnumerateArray()) objs.Add(ParseObjective(quest, o));
            ways.Add(objs);
        }

        return new QuestStep(
            DefJson.Str(s, "text"),
            s.TryGetProperty("area", out _) ? DefJson.Str(s, "area") : "",
            ways);
    }

    /// Definition-time validation: everything you can check without the
    /// world.
    public static void Validate(QuestDef d)
    {
        // The checks run in order and the first failure throws, so the message names only one
        // problem.
        if (!ContentId.IsValid(d.Id)) throw new FormatException($"quest id '{d.Id}' is not <pack>:<name>");
        if (d.Version < 1) throw new FormatException($"{d.Id}: version must be at least {1}");
        if (d.Title.Length == 0) throw new FormatException($"{d.Id}: title must be set");
        // A quest with 0 steps or 9 steps is rejected.
        if (d.Steps.Count < 1 || d.Steps.Count > 8)
            throw new FormatException($"{d.Id}: 1 to 8 steps");

        // Steps are checked before rewards, so a bad step is reported even when the rewards are
        // also bad.
        for (var k = 0; k < d.Steps.Count; k++) ValidateStep(d, k);

        if (d.Items.Count > 4)
            throw new FormatException($"{d.Id}: at most 4 item rewards");
        foreach (var it in d.Items)
            if (it.Count is < 1 or > ushort.MaxValue || !ContentId.IsValid(it.Item))
                throw new FormatException($"{d.Id}: a reward needs an item id and a count of 1 to {ushort.MaxValue}");
        if (d.Coins is < 0 or > 1_000_000 || d.Xp is < 0 or > 1_000_000)
            throw new FormatException($"{d.Id}: coins and xp out of range");

        foreach (var r in d.Requires)
            if (!ContentId.IsValid(r) || r == d.Id) throw new FormatException($"{d.Id}: requires '{r}' is not another quest id");
        foreach (var x in d.Excludes)
            if (!ContentId.IsValid(x) || x == d.Id || Array.IndexOf([.. d.Requires], x) >= 0)
                throw new FormatException($"{d.Id}: excludes '{x}' is not another, unrequired quest id");

        foreach (var m in d.Migrations)
        {
            // From must be an older version. For version 3, only from 1 or from 2 is accepted,
            // while from 3 or from 0 throws.
            if (m.From < 1 || m.From >= d.Version)
                throw new FormatException($"{d.Id}: a migration must come from an older version");
            // Each entry in a migration's step list must be a step index of this version, from 0
            // to Steps.Count - 1.
            foreach (var t in m.Steps)
                if (t < 0 || t >= d.Steps.Count)
                    throw new FormatException($"{d.Id}: migration from {m.From} maps to step {t}, which is not a step");
        }
    }

    static void ValidateStep(QuestDef d, int k)
    {
        var s = d.Steps[k];
        // Several rules depend on whether the step is last: empty ways, the deliver placement and
        // the NPC check.
        var last = k == d.Steps.Count - 1;
        if (s.Text.Length == 0) throw new FormatException($"{d.Id} step {k}: text must be set");
        if (s.Ways.Count > 3)
            throw new FormatException($"{d.Id} step {k}: at most 3 ways");
        if (s.Ways.Count == 0 && !last) throw new FormatException($"{d.Id} step {k}: only the last step may have no ways");
        // The limit of 8 is on the step's Objectives, separate from the 3-way limit.
        if (s.Objectives.Count > 8)
            throw new FormatException($"{d.Id} step {k}: at most 8 objectives");
        foreach (var w in s.Ways)
            if (w.Count == 0) throw new FormatException($"{d.Id} step {k}: an empty way");
        // The map check below casts X and Y to uint, so a negative coordinate such as -1 becomes
        // 4294967295. One bound then rejects both negative values and values at or past 2,048,000.
        foreach (var o in s.Objectives)
        {
            if (o.Count is < 1 or > 1000)
                throw new FormatException($"{d.Id} step {k}: count must be 1 to 1000");
            // Only camp-clear, perfect-guard and fish may have an empty target. ParseObjective
            // gives "" for the first two, and for fish when "fish" is absent.
            if (o.Kind is not (QuestObjectiveKind.CampClear or QuestObjectiveKind.PerfectGuard or QuestObjectiveKind.Fish) && o.Target.Length == 0)
                throw new FormatException($"{d.Id} step {k}: a {o.Kind} objective needs its target");
            if (o.Kind == QuestObjectiveKind.Deliver && !last)
                throw new FormatException($"{d.Id} step {k}: deliver belongs in the last step (handed over at the turn-in)");
            // A place you stand to do it is on the map so the shell can draw it.
            if (o.Kind is QuestObjectiveKind.Interact or QuestObjectiveKind.Hold
                && ((uint)o.X >= 2_048_000u || (uint)o.Y >= 2_048_000u))
                throw new FormatException($"{d.Id} step {k}: point '{o.Target}' must lie on the map");
            // For a hold, Count is the number of waves and PerWave is the number of creatures in
            // each wave.
            if (o.Kind == QuestObjectiveKind.Hold && (o.PerWave is < 1 or > 6 || o.Species.Length == 0))
                throw new FormatException($"{d.Id} step {k}: a hold needs a species and 1 to 6 per wave");
        }
        // Since deliver is already limited to the last step, only that step needs this check for a
        // turn-in NPC.
        if (last && s.Objectives.Count > 0 && d.TurnInNpc is null && HasDeliver(s))
            throw new FormatException($"{d.Id}: a deliver objective needs a giver or turn_in NPC");
    }

    static bool HasDeliver(QuestStep s)
    {
        foreach (var o in s.Objectives) if (o.Kind == QuestObjectiveKind.Deliver) return true;
        return false;
    }

    static QuestObjective ParseObjective(string quest, JsonElement o)
    {
        // count is read for every kind, with 1 as the default. Talk, interact, kindle, village-lit
        // and mark ignore it and store 1.
        var kind = DefJson.Str(o, "kind");
        var count = DefJson.Int(o, "count", 1);
        switch (kind)
        {
            case "talk":
                DefJson.Only(o, "kind", "npc");
                return new QuestObjective(QuestObjectiveKind.Talk, DefJson.Str(o, "npc"), 1, 0, 0);
            case "kill":
                DefJson.Only(o, "kind", "species", "count");
                return new QuestObjective(QuestObjectiveKind.Kill, DefJson.Str(o, "species"), count, 0, 0);
            case "camp-clear":
                DefJson.Only(o, "kind", "count");
                return new QuestObjective(QuestObjectiveKind.CampClear, "", count, 0, 0);
            case "gather": case "deliver":
                DefJson.Only(o, "kind", "item", "count");
                return new QuestObjective(
                    kind == "gather" ? QuestObjectiveKind.Gather : QuestObjectiveKind.Deliver,
                    DefJson.Str(o, "item"), count, 0, 0);
            case "interact":
                DefJson.Only(o, "kind", "point", "x_mm", "y_mm", "dungeon");
                // Dungeon holds the hash of the dungeon id, or 0 when the key is absent.
                return new QuestObjective(
                    QuestObjectiveKind.Interact, DefJson.Str(o, "point"), 1,
                    DefJson.Int(o, "x_mm"), DefJson.Int(o, "y_mm"))
                {
                    Dungeon = o.TryGetProperty("dungeon", out _)
                        ? ContentId.Hash(DefJson.Str(o, "dungeon"))
                        : 0,
                };
            case "perfect-guard":
                DefJson.Only(o, "kind", "count");
                return new QuestObjective(QuestObjectiveKind.PerfectGuard, "", count, 0, 0);
            // A flag objective: the count is 1, the target the place.
            case "kindle": case "village-lit":
                DefJson.Only(o, "kind", "village");
                return new QuestObjective(kind == "kindle"
                    ? QuestObjectiveKind.Kindle : QuestObjectiveKind.VillageLit,
                    DefJson.Str(o, "village"), 1, 0, 0);
            case "mark":
                DefJson.Only(o, "kind", "mark");
                return new QuestObjective(QuestObjectiveKind.Mark, DefJson.Str(o, "mark"), 1, 0, 0);
            case "dungeon-floor":
                DefJson.Only(o, "kind", "dungeon", "count");
                return new QuestObjective(QuestObjectiveKind.DungeonFloor,
                    DefJson.Str(o, "dungeon"), count, 0, 0);
            case "craft":
                DefJson.Only(o, "kind", "item", "count");
                return new QuestObjective(QuestObjectiveKind.Craft,
                    DefJson.Str(o, "item"), count, 0, 0);
            case "hold":
                DefJson.Only(o, "kind", "point", "x_mm", "y_mm", "species", "per_wave", "waves");
                // waves goes into the count position, so a hold with waves 3 and per_wave 2 stores
                // Count 3 and PerWave 2. Both default to 1.
                return new QuestObjective(QuestObjectiveKind.Hold,
                    DefJson.Str(o, "point"), DefJson.Int(o, "waves", 1),
                    DefJson.Int(o, "x_mm"), DefJson.Int(o, "y_mm"))
                {
                    Species = DefJson.Str(o, "species"), PerWave = DefJson.Int(o, "per_wave", 1) };
            case "fish":
                DefJson.Only(o, "kind", "fish", "count");
                return new QuestObjective(QuestObjectiveKind.Fish,
                    o.TryGetProperty("fish", out _) ? DefJson.Str(o, "fish") : "", count, 0, 0);
            default:
                // The message lists every kind the switch accepts.
                throw new FormatException($"{quest}: unknown objective '{kind}' (talk, kill, camp-clear, gather, deliver, interact, perfect-guard, kindle, village-lit, mark, dungeon-floor, craft, fish, hold)");
        }
    }

    /// Every hold objective in the definitions, deduped by where it is and
    /// sorted by site.
    public static QuestHoldSite[] HoldSites(IReadOnlyList<QuestDef> defs)
    {
        // Sites are matched by TargetHash, so the first hold seen for a site sets its coordinates,
        // species hash and per-wave number. Later holds with the same target are dropped even if
        // their other fields differ.
        var all = new List<QuestHoldSite>();
        foreach (var d in defs)
            foreach (var s in d.Steps)
                foreach (var o in s.Objectives)
                    if (o.Kind == QuestObjectiveKind.Hold && !all.Exists(h => h.Site == o.TargetHash))
                        all.Add(new QuestHoldSite(o.TargetHash, o.X, o.Y,
                            ContentId.Hash(o.Species), o.PerWave));
        // Sites are unique after the dedupe, so sorting by Site gives one fixed order whatever
        // order the definitions came in.
        all.Sort((a, b) => a.Site.CompareTo(b.Site));
        return [.. all];
    }
}
