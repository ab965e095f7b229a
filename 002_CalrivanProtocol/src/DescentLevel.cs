using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Obririx.Sim.Kernel;
using Calrivan.World;
using Calrivan.World.DungeonGen;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// One descent level, assembled.
///
/// The level is a few arenas laid end to end. Each one names
/// where its own sockets are, in its own file; the level only has to put them
/// together. This class does that joining twice: once to write a
/// <see cref="DungeonFile"/> the renderer draws, once to know where the marks,
/// the doors and the stairs ended up — for the server's use. Both come from the
/// same pieces, so they cannot disagree about where a room is.
///
/// All millimetres; nothing in here passes through a float. The file format is
/// metres, and a room a centimetre out would show a seam or a doorway that does
/// not meet the room it opens onto — so every conversion to metres is exact
/// (millimetres over a thousand, both integers) and lives at the one write site.
///
/// Lives in Calrivan.Protocol beside <see cref="RunLevelPacket"/> because the level-file
/// grammar lives here too, and the wire names (<c>brand_hearths</c>, the
/// <c>"stair"</c> exit kind) have to line up with it exactly.
/// </summary>
public sealed partial class DescentLevel
{
    /// <summary>Offset from the level's own coordinates to the server's.</summary>
    public const int OriginMm = 1_024_000;

    /// <summary>The exit kind the stair down is written with.</summary>
    public const string StairExit = "stair";

    /// <summary>
    /// Derived from a fixed key, so every descent level shares this one zone id.
    /// </summary>
    public static readonly uint ZoneId = ContentId.Hash("descent:level");

    const int BoundsMarginMm = 2000;
    const int HearthOffsetMm = 2000;
    const int RespawnRadiusMm = 2000;

    /// <summary>
    /// Written as wall_half_m: 250 mm becomes 0.25.
    /// </summary>
    const int WallHalfMm = 250;
    const string MiniBossKind = "miniboss", BossKind = "boss";
    /// <summary>
    /// Inset pulls a door slot back from its socket into the room. The radii are written with each
    /// objective slot: 1.0 m for doors, 1.5 m for marks, 2.0 m for routes.
    /// </summary>
    public const int DoorSlotInsetMm = 2500, DoorSlotRadiusMm = 1000, MarkSlotRadiusMm = 1500, RouteSlotRadiusMm = 2000;
    public required DungeonFile File { get; init; }
    /// <summary>The contributing arenas that yielded Dungeon.Slots, in the same order (for per-slot id recovery).</summary>
    internal IReadOnlyList<ArenaSlotAt> ArenaSlots { get; private init; } = Array.Empty<ArenaSlotAt>();
    public required IReadOnlyList<LevelPiece> Pieces { get; init; }
    public required IReadOnlyList<string> Rooms { get; init; }
    public required IReadOnlyList<LevelMark> Marks { get; init; }
    public required uint Stair { get; init; }
    public required IReadOnlyList<ObjectiveSlot> MarkSlots { get; init; }
    public required IReadOnlyList<ObjectiveSlot> DoorSlots { get; init; }
    public required IReadOnlyList<ObjectiveSlot> RouteSlots { get; init; }
    public CampArea? Landing { get; init; }
    public required IReadOnlyList<ObjectivePoint> Stairs { get; init; }

    /// <summary>
    /// From a packet the server has already built.
    /// </summary>
    public static DescentLevel Build(in RunLevelPacket packet, DescentArenas arenas)
    {
        // Order follows the packet, and that order decides which rooms are joined: each piece
        // meets only the next one.
        var pieces = new List<LevelPiece>(packet.Count);
        for (var i = 0; i < packet.Count; i++)
        {
            var p = packet.Pieces[i];
            // An arena hash the catalogue does not know stops the whole level rather than leaving
            // a gap in the chain.
            var def = arenas.ByHash(p.Arena)
                   ?? throw new FormatException($"descent level: no arena {p.Arena:x8}");
            pieces.Add(new LevelPiece(def.Id, def.Role, p.XMm, p.ZMm));
        }
        return Build(pieces, arenas);
    }

