/*
 * Builds a dungeon file from a JSON recipe and the room templates, and defines fixed-size wire
 * packings for dungeon pickup, door and boss state. The recipe is parsed strictly, the templates
 * are converted once into the generator's form, and then each attempt runs the generator and
 * serialises the layout to indented JSON. That JSON is parsed back through DungeonFile and checked
 * for reachability, the boss-room rule and per-floor scores, and the first attempt that passes is
 * kept. The three wire structs each pack their state into a few bytes, and their ReadState methods
 * check the exact length and some value ranges, taking the id or entity separately because it is
 * not part of the state bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obririx.Net;
using Calrivan.World.DungeonGen;
using System.Text.Json;

namespace Calrivan.Protocol;

/// <summary>
/// Generation for the dungeon file: a recipe (from <see cref="RecipeDir"/>) and the room templates are handed to the
/// dungeon generator, and the layout it builds is written as a dungeon file, re-read and checked before it is kept.
/// </summary>
internal static class DungeonGenFile
{
    public const string RecipeDir = "data/dungeons/recipes";

    /// <summary>
    /// Millimetre constants, each written in metres through M: the margin added around the hull of
    /// all rooms for bounds_m, the spawn and hearth offsets inward from the first room's MinX edge,
    /// the respawn radius, and the half wall thickness.
    /// </summary>
    const int BoundsMarginMm = 2000, SpawnInMm = 5000, HearthInMm = 3000, RespawnRadiusMm = 2000, WallHalfMm = 250;

    /// <summary>
    /// Written as the top-level "version"; it is separate from the "version": 1 written inside the
    /// dungeon object.
    /// </summary>
    const int HeaderVersion = 2;

    public static GeneratedDungeon Generate(string recipePath, ulong seed)
    {
        // A null from Find becomes a FormatException naming the recipe path, so a missing
        // templates.json fails before the recipe bytes are read.
        string root = DungeonTemplates.Find(recipePath) ?? throw new FormatException("no data/dungeons/templates.json above " + recipePath);
        DungeonTemplates templates = DungeonTemplates.Load(root);
        return Generate(ParseRecipe(File.ReadAllBytes(recipePath)), templates, seed);
    }

    /// <summary>
    /// Tries the recipe's attempts in turn with the same seed and keeps the first layout that builds and passes every
    /// check; when none does, throws with a tally of why the attempts failed.
    /// </summary>
    internal static GeneratedDungeon Generate(GenRecipe recipe, DungeonTemplates templates, ulong seed)
    {
        // Converted once and shared by every attempt, because the templates do not change between
        // attempts.
        var gen = Templates(templates);
        // Ordinal sorting fixes the order of reasons in the error, e.g. "2 x floor 1: too
        // straight; 3 x unreachable rooms".
        var failures = new SortedDictionary<string, int>(StringComparer.Ordinal); // why the attempts failed, for the error
        // With Attempts at zero or below, the loop never runs and the throw below reports an empty
        // tally.
        for (int attempt = 0; attempt < recipe.Attempts; attempt++)
        {
            // Every attempt gets the same seed, and only the attempt index differs between them.
            string? why = Judge(recipe, templates, gen, seed, attempt, out GeneratedDungeon? passed);
            if (passed is not null) return passed;
            // Equal reasons accumulate under one key, so the tally counts how often each reason
            // occurred.
            failures[why!] = failures.GetValueOrDefault(why!) + 1;
        }

        var tally = new List<string>();
        foreach (var e in failures) tally.Add($"{e.Value} x {e.Key}");
        throw new InvalidOperationException($"recipe {recipe.Id}: no attempt of {recipe.Attempts} with seed {seed} passed ({string.Join("; ", tally)})");
    }

    /// <summary>One attempt, judged: a reason it fails, or passed set to what it produced.</summary>
    static string? Judge(GenRecipe recipe, DungeonTemplates templates, List<GenTemplate> gen, ulong seed, int attempt,
        out GeneratedDungeon? passed)
    {
        passed = null;
        // A null layout means the generator gave up, and its reason comes back through failed.
        GenLayout? layout = DungeonGenerator.Try(recipe, gen, seed, attempt, out string? failed);
        if (layout is null) return failed; // the generator's name for the shape it walked into

        byte[] file = Write(layout);
        DungeonFile df = DungeonFile.Parse(file, () => templates); // re-read here: the judge checks the file as written
        // The checks run in a fixed order (reachability, then the boss rule, then scores), and
        // only the first failing check is reported.
        if (DungeonSolver.Unreachable(df.Dungeon).Count > 0) return "unreachable rooms";
        if (DungeonSolver.RuleBreaks(df.Dungeon).Count > 0) return "a boss room with a second way in";

        FloorScore[] score = DungeonScore.Of(df.Dungeon);
        // The function returns on the first floor and the first criterion that fails. For example,
        // a floor with StraightPermille 700 against a maximum of 600 reports "too straight" even
        // if its loop count is also too low.
        foreach (var s in score)
        {
            if (s.StraightPermille > recipe.Score.MaxStraightPermille) return $"floor {s.Floor}: too straight";
            if (s.Loops < recipe.Score.MinLoops) return $"floor {s.Floor}: too few loops";
            if (s.DeadEndPermille > recipe.Score.MaxDeadEndPermille) return $"floor {s.Floor}: too many dead ends";
        }

        // The kept result carries the exact bytes, the parsed file, the per-floor scores and the
        // index of the attempt that produced them.
        passed = new GeneratedDungeon(file, df, score, attempt);
        return null;
    }

    /// <summary>The room templates as the generator sees them: sockets, wall anchors and slots.</summary>
    internal static List<GenTemplate> Templates(DungeonTemplates templates)
    {
        var gen = new List<GenTemplate>();
        foreach (RoomTemplate template in templates.All)
        {
            var sockets = new List<GenSocket>();
            // Each socket's side is derived from its position within the template's SizeX by SizeZ
            // footprint.
            foreach (var s in Sorted(template.Sockets)) sockets.Add(new GenSocket(s.Name, s.At.X, s.At.Z, GenSides.Of(s.At.X, s.At.Z, template.SizeX, template.SizeZ)));
            string[] w = Ids(template.Points["lanterns"]);
            // Lantern ids are the wall anchors, and vent ids are used only when the template has
            // no lanterns.
            string[] anchors = w.Length > 0 ? w : Ids(template.Points["vents"]);

            var roll = new List<string>();
            var rolled = new List<string>();
            // rolled collects every slot id and roll collects only the non-optional ones, both in
            // template slot order.
            foreach (LocalSlot slot in template.Slots)
            {
                rolled.Add(slot.Id);
                if (!slot.Optional) roll.Add(slot.Id);
            }
            gen.Add(new GenTemplate(template.Id, DungeonFile.RoomKind(template.Kind), template.SizeX, template.SizeZ, sockets.ToArray(), anchors, roll.ToArray(), rolled.ToArray()));
        }
        return gen;
    }

    /// <summary>Sockets in name order, so the file is the same bytes every run.</summary>
    static List<(string Name, (int X, int Z) At)> Sorted(IReadOnlyDictionary<string, (int X, int Z)> sockets)
    {
        var list = new List<(string, (int, int))>();
        foreach (var s in sockets) list.Add((s.Key, s.Value));
        // An ordinal comparison keeps the order independent of culture.
        list.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
        return list;
    }

    /// <summary>
    /// Returns the point ids in list order.
    /// </summary>
    static string[] Ids(IReadOnlyList<LocalPoint> points)
    {
        var ids = new string[points.Count];
        for (int i = 0; i < ids.Length; i++) ids[i] = points[i].Id;
        return ids;
    }

    // ---- the recipe ----------------------------------------------------------------

    public static GenRecipe ParseRecipe(ReadOnlySpan<byte> utf8)
    {
        var reader = new Utf8JsonReader(utf8);
        using JsonDocument doc = JsonDocument.ParseValue(ref reader);
        JsonElement r = doc.RootElement;
        // Keys rejects unexpected property names but does not enforce presence. A missing required
        // key (version, id, dungeon, attempts, hall, score, floors) throws later from GetProperty.
        Keys(r, "recipe", "version", "id", "note", "dungeon", "prefix", "attempts", "hall", "score", "floors");
        // Only recipe version 1 is accepted.
        if (r.GetProperty("version").GetInt32() != 1) throw new FormatException("recipe version must be 1");
        JsonElement hall = r.GetProperty("hall");
        Keys(hall, "hall", "width", "door", "min", "max", "direct_permille", "loop_min", "loop_max");
        JsonElement score = r.GetProperty("score");
        Keys(score, "score", "max_straight_permille", "min_loops", "max_dead_end_permille");

        var floors = new List<GenFloorRecipe>();
        // Floors keep their array order, which Write later numbers from 1.
        foreach (JsonElement f in r.GetProperty("floors").EnumerateArray())
        {
            Keys(f, "floor", "name", "mechanic", "loops", "shortcut", "path", "sides");
            // When their keys are absent, loops defaults to 0, shortcut to false, and path and
            // sides to empty beat arrays.
            floors.Add(new GenFloorRecipe(Str(f, "name"), Str(f, "mechanic"), Beats(f, "path"), Beats(f, "sides"),
                f.TryGetProperty("loops", out JsonElement l) ? l.GetInt32() : 0,
                f.TryGetProperty("shortcut", out JsonElement sc) && sc.GetBoolean()));
        }

        string id = Str(r, "id"), dungeon = Str(r, "dungeon");
        var hallRules = new GenHallRules(ZoneFile.Mm(hall.GetProperty("width")), ZoneFile.Mm(hall.GetProperty("door")),
            ZoneFile.Mm(hall.GetProperty("min")), ZoneFile.Mm(hall.GetProperty("max")), hall.GetProperty("direct_permille").GetInt32(),
            ZoneFile.Mm(hall.GetProperty("loop_min")), ZoneFile.Mm(hall.GetProperty("loop_max")));
        var scoreRules = new GenScoreRules(score.GetProperty("max_straight_permille").GetInt32(), score.GetProperty("min_loops").GetInt32(), score.GetProperty("max_dead_end_permille").GetInt32());
        int attempts = r.GetProperty("attempts").GetInt32();

        GenFloorRecipe[] floorRecipes = floors.ToArray();
        // The prefix is "f" when the key is absent or holds JSON null.
        string prefix = r.TryGetProperty("prefix", out JsonElement px) ? px.GetString() ?? "f" : "f";
        return new GenRecipe(id, dungeon, hallRules, scoreRules, attempts, floorRecipes, prefix);
    }

    static GenBeat[] Beats(JsonElement floor, string key)
    {
        var beats = new List<GenBeat>();
        // An absent key yields an empty array rather than an error.
        if (!floor.TryGetProperty(key, out JsonElement array)) return beats.ToArray();
        foreach (JsonElement b in array.EnumerateArray())
        {
            Keys(b, "beat", "name", "kind", "templates", "gate", "need", "rosters", "lock", "at");
            var templates = new List<string>();
            // Null entries in the templates list become empty strings.
            if (b.TryGetProperty("templates", out JsonElement t)) foreach (JsonElement x in t.EnumerateArray()) templates.Add(x.GetString() ?? "");

            var rosters = new List<GenRosterSet>();
            if (b.TryGetProperty("rosters", out JsonElement rs))
                foreach (JsonElement set in rs.EnumerateArray())
                {
                    var slots = new List<string>();
                    var names = new List<string>();
                    // Each roster set is a JSON object mapping slot name to roster name, split
                    // into parallel arrays in property order, e.g. {"a":"x","b":"y"} gives slots
                    // [a,b] and names [x,y].
                    foreach (JsonProperty pr in set.EnumerateObject()) { slots.Add(pr.Name); names.Add(pr.Value.GetString() ?? ""); }
                    rosters.Add(new GenRosterSet(slots.ToArray(), names.ToArray()));
                }

            // An absent gate gives GenGate's default value, while a present but unrecognised name
            // throws in Gate.
            GenGate gate = b.TryGetProperty("gate", out JsonElement g) ? Gate(g.GetString() ?? "") : default(GenGate);
            // When their keys are absent, need defaults to 0 and lock and at to null.
            beats.Add(new GenBeat(Str(b, "name"), DungeonFile.RoomKind(Str(b, "kind")), templates.ToArray(), gate,
                b.TryGetProperty("need", out JsonElement need) ? need.GetInt32() : 0, rosters.ToArray(),
                b.TryGetProperty("lock", out JsonElement lk) ? lk.GetString() : null,
                b.TryGetProperty("at", out JsonElement at) ? at.GetString() : null));
        }
        return beats.ToArray();
    }

    /// <summary>
    /// Only these four names parse, and the exception lists them.
    /// </summary>
    static GenGate Gate(string name) => name switch
    {
        "open" => GenGate.Open, "cleared" => GenGate.Cleared, "switches" => GenGate.Switches,
        "carried" => GenGate.Carried,
        _ => throw new FormatException("unknown gate " + name + " (open, cleared, switches, carried)"),
    };

    /// <summary>
    /// Checks names only; types and presence are left to the readers that follow, and what labels
    /// the object in the error.
    /// </summary>
    static void Keys(JsonElement e, string what, params string[] allowed)
    {
        foreach (JsonProperty p in e.EnumerateObject())
            if (Array.IndexOf(allowed, p.Name) < 0) throw new FormatException(what + ": unknown key " + p.Name);
    }

    /// <summary>
    /// A missing key throws from GetProperty, a JSON null throws this FormatException, and a
    /// non-string value throws from GetString.
    /// </summary>
    static string Str(JsonElement e, string key) => e.GetProperty(key).GetString() ?? throw new FormatException(key + " is null");

    // ---- the file ------------------------------------------------------------------

    static readonly int[] OriginMm = { 1024000, 1024000 };

    /// <summary>
    /// Header fields go at the top level, followed by a "dungeon" object holding the floors, rooms
    /// and doors.
    /// </summary>
    public static byte[] Write(GenLayout layout)
    {
        using var s = new MemoryStream();
        using (var w = new Utf8JsonWriter(s, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            Header(w, layout);
            w.WritePropertyName("dungeon");
            w.WriteStartObject();
            w.WriteNumber("version", 1);
            w.WriteString("id", layout.Recipe.DungeonId);
            w.WriteNumber("wall_half_m", M(WallHalfMm));
            w.WriteStartArray("floors");
            // Floors are numbered from 1 in recipe order, and only their name and mechanic are
            // written.
            for (int i = 0; i < layout.Recipe.Floors.Length; i++)
            {
                w.WriteStartObject();
                w.WriteNumber("floor", i + 1);
                w.WriteString("name", layout.Recipe.Floors[i].Name);
                w.WriteString("mechanic", layout.Recipe.Floors[i].Mechanic);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("rooms");
            // Rooms are written in layout order, and each door refers to rooms by name.
            foreach (GenRoom r in layout.Rooms) Room(w, r);
            w.WriteEndArray();
            w.WriteStartArray("doors");
            foreach (GenDoor d in layout.Doors) Door(w, layout, d);
            w.WriteEndArray();
            w.WriteEndObject(); // .dungeon
            w.WriteEndObject();
        }

        // The writer's using block has already ended, so its output is flushed into s before the
        // newline is appended and the bytes are copied out.
        s.WriteByte((byte)'\n');
        return s.ToArray();
    }

    static void Header(Utf8JsonWriter w, GenLayout layout)
    {
        // The hull starts from the first room and widens to cover every room box, so an empty room
        // list throws here.
        GenRect hull = layout.Rooms[0].Box;
        foreach (GenRoom r in layout.Rooms) hull = new GenRect(Math.Min(hull.MinX, r.Box.MinX), Math.Min(hull.MinZ, r.Box.MinZ), Math.Max(hull.MaxX, r.Box.MaxX), Math.Max(hull.MaxZ, r.Box.MaxZ));
        GenRect start = layout.Rooms[0].Box;
        // This is the vertical middle of the first room. For example, MinZ 10000 and Depth 8000
        // give 14000, and with MinX 4000 that writes spawn_m [9, 14] and hearth_m [7, 14].
        int midZ = start.MinZ + start.Depth / 2;

        w.WriteNumber("version", HeaderVersion);
        w.WriteString("generated_by", $"the dungeon generator (dungeon-generator.md): recipe {layout.Recipe.Id}, " +
            $"generator v1, seed {layout.Seed}, attempt {layout.Attempt} (./hg dungeon gen)");
        w.WriteStartArray("origin_mm"); foreach (int c in OriginMm) w.WriteNumberValue(c); w.WriteEndArray();
        w.WriteStartObject("bounds_m");
        // The bounds reach 2 m past the hull on every side.
        Pair(w, "min", hull.MinX - BoundsMarginMm, hull.MinZ - BoundsMarginMm);
        Pair(w, "max", hull.MaxX + BoundsMarginMm, hull.MaxZ + BoundsMarginMm);
        w.WriteEndObject();
        Pair(w, "spawn_m", start.MinX + SpawnInMm, midZ);
        Pair(w, "hearth_m", start.MinX + HearthInMm, midZ);
        w.WriteNumber("respawn_radius_m", M(RespawnRadiusMm));
        w.WriteStartArray("colliders"); w.WriteEndArray();
    }

    static void Room(Utf8JsonWriter w, GenRoom r)
    {
        w.WriteStartObject();
        w.WriteString("id", r.Name);
        w.WriteNumber("floor", r.Floor);
        // A template room is placed by its box's min corner and may carry rosters, while a room
        // without a template writes its kind and both box corners.
        if (r.Template is not null)
        {
            w.WriteString("template", r.Template);
            Pair(w, "at", r.Box.MinX, r.Box.MinZ);
            // Slots and Rosters are parallel arrays that become property names and values.
            if (r.Rosters is { } roster) { w.WriteStartObject("rosters"); for (int i = 0; i < roster.Slots.Length; i++) w.WriteString(roster.Slots[i], roster.Rosters[i]); w.WriteEndObject(); }
        }
        else
        {
            w.WriteString("kind", Kind(r.Kind));
            Pair(w, "min", r.Box.MinX, r.Box.MinZ);
            Pair(w, "max", r.Box.MaxX, r.Box.MaxZ);
        }
        w.WriteEndObject();
    }

    static void Door(Utf8JsonWriter w, GenLayout layout, GenDoor d)
    {
        w.WriteStartObject();
        w.WriteString("id", d.Name);
        w.WriteStartArray("rooms");
        // A and B are indices into layout.Rooms, and the file stores the rooms' names instead.
        w.WriteStringValue(layout.Rooms[d.A].Name);
        w.WriteStringValue(layout.Rooms[d.B].Name);
        w.WriteEndArray();
        Pair(w, "p", d.X, d.Z);
        w.WriteNumber("width", M(d.WidthMm));
        // Cleared lists its slots from Links, switches writes need only when it is nonzero,
        // carried always names "brand", oneway takes its from room from the first link, and any
        // other rule is written as open.
        switch (d.Rule)
        {
            case GenGate.Cleared: w.WriteString("rule", "cleared"); Names(w, "slots", d.Links); break;
            case GenGate.Switches: w.WriteString("rule", "switches"); Names(w, "switches", d.Links); if (d.Need != 0) w.WriteNumber("need", d.Need); break;
            case GenGate.Carried: w.WriteString("rule", "carried"); w.WriteString("carried", "brand"); break;
            case GenGate.OneWay: w.WriteString("rule", "oneway"); w.WriteString("from", d.Links[0]); break;
            default: w.WriteString("rule", "open"); break;
        }
        w.WriteEndObject();
    }

    static void Names(Utf8JsonWriter w, string key, string[] names) { w.WriteStartArray(key); foreach (string n in names) w.WriteStringValue(n); w.WriteEndArray(); }
    /// <summary>
    /// Writes [x, z] as a two-number array in metres.
    /// </summary>
    static void Pair(Utf8JsonWriter w, string key, int xMm, int zMm) { w.WriteStartArray(key); w.WriteNumberValue(M(xMm)); w.WriteNumberValue(M(zMm)); w.WriteEndArray(); }

    /// <summary>Millimetres as metres.</summary>
    static decimal M(int mm) => mm / 1000m;

    /// <summary>What <see cref="DungeonFile"/> reads a kind as: its own spelling, lower-cased.</summary>
    static string Kind(Calrivan.World.Ports.DungeonRoomKind kind) => kind.ToString().ToLowerInvariant();
}


/// <summary>One dungeon pickup's state on the wire.</summary>
public struct DungeonPointWire : IEquatable<DungeonPointWire>
{
    /// <summary>
    /// The state is a single byte, and Id travels separately and is passed to ReadState.
    /// </summary>
    public const int StateSize = 1;

    public uint Id;
    /// <summary>Bit 0 on, bits 1..3 kind, bit 4 rotted, bit 5 held.</summary>
    public byte Bits;
    public readonly bool On => (Bits & 1) != 0;
    public readonly bool Rotted => (Bits & 0x10) != 0;
    public readonly bool Held => (Bits & 0x20) != 0;
    /// <summary>
    /// Bits 1 to 3 give kinds 0 to 7.
    /// </summary>
    public readonly byte Kind => (byte)((Bits >> 1) & 7);

    /// <summary>
    /// Kind is masked to three bits, so 9 is packed as 1. For example, kind 5 with on and held
    /// packs (5&lt;&lt;1)|1|0x20 = 43.
    /// </summary>
    public static DungeonPointWire Of(uint id, byte kind, bool on, bool rotted = false, bool held = false) =>
        new() { Id = id, Bits = (byte)(((kind & 7) << 1) | (on ? 1 : 0) | (rotted ? 0x10 : 0) | (held ? 0x20 : 0)) };

    /// <summary>
    /// dest must hold at least one byte.
    /// </summary>
    public readonly int WriteState(Span<byte> dest)
    {
        dest[0] = Bits;
        return StateSize;
    }

    public static DungeonPointWire ReadState(uint id, ReadOnlySpan<byte> state)
    {
        // Any length other than one byte is rejected.
        if (state.Length != StateSize) throw new FormatException("dungeon point state size");
        return new() { Id = id, Bits = state[0] };
    }

    public readonly bool Equals(DungeonPointWire o) => Id == o.Id && Bits == o.Bits;
    public override readonly bool Equals(object? obj) => obj is DungeonPointWire o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(Id, Bits);
}

/// <summary>One dungeon door's state on the wire: its extent and the growing, open and portal bits.</summary>
public struct DungeonDoorWire : IEquatable<DungeonDoorWire>
{
    /// <summary>
    /// The state is a 16-bit word with the extent in bits 0 to 10, portal in bit 13, growing in bit
    /// 14 and open in bit 15.
    /// </summary>
    public const int StateSize = 2;

    public uint Id;
    public ushort Bits;
    /// <summary>
    /// Eleven bits can hold 0 to 2047, but ReadState accepts at most 1000.
    /// </summary>
    public readonly int Extent => Bits & 0x7FF;
    public readonly bool Growing => (Bits & (1 << 14)) != 0;
    public readonly bool Open => (Bits & (1 << 15)) != 0;
    public readonly bool Portal => (Bits & (1 << 13)) != 0;

    /// <summary>
    /// Extent is masked to 11 bits, so 2048 packs as 0. For example, extent 600 with growing and
    /// open gives 0x258|0x4000|0x8000 = 0xC258.
    /// </summary>
    public static DungeonDoorWire Of(uint id, int extent, bool growing, bool open, bool portal = false) => new()
    { Id = id, Bits = (ushort)((extent & 0x7FF) | (growing ? 1 << 14 : 0) | (open ? 1 << 15 : 0) | (portal ? 1 << 13 : 0)) };

    public readonly int WriteState(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U16(Bits);
        return w.Position;
    }

    public static DungeonDoorWire ReadState(uint id, ReadOnlySpan<byte> state)
    {
        if (state.Length != StateSize) throw new FormatException("dungeon door state size");
        var r = new WireReader(state);
        var wire = new DungeonDoorWire { Id = id, Bits = r.U16() };
        // Decoding rejects any extent above 1000.
        if (wire.Extent > 1000) throw new FormatException("dungeon root extent");
        return wire;
    }

    public readonly bool Equals(DungeonDoorWire o) => Id == o.Id && Bits == o.Bits;
    public override readonly bool Equals(object? obj) => obj is DungeonDoorWire o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(Id, Bits);
}

/// <summary>One boss's fight, carried on its entity: the meter, and whether its area is up.</summary>
public struct DungeonBossWire : IEquatable<DungeonBossWire>
{
    /// <summary>
    /// The state is 16 bytes, written in this order: meter, flags, X, Y, radius and end tick.
    /// </summary>
    public const int StateSize = 1 + 1 + 4 + 4 + 2 + 4;
    /// <summary>Bit 0 of <see cref="Flags"/>: the area is up at this boss.</summary>
    public const byte AreaActive = 1;

    public uint Entity;
    public byte Meter;            // 0..100
    public byte Flags;
    public int X, Y;
    public ushort RadiusMm;
    public uint EndTick;

    public readonly bool Area => (Flags & AreaActive) != 0;

    public readonly int WriteState(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8(Meter);
        w.U8(Flags);
        // The uint casts keep the bit pattern, so negative coordinates round-trip through the
        // (int) casts in ReadState.
        w.U32((uint)X);
        w.U32((uint)Y);
        w.U16(RadiusMm);
        w.U32(EndTick);
        return w.Position;
    }

    public static DungeonBossWire ReadState(uint entity, ReadOnlySpan<byte> state)
    {
        // Any length other than exactly 16 bytes is rejected before any field is read.
        if (state.Length != StateSize) throw new FormatException("dungeon boss state size");
        var r = new WireReader(state);
        var wire = new DungeonBossWire
        {
            Entity = entity, Meter = r.U8(), Flags = r.U8(),
            X = (int)r.U32(), Y = (int)r.U32(), RadiusMm = r.U16(), EndTick = r.U32(),
        };
        // A meter above 100 is rejected, while Flags, position, radius and tick are accepted as
        // read.
        if (wire.Meter > 100) throw new FormatException("dungeon boss meter");
        return wire;
    }

    /// <summary>
    /// Every field counts, including Entity, so two bosses with identical fight state are still
    /// unequal.
    /// </summary>
    public readonly bool Equals(DungeonBossWire o) => Entity == o.Entity && Meter == o.Meter && Flags == o.Flags
        && X == o.X && Y == o.Y && RadiusMm == o.RadiusMm && EndTick == o.EndTick;
    public override readonly bool Equals(object? obj) => obj is DungeonBossWire o && Equals(o);
    public override readonly int GetHashCode() => HashCode.Combine(Entity, Meter, Flags, X, Y, RadiusMm, EndTick);
}
