/*
 * Reads a zone JSON document, version 1 or 2, into integer world millimetres: every metre value is
 * scaled by 1000 and rounded, x is added to the origin and y is subtracted from it, so north in
 * the file points toward smaller world y. Load finds the zone's directory and hands Parse a reader
 * for cave files beside it. Parse builds the zone's colliders and camps first, then lets each cave
 * append its own colliders and camps to those same lists, then reads the safe polygon, nodes,
 * stations and hearths. All of these are packed into one ZoneData. Arithmetic is checked, so any
 * coordinate that overflows an int throws instead of wrapping, and malformed content throws
 * FormatException.
 */
using System.Text.Json;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>The zone file: colliders, camps, hearths, nodes and caves, authored in
/// plain metres (y up) and read into world millimetres.</summary>
public sealed class ZoneFile
{
    public required ZoneData Zone { get; init; } // the colliders, hearths and safe polygon, in world space
    public required string InputsSha256 { get; init; }
    /// <summary>
    /// The world bounds swap the file's y ends because Y subtracts: with origin y 0, a file min y
    /// of 0 and a max y of 10 give MinY −10000 and MaxY 0.
    /// </summary>
    public required int MinX { get; init; } // the bounds, in world space
    public required int MinY { get; init; }
    public required int MaxX { get; init; }
    public required int MaxY { get; init; }
    public required IReadOnlyList<ZoneCamp> Camps { get; init; } // the encounter camps
    /// <summary>The caves the zone lists, each read from its own file beside the
    /// zone's; empty when the zone lists none.</summary>
    public IReadOnlyList<ZoneCaveFile> CaveFiles { get; init; } = Array.Empty<ZoneCaveFile>();

    /// <summary>
    /// Find joins this relative path to each directory it climbs through.
    /// </summary>
    public const string DefaultPath = "data/zones/pilot.json"; // resolved against the repo root