    /// <summary>
    /// From pieces in chain order: the level file is written and read back, and the marks, slots,
    /// stairs and landing are given where they landed, in the server's coordinates. Each room is
    /// named by its arena and its place in the chain, so an arena used twice stays two rooms.
    /// </summary>
    public static DescentLevel Build(IReadOnlyList<LevelPiece> pieces, DescentArenas arenas)
    {
        var defs = new DescentArena[pieces.Count];
        var rooms = new string[pieces.Count];
        for (var i = 0; i < pieces.Count; i++)
        {
            defs[i] = arenas[pieces[i].Arena];
            rooms[i] = Inv($"{pieces[i].Arena}_{i}");
        }
        var (markSlots, doorSlots) = ObjectiveSlots(pieces, defs, rooms);
        var routeSlots = RouteSlotsOf(pieces, defs, rooms);
        var file = DungeonFile.Parse(Write(pieces, defs, rooms, arenas, markSlots, doorSlots, routeSlots), () => arenas.Templates);
        var marks = PlaceMarks(pieces, defs);
        var last = pieces.Count - 1;
        // The stair marks of the last piece, the first of them the exit WriteStair writes.
        var stairs = marks.Where(m => m.Kind == LevelMarkKind.Stair && m.Piece == last)
            .Select(m => new ObjectivePoint(m.X, m.Y)).ToList();
        var landing = pieces.Select((p, i) => (p, i)).FirstOrDefault(x => x.p.Role == ArenaRole.Landing);
        return new DescentLevel
        {
            File = file,
            ArenaSlots = ArenaSlotsOf(file, defs, rooms),
            Pieces = pieces,
            Rooms = rooms,
            Marks = marks,
            Stair = stairs.Count > 0 ? ContentId.Hash(rooms[last] + "_down") : 0,
            MarkSlots = Server(markSlots),
            DoorSlots = Server(doorSlots),
            RouteSlots = Server(routeSlots),
            Landing = landing.p.Arena is null ? null : new CampArea(
                OriginMm + landing.p.XMm, OriginMm - (landing.p.ZMm + defs[landing.i].Room.SizeZ),
                OriginMm + landing.p.XMm + defs[landing.i].Room.SizeX, OriginMm - landing.p.ZMm),
            Stairs = stairs,
        };
    }

    /// <summary>
    /// Positions here are level millimetres, the piece offset plus the mark or socket. The server's
    /// origin and axis flip are not applied.
    /// </summary>
    static (List<ObjectiveSlot> Marks, List<ObjectiveSlot> Doors)
        ObjectiveSlots(IReadOnlyList<LevelPiece> pieces, DescentArena[] defs, string[] rooms)
    {
        var marks = new List<ObjectiveSlot>();
        var doors = new List<ObjectiveSlot>();
        for (var i = 0; i < pieces.Count; i++)
        {
            // Only encounter rooms get mark and door slots; other roles contribute none.
            if (pieces[i].Role != ArenaRole.Arena) continue;

            // Counts only Light marks, so names run mark0, mark1 … within each room, whatever
            // other marks lie between them.
            int markNo = 0;
            foreach (var mark in defs[i].Marks)
                if (mark.Kind == LevelMarkKind.Light)
                    marks.Add(new(i, Inv($"{rooms[i]}_mark{markNo++}"), pieces[i].XMm + mark.X, pieces[i].ZMm + mark.Z));

            for (var side = 0; side < 2; side++)
            {
                // Side 0 is the previous piece and side 1 the next. The first and last pieces skip
                // the side that has no neighbour.
                var neighbourIndex = side == 0 ? i - 1 : i + 1;
                if (neighbourIndex < 0 || neighbourIndex >= pieces.Count) continue;
                var neighbour = defs[neighbourIndex];
                var shape = defs[i].Shape();
                // The earlier piece is always passed first, as Doors does, so both pick the same
                // socket pair. This room's socket is Item1 when it is the earlier one and Item2
                // otherwise.
                var meeting = side != 0
                    ? Meeting(pieces[i], shape, pieces[neighbourIndex], neighbour.Shape())
                    : Meeting(pieces[neighbourIndex], neighbour.Shape(), pieces[i], shape);
                var sharedSocket = side != 0 ? meeting?.Item1 : meeting?.Item2;

                foreach (var socket in shape.Sockets)
                {
                    if (socket.Name != sharedSocket) continue;
                    // Steps DoorSlotInsetMm against the socket side's direction. For example, with
                    // Dx = 1 and socket X = 12000, the slot lands at X = 9500.
                    var x = socket.X - GenSides.Dx(socket.Side) * DoorSlotInsetMm;
                    var z = socket.Z - GenSides.Dz(socket.Side) * DoorSlotInsetMm;
                    // Named by side, so a room's door slots are door0 toward the previous room and
                    // door1 toward the next.
                    doors.Add(new(i, Inv($"{rooms[i]}_door{side}"), pieces[i].XMm + x, pieces[i].ZMm + z));
                }
            }
        }

        return (marks, doors);
    }

