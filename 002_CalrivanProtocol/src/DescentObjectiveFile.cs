/*
 * Turns a descent act's objectives JSON into a DescentObjectives value and throws FormatException
 * at the first bad entry. Parse reads the kind list and the clear, hold, light, hunt, boss and
 * creep sections. Each helper reads one value and checks its range: Int bounds integers, Seconds
 * scales bounded seconds by 50, Metres bounds a millimetre length, and Packs and Waves read
 * monster-group lists whose species must pass Species. A missing key fails in GetProperty rather
 * than taking a default.
 */
using System.Text.Json;
using Calrivan.World.DungeonGen;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// The optional <c>objectives:</c> block of a descent act: which win conditions a finished level can
/// draw, and the numbers each one uses. Kind and spot are chosen per level from the descent seed, so
/// the same seed makes the same descent; choosing the numbers is act content, and is here.
/// </summary>
internal static class DescentObjectiveFile
{
    private const int MaxSeconds = 600; // second cap: a target a descent could not wait out

    public static DescentObjectives Parse(JsonElement o)
    {
        var kinds = new List<ObjectiveKind>();
        foreach (var k in o.GetProperty("kinds").EnumerateArray())
        {
            var kind = Kind(k.GetString());
            // A kind listed twice is rejected rather than collapsed, so the list holds one entry
            // per kind.
            if (kinds.Contains(kind)) throw new FormatException($"descent objectives: kind {kind} named twice");
            kinds.Add(kind);
        }
        if (kinds.Count == 0) throw new FormatException("descent objectives: no kinds");

        var clear = o.GetProperty("clear");
        var hold = o.GetProperty("hold");
        var light = o.GetProperty("light");
        var hunt = o.GetProperty("hunt");
        var creep = o.GetProperty("creep");
        // Creep species pass the same content-id check as pack species, and at least one must be
        // named.
        var alarm = new List<string>();
        foreach (var s in creep.GetProperty("species").EnumerateArray())
            alarm.Add(Species(s.GetString(), "creep"));
        if (alarm.Count == 0) throw new FormatException("descent objectives: creep names no species");

        return new DescentObjectives(kinds,
            new ClearDef(Seconds(clear, "par_s", 1), Int(clear, "targets", 1, 8), Packs(clear, "packs")),
            new HoldDef(Seconds(hold, "par_s", 1), Metres(hold, "radius_m"),
                Seconds(hold, "stall_s", 0), Seconds(hold, "gap_s", 0), Waves(hold)),
            new LightDef(Seconds(light, "par_s", 1), Int(light, "lanterns", 1, 4),
                Seconds(light, "channel_s", 1), Packs(light, "guards")),
            new HuntDef(Seconds(hunt, "par_s", 1), Packs(hunt, "quarry")),
            Seconds(o.GetProperty("boss"), "par_s", 1),
            new CreepDef(Seconds(creep, "after_par_s", 0), Seconds(creep, "every_s", 1),
                Int(creep, "first", 1, 16), Int(creep, "grow_every", 1, 8), Int(creep, "max", 1, 16), alarm),
            Metres(o, "leash_m"));
    }

    /// <summary>
    /// Only these four names parse; boss is not among them, and null or any other string, including
    /// a different letter case, throws.
    /// </summary>
    private static ObjectiveKind Kind(string? name) => name switch
    {
        "clear" => ObjectiveKind.Clear,
        "hold" => ObjectiveKind.Hold,
        "light" => ObjectiveKind.Light,
        "hunt" => ObjectiveKind.Hunt,
        _ => throw new FormatException("descent objectives: unknown kind '" + name + "' (clear, hold, light, hunt)"),
    };

    private static List<ObjectivePack> Waves(JsonElement hold)
    {
        var waves = Packs(hold, "waves");
        // Packs has already required at least one wave, so a hold carries 1 to 8 waves.
        if (waves.Count > 8) throw new FormatException($"descent objectives: hold has over {8} waves");
        return waves;
    }

    private static List<ObjectivePack> Packs(JsonElement e, string key)
    {
        var packs = new List<ObjectivePack>();
        foreach (var pack in e.GetProperty(key).EnumerateArray())
        {
            var groups = new List<(string, int)>();
            // Each pack is an array of objects with species and count. The section key is passed
            // to Species so that an error names the section, such as guards.
            foreach (var g in pack.EnumerateArray())
                groups.Add((Species(g.GetProperty("species").GetString(), key),
                    Int(g, "count", 1, 16)));
            if (groups.Count == 0) throw new FormatException("descent objectives: an empty pack in " + key);
            packs.Add(new ObjectivePack(groups));
        }
        if (packs.Count == 0) throw new FormatException("descent objectives: " + key + " has no packs");
        return packs;
    }

    private static string Species(string? id, string where)
    {
        if (id is null || !ContentId.IsValid(id))
            throw new FormatException($"descent objectives: {where}: '{id}' is not <pack>:<name>");
        return id;
    }

    /// <summary>
    /// Bounds the seconds to min through 600 and multiplies by 50, so a par_s of 600 becomes 30,000
    /// and a stall_s of 0 stays 0.
    /// </summary>
    private static int Seconds(JsonElement e, string key, int min) => Int(e, key, min, MaxSeconds) * 50;

    private static int Metres(JsonElement e, string key)
    {
        var mm = ZoneFile.Mm(e.GetProperty(key));
        // The length, in millimetres as ZoneFile.Mm returns it, must lie from 1 to 40,000, so a
        // leash or radius is neither zero nor over 40 m.
        if (mm < 1 || mm > 40000) throw new FormatException("descent objectives: " + key + " out of range");
        return mm;
    }

    private static int Int(JsonElement e, string key, int min, int max)
    {
        var v = e.GetProperty(key).GetInt32();
        if (v < min || v > max) throw new FormatException($"descent objectives: {key} is {min} to {max}");
        return v;
    }
}