    /// <summary>
    /// The directory comes from the full path, so a relative zone path still finds its caves; each
    /// cave name goes through CaveFileName again before it is joined to that directory.
    /// </summary>
    public static ZoneFile Load(string path)
    {
        // GetDirectoryName gives null for a filesystem root, and "." stands in then.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        return Parse(File.ReadAllBytes(path),
            name => File.ReadAllBytes(Path.Combine(dir, CaveFileName(name))));
    }

    /// <summary>A cave is named alone, so it cannot name a directory: its file sits
    /// beside the zone's, and the name handed in is only ever that file's own name,
    /// read from the zone's own cave list. Anything carrying a path is refused.</summary>
    public static string CaveFileName(string name) =>
        name.Length > 5 && name.EndsWith(".json", StringComparison.Ordinal)
        && name.IndexOfAny(['/', '\\', ':']) < 0 && !name.StartsWith('.')
            ? name
            : throw new FormatException($"cave file name '{name}': a plain name.json next to the zone file");

    /// <summary>The explicit path, then the repo layout upward from each start
    /// directory. Null when nothing is found.</summary>
    public static string? Find(string explicitPath, params string[] searchFrom)
    {
        // An explicit path is returned as given, without checking that the file exists.
        if (!string.IsNullOrWhiteSpace(explicitPath)) return explicitPath;
        // Each start directory is walked up to its root before the next start is tried, so the
        // order of searchFrom decides which file wins.
        foreach (var start in searchFrom)
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, DefaultPath);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }

    /// <summary>
    /// With no cave reader, a zone that lists caves is refused in ParseCaves.
    /// </summary>
    public static ZoneFile Parse(ReadOnlySpan<byte> utf8) => Parse(utf8, null);

    public static ZoneFile Parse(ReadOnlySpan<byte> utf8,
        Func<string, byte[]>? readCave)
    {
        var reader = new Utf8JsonReader(utf8);
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        var version = root.GetProperty("version").GetInt32();
        // Any version other than 1 or 2 is refused before anything else is read.
        if (version is not 1 and not 2) throw new FormatException(
            $"zone file version {version}, expected 1 or 2");
        // The origin is already in millimetres and is used unscaled; every other position here is
        // in metres.
        var origin = root.GetProperty("origin_mm");
        var ox = origin[0].GetInt32();
        var oy = origin[1].GetInt32();
        var spawn = root.GetProperty("spawn_m");
        // hearth_m is preferred and bonfire_m is read only when it is absent; with neither
        // present, GetProperty throws.
        var hearth = root.TryGetProperty("hearth_m", out var h) ? h : root.GetProperty("bonfire_m");
        // A radius is a length, so it is scaled but never shifted by the origin.
        var respawnRadius = Mm(root.GetProperty("respawn_radius_m"));
        // Worked example: with origin (1000, 2000), a point at (1.5, 2) m becomes X = 1000 + 1500
        // = 2500 and Y = 2000 − 2000 = 0.
        int X(JsonElement e) => checked(ox + Mm(e));
        int Y(JsonElement e) => checked(oy - Mm(e));
        var colliders = new List<ZoneCollider>();
        foreach (var c in root.GetProperty("colliders").EnumerateArray())
        {
            // Only the first known shape key counts: circle, then box, then segment; a collider
            // with none of them is refused.
            if (c.TryGetProperty("circle", out var a))
                colliders.Add(ZoneCollider.Circle(X(a[0]), Y(a[1]), Mm(a[2])));
            else if (c.TryGetProperty("box", out a))
            {
                // The box's fifth element is a rotation in degrees, stored as Q16 cosine and sine.
                Q16CosSin(a[4].GetDecimal(), out var cos, out var sin);
                colliders.Add(ZoneCollider.Box(X(a[0]), Y(a[1]), Mm(a[2]), Mm(a[3]), cos, sin));
            }
            else if (c.TryGetProperty("segment", out a))
                colliders.Add(ZoneCollider.Segment(X(a[0]), Y(a[1]), X(a[2]), Y(a[3]), Mm(a[4])));
            else throw new FormatException($"unknown collider {c.GetRawText()}");
            if (version >= 2) // v1 knew only tall things, so an untagged collider was tall
            {                 // and a v2 one must say either way, or it is refused
                if (!c.TryGetProperty("tall", out var tall)
                    || tall.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new FormatException($"collider without a tall tag {c.GetRawText()}");
                // A tall tag of true leaves the collider as built, and false marks it low.
                if (!tall.GetBoolean())
                    colliders[^1] = colliders[^1].WithLow(true);
            }
            colliders[^1] = colliders[^1].WithMaterial(MaterialOf(c)); // the material rides every collider
        }
        var camps = new List<ZoneCamp>();
        // Camps are optional, and a zone without them gets an empty list.
        if (root.TryGetProperty("camps", out var camp))
            foreach (var c in camp.EnumerateArray())
                camps.Add(Camp(c, ox, oy));
        var bounds = root.GetProperty("bounds_m");
        var min = bounds.GetProperty("min"); var max = bounds.GetProperty("max");
        var caveAreas = new List<ZoneCave>();
        var caveDoors = new List<ZoneDoor>();
        // This runs after the zone's own colliders and camps are in the lists, so cave entries
        // always follow the zone's.
        var caveFiles = ParseCaves(root, readCave, ox, oy,
            colliders, camps, caveAreas, caveDoors);
        var safe = ParseSafe(root, ox, oy);
        var nodes = Nodes(root, ox, oy);
        var stations = Stations(root, ox, oy);
        var hearths = Hearths(root, hearth, ox, oy);
        // ZoneData takes its bounds as min x, min y, max x, max y, with the y ends swapped as for
        // MinY and MaxY; aggression defaults to 1000 per mille when absent.
        return new ZoneFile
        {
            Zone = new ZoneData(ox, oy, X(spawn[0]), Y(spawn[1]),
                X(hearth[0]), Y(hearth[1]), respawnRadius,
                X(min[0]), Y(max[1]), X(max[0]), Y(min[1]),
                colliders.ToArray(), caveAreas.ToArray(), caveDoors.ToArray()) { Safe = safe }
                .WithNodes(nodes).WithStations(stations).WithHearths(hearths)
                .WithAggression(root.TryGetProperty("aggression_per_mille", out var agg)
                    ? agg.GetInt32() : 1000),
            InputsSha256 = root.TryGetProperty("inputs_sha256", out var sha) ? sha.GetString() ?? "" : "",
            MinX = X(min[0]), MaxX = X(max[0]), MinY = Y(max[1]), MaxY = Y(min[1]),
            Camps = camps,
            CaveFiles = caveFiles,
        };
    }

    /// <summary>A zone's caves: each a file of its own, beside the zone's. Their
    /// colliders and camps join the zone's own lists, their areas and doors the
    /// lists handed in; the zone's bounds stay the zone's.</summary>
    static List<ZoneCaveFile> ParseCaves(
        JsonElement root, Func<string, byte[]>? readCave,
        int ox, int oy, List<ZoneCollider> colliders, List<ZoneCamp> camps,
        List<ZoneCave> caves, List<ZoneDoor> doors)
    {
        var files = new List<ZoneCaveFile>();
        // With no caves property, the result is an empty list and the shared lists stay untouched.
        if (!root.TryGetProperty("caves", out var list)) return files;
        foreach (var c in list.EnumerateArray())
        {
            // The name is checked before any file is read; a JSON null becomes an empty string,
            // which CaveFileName refuses.
            var name = CaveFileName(c.GetString() ?? "");
            if (readCave == null) throw new FormatException(
                $"zone lists cave {name} but was parsed without its files (ZoneFile.Load)");
            // caves.Count is read before ParseCave adds its one ZoneCave, so it is the index that
            // cave will take, and its doors carry that index.
            files.Add(ParseCave(readCave(name), name, ox, oy,
                caves.Count, colliders, camps, caves, doors));
        }
        return files;
    }

    /// <summary>One cave file, version 1, in its own frame: its colliders and camps
    /// join the zone's, its doors' outer ends are placed in the zone's frame and their
    /// inner ends in the cave's, tagged with the cave they belong to.</summary>
    static ZoneCaveFile ParseCave(
        byte[] utf8, string name, int zox, int zoy, int caveIndex,
        List<ZoneCollider> colliders, List<ZoneCamp> camps,
        List<ZoneCave> caves, List<ZoneDoor> doors)
    {
        using var doc = JsonDocument.Parse(utf8);
        var root = doc.RootElement;
        var version = root.GetProperty("version").GetInt32();
        // Cave files have a single version, and unlike zones they have no untagged-collider
        // leniency.
        if (version != 1) throw new FormatException($"cave file {name} version {version}, expected 1");
        if (root.GetProperty("kind").GetString() != "shared-cave")
            throw new FormatException($"cave file {name}: kind must be shared-cave");
        var id = root.GetProperty("id").GetString() ?? "";
        if (id.Length == 0) throw new FormatException($"cave file {name}: no id");
        var origin = root.GetProperty("origin_mm");
        // A cave's own origin drives its X and Y, so its colliders, camps and bounds are in the
        // cave's frame, not the zone's.
        var ox = origin[0].GetInt32();
        var oy = origin[1].GetInt32();
        int X(JsonElement e) => checked(ox + Mm(e));
        int Y(JsonElement e) => checked(oy - Mm(e));
        foreach (var c in root.GetProperty("colliders").EnumerateArray())
        {
            ZoneCollider col;
            if (c.TryGetProperty("circle", out var a))
                col = ZoneCollider.Circle(X(a[0]), Y(a[1]), Mm(a[2]));
            else if (c.TryGetProperty("box", out a))
            {
                Q16CosSin(a[4].GetDecimal(), out var cos, out var sin);
                col = ZoneCollider.Box(X(a[0]), Y(a[1]), Mm(a[2]), Mm(a[3]), cos, sin);
            }
            else if (c.TryGetProperty("segment", out a))
                col = ZoneCollider.Segment(X(a[0]), Y(a[1]), X(a[2]), Y(a[3]), Mm(a[4]));
            else throw new FormatException($"cave file {name}: unknown collider {c.GetRawText()}");
            // Every cave collider must carry a boolean tall tag.
            if (!c.TryGetProperty("tall", out var tall)
                || tall.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new FormatException($"cave file {name}: collider without a tall tag {c.GetRawText()}");
            colliders.Add((tall.GetBoolean() ? col : col.WithLow(true)).WithMaterial(MaterialOf(c)));
        }
        if (root.TryGetProperty("camps", out var campList))
            foreach (var c in campList.EnumerateArray())
                camps.Add(Camp(c, ox, oy) with { Kind = "", Species = c.GetProperty("species").GetString() ?? "" });
        var bounds = root.GetProperty("bounds_m");
        var min = bounds.GetProperty("min"); var max = bounds.GetProperty("max");
        // The cave's id string is hashed into the id for its area, with bounds y-swapped as for
        // the zone.
        caves.Add(new ZoneCave(ContentId.Hash(id), X(min[0]), Y(max[1]), X(max[0]), Y(min[1])));
        foreach (var d in root.GetProperty("doors").EnumerateArray())
        {
            var outer = d.GetProperty("outer_m");
            var inner = d.GetProperty("inner_m");
            // Door ids and kinds are required, and any kind other than shared-cave or dungeon is
            // refused.
            doors.Add(new ZoneDoor(
                ContentId.Hash(d.GetProperty("id").GetString() ?? ""),
                d.GetProperty("kind").GetString() switch
                {
                    "shared-cave" => ZoneDoorKind.SharedCave,
                    "dungeon" => ZoneDoorKind.Dungeon,
                    var k => throw new FormatException($"cave file {name}: door kind {k}"),
                },
                checked(zox + Mm(outer[0])), checked(zoy - Mm(outer[1])),
                Compass(d.GetProperty("outer_facing").GetString()),
                X(inner[0]), Y(inner[1]),
                Compass(d.GetProperty("inner_facing").GetString()),
                d.TryGetProperty("fade_ticks", out var fade) ? fade.GetInt32() : 15,
                caveIndex));
        }
        return new ZoneCaveFile(name, ox, oy);
    }

    /// <summary>
    /// Each of the eight facings maps to the octant of a unit direction with north as (0, 1); a
    /// null or unknown string throws.
    /// </summary>
    public static byte Compass(string? c) => c switch
    {
        "n" => IntGeometry.Octant(0, 1), "ne" => IntGeometry.Octant(1, 1),
        "e" => IntGeometry.Octant(1, 0), "se" => IntGeometry.Octant(1, -1),
        "s" => IntGeometry.Octant(0, -1), "sw" => IntGeometry.Octant(-1, -1),
        "w" => IntGeometry.Octant(-1, 0), "nw" => IntGeometry.Octant(-1, 1),
        var other => throw new FormatException($"facing '{other}': one of n, ne, e, se, s, sw, w, nw"),
    };

    /// <summary>
    /// Camp position, radius and leash are read in metres and converted here; kind and species are
    /// optional and become empty strings when absent.
    /// </summary>
    private static ZoneCamp Camp(JsonElement c, int ox, int oy)
    {
        var p = c.GetProperty("p");
        var id = c.GetProperty("id").GetString() ?? "";
        var x = checked(ox + Mm(p[0]));
        var y = checked(oy - Mm(p[1]));
        var radius = Mm(c.GetProperty("radius"));
        var count = c.GetProperty("count").GetInt32();
        var kind = c.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "";
        return new ZoneCamp(id, x, y, radius, count, kind, Mm(c.GetProperty("leash"))) with
        {
            Species = c.TryGetProperty("species", out var s) ? s.GetString() ?? "" : "",
            Level = CampLevel(c),
        };
    }

    /// <summary>1 to 50 when present, 0 when absent.</summary>
    static int CampLevel(JsonElement camp)
    {
        // A camp without a level gets 0, and one with a level outside 1 to 50 is refused.
        if (!camp.TryGetProperty("level", out var level)) return 0;
        var value = level.GetInt32();
        if (value is < 1 or > 50)
            throw new FormatException($"camp {camp.GetProperty("id").GetString()}: level {value}, expected 1 to {50}");
        return value;
    }

    /// <summary>A collider's material: stone, wood or earth, absent stone.</summary>
    static SurfaceMaterial MaterialOf(JsonElement c) =>
        !c.TryGetProperty("mat", out var m) ? SurfaceMaterial.Stone
        : m.GetString() switch { "stone" => SurfaceMaterial.Stone, "wood" => SurfaceMaterial.Wood,
            "earth" => SurfaceMaterial.Earth, _ => throw new FormatException($"collider material {m.GetRawText()}: stone, wood or earth") };

    /// <summary>
    /// Each station kind must be a valid pack-and-name id and is stored only as its hash; with no
    /// stations the array is empty.
    /// </summary>
    private static ZoneStation[] Stations(JsonElement root, int ox, int oy)
    {
        var list = new List<ZoneStation>();
        if (!root.TryGetProperty("stations", out var stations)) return list.ToArray();
        foreach (var s in stations.EnumerateArray())
        {
            var p = s.GetProperty("p");
            var kind = s.GetProperty("kind").GetString() ?? "";
            if (!ContentId.IsValid(kind)) throw new FormatException($"zone station kind '{kind}' is not <pack>:<name>");
            list.Add(checked(new ZoneStation(ContentId.Hash(kind), ox + Mm(p[0]), oy - Mm(p[1]))));
        }
        return list.ToArray();
    }

    private static ZoneHearth[] Hearths(JsonElement root, JsonElement hearth, int ox, int oy)
    {
        // The main hearth is always the first entry, and any other_hearths_m entries follow in
        // file order.
        var list = new List<ZoneHearth> { checked(new ZoneHearth(ox + Mm(hearth[0]), oy - Mm(hearth[1]))) };
        if (!root.TryGetProperty("other_hearths_m", out var others)) return list.ToArray();
        foreach (var o in others.EnumerateArray())
            list.Add(checked(new ZoneHearth(ox + Mm(o[0]), oy - Mm(o[1]))));
        return list.ToArray();
    }

    /// <summary>
    /// Node kinds follow the same rule as station kinds: validated, then stored as a hash.
    /// </summary>
    private static ZoneNode[] Nodes(JsonElement root, int ox, int oy)
    {
        var list = new List<ZoneNode>();
        if (!root.TryGetProperty("nodes", out var nodes)) return list.ToArray();
        foreach (var n in nodes.EnumerateArray())
        {
            var p = n.GetProperty("p");
            var kind = n.GetProperty("kind").GetString() ?? "";
            if (!ContentId.IsValid(kind)) throw new FormatException($"zone node kind '{kind}' is not <pack>:<name>");
            list.Add(checked(new ZoneNode(ContentId.Hash(kind), ox + Mm(p[0]), oy - Mm(p[1]))));
        }
        return list.ToArray();
    }

    private static SafeArea ParseSafe(JsonElement root, int ox, int oy)
    {
        // A zone without a safe polygon gets SafeArea.None; otherwise the vertices are flattened
        // into x, y pairs in file order.
        if (!root.TryGetProperty("safe_polygon_m", out var safe)) return SafeArea.None;
        var flat = new List<int>();
        foreach (var v in safe.EnumerateArray())
            flat.AddRange([checked(ox + Mm(v[0])), checked(oy - Mm(v[1]))]);
        return SafeArea.Of(flat.ToArray());
    }

    /// <summary>
    /// Decimal avoids binary rounding of values such as 0.1, and midpoint rounding goes away from
    /// zero: 1.2345 m gives 1235 and −1.2345 m gives −1235; a result outside int range makes the
    /// cast throw.
    /// </summary>
    public static int Mm(JsonElement e) => (int)Math.Round(e.GetDecimal() * 1000m, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Writes cosine and sine scaled by 65536, so 1.0 is 65536.
    /// </summary>
    public static void Q16CosSin(decimal degrees, out int cos, out int sin)
    {
        // Decimal remainder keeps the dividend's sign, so −90 stays −90 and the correction makes
        // it 270.
        var r = degrees % 360m; if (r < 0) r += 360m;
        // exact at the quadrant marks: the series is for between them, and a
        // floating multiply of a quarter turn returns a residue instead of zero
        switch (r)
        {
            case 0m: cos = 65536; sin = 0; return;
            case 90m: cos = 0; sin = 65536; return;
            case 180m: cos = -65536; sin = 0; return;
            case 270m: cos = 0; sin = -65536; return;
        }
        // Worked example: 300 becomes −60, so the argument to the series stays within ±π.
        if (r > 180m) r -= 360m; // (-180, 180], to keep the series short
        // Taylor in decimal: no floating point in the result
        var x = r * 3.1415926535897932384626433833m / 180m;
        decimal term = 1m, cosv = 1m, sinv = 0m;
        // With |x| ≤ π, the fortieth term is far below Q16 resolution, so 40 terms are enough.
        for (var n = 1; n <= 40; n++)
        {
            term *= x / n;
            // Each term is x^n/n!, and the sign and target repeat every four terms: +x to sine,
            // −x²/2 to cosine, −x³/6 to sine, +x⁴/24 to cosine.
            switch (n & 3)
            {
                case 1: sinv += term; break;
                case 2: cosv -= term; break;
                case 3: sinv -= term; break;
                default: cosv += term; break;
            }
        }
        // Worked example: at 45 degrees, cosv is about 0.7071068, and 0.7071068 × 65536 ≈ 46340.95
        // rounds to 46341.
        cos = (int)Math.Round(cosv * 65536m, MidpointRounding.AwayFromZero);
        sin = (int)Math.Round(sinv * 65536m, MidpointRounding.AwayFromZero);
    }
}