    static List<ObjectiveSlot> RouteSlotsOf(
        IReadOnlyList<LevelPiece> pieces, DescentArena[] defs, string[] rooms)
    {
        var routes = new List<ObjectiveSlot>();
        for (var i = 0; i < pieces.Count; i++)
        {
            if (pieces[i].Role != ArenaRole.Arena) continue;
            foreach (var mark in defs[i].Marks)
                if (mark.Kind == LevelMarkKind.Hold)
                    routes.Add(new(i, Inv($"{rooms[i]}_route"), pieces[i].XMm + mark.X, pieces[i].ZMm + mark.Z));
        }
        return routes;
    }

    /// <summary>
    /// Same transform as PlaceMarks: X is shifted by OriginMm and Y is mirrored about it. For
    /// example, X 5000 becomes 1029000 and Y 3000 becomes 1021000.
    /// </summary>
    static List<ObjectiveSlot> Server(List<ObjectiveSlot> slots) => slots.ConvertAll(s =>
    {
        s.X = OriginMm + s.X;
        s.Y = OriginMm - s.Y;
        return s;
    });

    /// <summary>
    /// Invariant culture keeps the numbers in slot and fire names free of locale formatting.
    /// </summary>
    static string Inv(FormattableString s) => FormattableString.Invariant(s);

    static List<LevelMark> PlaceMarks(IReadOnlyList<LevelPiece> pieces, DescentArena[] defs)
    {
        var marks = new List<LevelMark>();
        for (var i = 0; i < pieces.Count; i++)
            foreach (var m in defs[i].Marks)
                marks.Add(new(m.Kind, i, OriginMm + pieces[i].XMm + m.X, OriginMm - (pieces[i].ZMm + m.Z)));
        return marks;
    }

    /// <summary>
    /// The contributing room of each slot in the level file, in file order — the same
    /// order the writer emits slots and the parser materialises them, so slot N's room
    /// index is <c>ArenaSlotsOf(...)[N]</c>. Built from the same roster the writer walks,
    /// so it cannot disagree with where the slot actually is.
    /// </summary>
    static List<ArenaSlotAt> ArenaSlotsOf(DungeonFile file, DescentArena[] defs, string[] rooms)
    {
        var list = new List<ArenaSlotAt>();
        for (var i = 0; i < defs.Length; i++)
            foreach (var id in defs[i].SlotIds())
            {
                // Built the same way Slots writes arena slot ids, so the name lookup finds the
                // slot this room wrote.
                var slotName = rooms[i] + "_" + id;
                var s = file.Dungeon.Slots[file.Slot(slotName)];
                list.Add(new ArenaSlotAt(i, slotName, s.Kind, s.X, s.Y));
            }
        return list;
    }

