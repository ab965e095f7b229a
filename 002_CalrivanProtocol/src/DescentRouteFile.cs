/*
 * Reads the descent route JSON into a DescentRoute. Each entry under "modifiers" is turned into a
 * RouteModifier, and an entry is rejected if its id or its id hash repeats. Then the top-level
 * rise, stand radius and pull window are read and range-checked. Every failed check throws a
 * FormatException. Seconds become ticks at 50 per second, and milliseconds at one tick per 20.
 */
using System.Text.Json;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

internal static class DescentRouteFile
{
    static readonly string[] Keys = ["id", "kind", "name", "note", "embers", "where", "hunt", "pack",
        "creep_after_par_s", "creep_every_s", "sparks", "ration", "free_rerolls"];

    public static DescentRoute Parse(JsonElement e)
    {
        var modifiers = new List<RouteModifier>();
        foreach (JsonElement m in e.GetProperty("modifiers").EnumerateArray())
        {
            RouteModifier modifier = Modifier(m);
            // The hash is compared as well so that two different ids that hash alike fail here,
            // since DescentRoute.ByHash returns only the first match.
            if (modifiers.Exists(o => o.Id == modifier.Id || o.Hash == modifier.Hash))
                throw new FormatException("descent route: '" + modifier.Id + "' is named twice");
            modifiers.Add(modifier);
        }
        if (modifiers.Count == 0) throw new FormatException("descent route: no Warnings or Boons");
        // Integer division drops the remainder, so 1250 ms gives 62 ticks.
        int riseTicks = Int(e, "rise_ms", 0, 10000) / 20;
        int standRadiusMm = ZoneFile.Mm(e.GetProperty("stand_radius_m"));
        // The allowed range is 0.5 m to 4 m.
        if (standRadiusMm is < 500 or > 4000) throw new FormatException("descent route: stand_radius_m out of range");
        // pull_s runs from 1 to 120 seconds, so the largest window is 120 × 50 = 6000 ticks.
        var route = new DescentRoute(RiseTicks: riseTicks, StandRadiusMm: standRadiusMm,
            PullTicks: Int(e, "pull_s", 1, 120) * 50, Modifiers: modifiers);
        return route;
    }

    static RouteModifier Modifier(JsonElement m)
    {
        string id = m.GetProperty("id").GetString() ?? "";
        if (id.Length == 0) throw new FormatException("descent route: a modifier without an id");
        // Any key outside Keys fails, so a misspelled key is rejected instead of being silently
        // ignored.
        foreach (JsonProperty p in m.EnumerateObject())
            if (Array.IndexOf(Keys, p.Name) < 0)
                throw new FormatException("descent route '" + id + "': unknown key " + p.Name);
        string kindText = m.GetProperty("kind").GetString() ?? "";
        RouteKind kind = kindText switch
        {
            "warning" => RouteKind.Warning,
            "boon" => RouteKind.Boon,
            _ => throw new FormatException($"descent route '{id}': unknown kind '{kindText}' (warning, boon)"),
        };
        // the extra creeps, each a species and a count
        var pack = new List<(string Species, int Count)>();
        if (m.TryGetProperty("pack", out JsonElement packs))
            foreach (JsonElement item in packs.EnumerateArray())
            {
                string creature = item.GetProperty("species").GetString() ?? "";
                if (!ContentId.IsValid(creature))
                    throw new FormatException($"descent route '{id}': '{creature}' is not <pack>:<name>");
                pack.Add((creature, Int(item, "count", 1, 16)));
            }
        // A missing "where" means every arena, while a null value becomes "" and fails the check
        // below.
        string where = m.TryGetProperty("where", out JsonElement whereValue) ? whereValue.GetString() ?? "" : "each";
        if (where is not ("each" or "last")) throw new FormatException("descent route '" + id + "': where is each or last");
        // creep_after_par_s has no fallback: if present it is 0 to 600 s (600 gives 30000 ticks),
        // and if absent it is -1. The name falls back to the id when it is null.
        var modifier = new RouteModifier(id, kind, m.GetProperty("name").GetString() ?? id, Opt(m, "embers", 0, 10000, 0))
        {
            EachArena = where == "each",
            Hunt = m.TryGetProperty("hunt", out JsonElement hunt) && hunt.GetBoolean(),
            Pack = pack,
            CreepAfterTicks = m.TryGetProperty("creep_after_par_s", out _)
                ? Opt(m, "creep_after_par_s", 0, RouteMax, 0) * 50 : -1,
            CreepEveryTicks = Opt(m, "creep_every_s", 1, RouteMax, 0) * 50,
            Sparks = Opt(m, "sparks", 1, 10, 0),
            Ration = m.TryGetProperty("ration", out JsonElement ration) && ration.GetBoolean(),
            FreeRerolls = Opt(m, "free_rerolls", 1, 3, 0),
        };
        // An explicit creep_after_par_s of 0 still counts as adding a creep, because 0 ticks is
        // not the -1 used for none.
        bool adds = modifier.Pack.Count > 0 || modifier.CreepAfterTicks >= 0 || modifier.CreepEveryTicks > 0;
        bool gives = modifier.Sparks > 0 || modifier.Ration || modifier.FreeRerolls > 0;
        // The first matching case wins. For example, a Warning with 0 embers and no pack reports
        // only the embers.
        string? wrong = kind switch
        {
            RouteKind.Warning when modifier.Embers <= 0 => "pays more (embers)",
            RouteKind.Warning when !adds => "adds a pack or changes the creep (never only health, "
                + "descent.md section 6 rule 4)",
            RouteKind.Warning when gives => "gives no Boon's help",
            RouteKind.Boon when modifier.Embers > 0 || adds => "pays no Warning embers and adds no pack or creep",
            RouteKind.Boon when !gives => "gives sparks, a ration or free rerolls",
            _ => null,
        };
        if (wrong is not null) throw new FormatException($"descent route '{id}': a {kind} {wrong}");
        return modifier;
    }

    /// <summary>
    /// A key that is present must lie within min..max, so writing "sparks": 0 fails even though
    /// leaving the key out gives 0.
    /// </summary>
    static int Opt(JsonElement e, string key, int min, int max, int none)
        => e.TryGetProperty(key, out _) ? Int(e, key, min, max) : none;

    // the cap on the route file's creep seconds
    const int RouteMax = 600;

    static int Int(JsonElement e, string key, int min, int max)
    {
        int v = e.GetProperty(key).GetInt32();
        if (v < min || v > max) throw new FormatException($"descent route: {key} is {min} to {max}");
        return v;
    }
}