    static byte[] Write(
        IReadOnlyList<LevelPiece> pieces, DescentArena[] defs, string[] rooms, DescentArenas arenas,
        List<ObjectiveSlot> markSlots, List<ObjectiveSlot> doorSlots, List<ObjectiveSlot> routeSlots)
    {
        using var ms = new MemoryStream();
        using var json = new Utf8JsonWriter(ms);

        json.WriteStartObject();

        Header(json, pieces, defs);

        json.WritePropertyName("dungeon");
        json.WriteStartObject();
        json.WriteNumber("version", 1);
        json.WriteString("id", arenas.Biome);
        // The top-level version (2) and this dungeon version (1) are separate fields.
        json.WriteNumber("wall_half_m", M(WallHalfMm));

        json.WriteStartArray("floors");
        json.WriteStartObject();
        json.WriteNumber("floor", 1);
        json.WriteString("name", "descent level");
        json.WriteString("mechanic", "arenas");
        json.WriteEndObject();
        json.WriteEndArray();

        json.WriteStartArray("rooms");
        for (var i = 0; i < pieces.Count; i++)
        {
            json.WriteStartObject();
            json.WriteString("id", rooms[i]);
            json.WriteNumber("floor", 1);
            json.WriteString("template", defs[i].Template);
            // Only encounter rooms whose kind is miniboss or boss are tagged "pack"; other rooms
            // carry no kind.
            if (pieces[i].Role == ArenaRole.Arena
                && defs[i].Room.Kind is MiniBossKind or BossKind)
                json.WriteString("kind", "pack");
            Pair(json, "at", pieces[i].XMm, pieces[i].ZMm);
            json.WriteEndObject();
        }
        json.WriteEndArray();

        // Doors throws when two neighbours have no meeting sockets, so a level that does not join
        // writes nothing.
        Doors(json, pieces, defs, rooms, arenas.DoorWidthMm);
        Slots(json, pieces, defs, rooms, markSlots, doorSlots, routeSlots);
        WriteStair(json, pieces, defs, rooms);
        WriteFires(json, pieces, defs, rooms);

        json.WriteEndObject();   // dungeon
        json.WriteEndObject();   // root
        json.Flush();            // Utf8JsonWriter buffers into ms; flush before ms.ToArray().
        return ms.ToArray();
    }

    static void Header(
        Utf8JsonWriter w, IReadOnlyList<LevelPiece> pieces, DescentArena[] defs)
    {
        // The bounding box and the spawn both want the level's own extent,
        // so the box covers every arena's footprint.
        var minX = int.MaxValue; var minZ = int.MaxValue;
        var maxX = int.MinValue; var maxZ = int.MinValue;
        for (var i = 0; i < pieces.Count; i++)
        {
            // Min takes the piece origin and max adds the room size, so each footprint is taken to
            // extend from its origin toward +X and +Z.
            minX = Math.Min(minX, pieces[i].XMm); minZ = Math.Min(minZ, pieces[i].ZMm);
            maxX = Math.Max(maxX, pieces[i].XMm + defs[i].Room.SizeX);
            maxZ = Math.Max(maxZ, pieces[i].ZMm + defs[i].Room.SizeZ);
        }
        // Spawn is the centre of the first room. An empty piece list throws here.
        var p = pieces[0];
        // Integer halving: a SizeX of 15001 gives 7500.
        var spawnX = p.XMm + defs[0].Room.SizeX / 2;
        var spawnZ = p.ZMm + defs[0].Room.SizeZ / 2;

        w.WriteNumber("version", 2);
        w.WriteString("generated_by", "descent level assembly (descent-arenas.md)");
        w.WriteStartArray("origin_mm");
        w.WriteNumberValue(OriginMm);
        w.WriteNumberValue(OriginMm);
        w.WriteEndArray();
        w.WriteStartObject("bounds_m");
        // A 2 m margin on every side: a min X of 0 mm is written as -2.0.
        Pair(w, "min", minX - BoundsMarginMm, minZ - BoundsMarginMm);
        Pair(w, "max", maxX + BoundsMarginMm, maxZ + BoundsMarginMm);
        w.WriteEndObject();
        Pair(w, "spawn_m", spawnX, spawnZ);
        Pair(w, "hearth_m", spawnX - HearthOffsetMm, spawnZ);   // inside the arena's walls
        w.WriteNumber("respawn_radius_m", M(RespawnRadiusMm));

        // One collider per cover entry, a box or a circle. The arena only
        // says what to put and where; the level is what knows where each
        // arena landed.
        w.WriteStartArray("colliders");
        for (var i = 0; i < pieces.Count; i++)
            foreach (var c in defs[i].Cover)
                Collider(w, in c, pieces[i].XMm + c.X, pieces[i].ZMm + c.Z);
        w.WriteEndArray();
    }

    static void Collider(Utf8JsonWriter w, in ArenaCover c, int xMm, int zMm)
    {
        w.WriteStartObject();
        // A circle writes [x, z, radius]; a box writes [x, z, halfX, halfZ] followed by a constant
        // 0.
        w.WriteStartArray(c.IsCircle ? "circle" : "box");
        w.WriteNumberValue(M(xMm));
        w.WriteNumberValue(M(zMm));
        if (c.IsCircle)
            w.WriteNumberValue(M(c.RadiusMm));
        else
        {
            w.WriteNumberValue(M(c.HalfX));
            w.WriteNumberValue(M(c.HalfZ));
            w.WriteNumberValue(0);
        }
        w.WriteEndArray();
        w.WriteBoolean("tall", c.Tall);
        w.WriteEndObject();
    }

    static void Doors(
        Utf8JsonWriter w, IReadOnlyList<LevelPiece> pieces, DescentArena[] defs, string[] rooms,
        int widthMm)
    {
        w.WriteStartArray("doors");
        // Joins only consecutive pieces: n pieces give n−1 doors, and a single piece gives none.
        for (var i = 0; i + 1 < pieces.Count; i++)
        {
            // The socket each room is joined at is found from the two rooms
            // themselves; nothing downstream is told it, nor its mirror.
            // Every arena names its own sockets, so the socket is whatever each one says and the
            // mirror whatever the pairing finds.
            var m = Meeting(pieces[i], defs[i].Shape(), pieces[i + 1], defs[i + 1].Shape());
            if (m is null)
                throw new FormatException(
                    $"descent level: {rooms[i]} and {rooms[i + 1]} have no sockets that meet");
            var (here, there) = m.Value;

            w.WriteStartObject();
            w.WriteString("id", rooms[i] + "_to_" + rooms[i + 1]);
            w.WriteStartArray("rooms");
            w.WriteStringValue(rooms[i]);
            w.WriteStringValue(rooms[i + 1]);
            w.WriteEndArray();
            w.WriteStartArray("sockets");
            w.WriteStringValue(here);
            w.WriteStringValue(there);
            w.WriteEndArray();
            w.WriteNumber("width", M(widthMm));
            w.WriteString("rule", "open");
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// The pair of socket names where two placed footprints actually meet, one
    /// in each. <see cref="Doors"/> writes that pair and
    /// <see cref="ObjectiveSlots"/> cuts the slot into the door it opens through,
    /// so they cannot disagree about which wall the door is on; neither one goes
    /// back to the data for an answer the other has already given.
    /// </summary>
    public static (string A, string B)? Meeting(LevelPiece pa, ArenaShape a, LevelPiece pb, ArenaShape b)
    {
        // Sockets meet when they face opposite sides and land on the same absolute point. The
        // first match in a's socket order wins, and A always names a socket of pa.
        foreach (var sa in a.Sockets)
            foreach (var sb in b.Sockets)
                if (sb.Side == GenSides.Opposite(sa.Side)
                    && pa.XMm + sa.X == pb.XMm + sb.X
                    && pa.ZMm + sa.Z == pb.ZMm + sb.Z)
                    return (sa.Name, sb.Name);
        return null;
    }

    static void Slots(
        Utf8JsonWriter w, IReadOnlyList<LevelPiece> pieces, DescentArena[] defs, string[] rooms,
        List<ObjectiveSlot> markSlots, List<ObjectiveSlot> doorSlots, List<ObjectiveSlot> routeSlots)
    {
        // Every arena's own slots, positions carried across by the offset the
        // level chose. Ids are prefixed with the room so the names stay unique
        // once several rooms are one dungeon.
        w.WriteStartArray("slots");
        // Arena slots are written before any objective slots, and objective slots keep the order
        // marks, doors, routes.
        for (var i = 0; i < pieces.Count; i++)
            foreach (var s in defs[i].Slots)
            {
                w.WriteStartObject();
                w.WriteString("id", rooms[i] + "_" + s.Id);
                w.WriteString("room", rooms[i]);
                w.WriteString("kind", s.Kind);
                Pair(w, "p", pieces[i].XMm + s.X, pieces[i].ZMm + s.Z);
                w.WriteNumber("radius", M(s.RadiusMm));
                w.WriteEndObject();
            }

        foreach (var s in markSlots) ObjectiveSlotJson(w, s, rooms, MarkSlotRadiusMm);
        foreach (var s in doorSlots) ObjectiveSlotJson(w, s, rooms, DoorSlotRadiusMm);
        foreach (var s in routeSlots) ObjectiveSlotJson(w, s, rooms, RouteSlotRadiusMm);
        w.WriteEndArray();
    }

    static void ObjectiveSlotJson(Utf8JsonWriter w, ObjectiveSlot s, string[] rooms, int radiusMm)
    {
        w.WriteStartObject();
        w.WriteString("id", s.Name);
        w.WriteString("room", rooms[s.Piece]);
        // Every objective slot is written as an optional "trash" slot, whatever produced it.
        w.WriteString("kind", "trash");
        Pair(w, "p", s.X, s.Y);
        w.WriteNumber("radius", M(radiusMm));
        w.WriteBoolean("optional", true);
        w.WriteEndObject();
    }

    static void WriteStair(
        Utf8JsonWriter w, IReadOnlyList<LevelPiece> pieces, DescentArena[] defs, string[] rooms)
    {
        // Only the final piece can hold the stair. A room without a Stair mark leaves exits empty.
        var last = pieces.Count - 1;
        w.WriteStartArray("exits");
        foreach (var m in defs[last].Marks)
        {
            if (m.Kind != LevelMarkKind.Stair) continue;
            w.WriteStartObject();
            w.WriteString("id", rooms[last] + "_down");
            w.WriteString("room", rooms[last]);
            Pair(w, "p", pieces[last].XMm + m.X, pieces[last].ZMm + m.Z);
            w.WriteString("kind", StairExit);
            w.WriteEndObject();
            break;   // one stair to the next floor
        }
        w.WriteEndArray();
    }

    static void WriteFires(
        Utf8JsonWriter w, IReadOnlyList<LevelPiece> pieces, DescentArena[] defs, string[] rooms)
    {
        w.WriteStartArray("brand_hearths");
        for (var i = 0; i < pieces.Count; i++)
        {
            // Fire numbering restarts in each room; names stay unique through the room prefix.
            int n = 0;
            foreach (var m in defs[i].Marks)
            {
                if (m.Kind != LevelMarkKind.Fire) continue;
                w.WriteStartObject();
                w.WriteString("id", Inv($"{rooms[i]}_fire{n++}"));
                w.WriteString("room", rooms[i]);
                Pair(w, "p", pieces[i].XMm + m.X, pieces[i].ZMm + m.Z);
                w.WriteEndObject();
            }
        }
        w.WriteEndArray();
    }

    static void Pair(Utf8JsonWriter w, string key, int xMm, int zMm)
    {
        w.WriteStartArray(key);
        w.WriteNumberValue(M(xMm));
        w.WriteNumberValue(M(zMm));
        w.WriteEndArray();
    }

    /// <summary>
    /// Millimetres as the metres the file speaks. Exact: every millimetre is a
    /// thousandth, and a decimal holds a thousandth without rounding.
    /// </summary>
    static decimal M(int mm) => (decimal)mm / 1000m;
}
