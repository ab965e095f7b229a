/*
 * Reads one descent arena from a JSON element and checks it against its template room. Read
 * rejects unknown keys and resolves the room. It then parses slots, marks (hold, lights, stairs,
 * fires), cover props and an optional reach rectangle, and builds the DescentArena. Each position
 * goes through Inside, so every point must lie strictly within the room. Read then rejects
 * repeated slot ids. Only after construction does CheckCover run, because it reads the built
 * arena's shape, marks and slots. Every rejection is a FormatException, and most of them name the
 * arena id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Calrivan.World.DungeonGen;

namespace Calrivan.Protocol;

internal static class ArenaReader
{
    // Least clearance between a cover prop and the walls, doorways, marks, points and slots.
    internal const int CoverWallGapMm = 1000;
    /// <summary>
    /// Clearances passed to ArenaCover.Clear. For a cylinder, the point must sit at least radius
    /// plus this far from the centre. For a box, it must sit this far from the nearest box edge.
    /// Stairs and fires both use CoverStairMm.
    /// </summary>
    internal const int CoverSocketMm = 3000;
    internal const int CoverHoldMm = 2200;
    internal const int CoverLightMm = 1300;
    internal const int CoverPointMm = 1400;
    internal const int CoverSlotMm = 1500;
    internal const int CoverStairMm = 1000;

    /// <summary>
    /// An absent "cover" key yields an empty list. An "r" value makes a cylinder. Otherwise "half"
    /// gives the box half-extents, and an optional "rot" of 90 swaps them: half [2, 1] at 90
    /// becomes HalfX from 1 and HalfZ from 2.
    /// </summary>
    private static List<ArenaCover> Cover(JsonElement e, RoomTemplate room, string id)
    {
        var cover = new List<ArenaCover>();
        if (!e.TryGetProperty("cover", out var arr))
            return cover;
        foreach (var c in arr.EnumerateArray())
        {
            var (x, z) = Inside(c.GetProperty("p"), room, id);
            var look = Str(c, "look");
            var tall = c.GetProperty("tall").GetBoolean();
            if (c.TryGetProperty("r", out var r))
                cover.Add(new ArenaCover(look, x, z, ZoneFile.Mm(r), 0, 0, tall));
            else
            {
                var h = c.GetProperty("half");
                int hx = ZoneFile.Mm(h[0]), hz = ZoneFile.Mm(h[1]);
                var turn = c.TryGetProperty("rot", out var rot) ? rot.GetInt32() : 0;
                if (turn is not (0 or 90))
                    throw new FormatException($"descent arena '{id}': cover {look} turns {turn}, not 0 or 90");
                cover.Add(turn == 90 ? new ArenaCover(look, x, z, 0, hz, hx, tall)
                                     : new ArenaCover(look, x, z, 0, hx, hz, tall));
            }
            // Half gives (R, R) for a cylinder. A zero or negative "r" is not IsCircle, so it
            // falls back to the box halves of 0 and is rejected here as well.
            if (cover[^1].Half is { Item1: <= 0 } or { Item2: <= 0 })
                throw new FormatException($"descent arena '{id}': cover {look} has no size");
        }
        return cover;
    }

    private static void CheckCover(DescentArena a)
    {
        var room = a.Room;
        foreach (var cover in a.Cover)
        {
            var (hx, hz) = cover.Half;
            string? hit = null;
            // Uses the Half extents as a bounding box. With room SizeX 10000, a prop at X 1500
            // with hx 600 leaves 900 to the wall, which is under 1000, so it hits "a wall".
            if (cover.X - hx < CoverWallGapMm || room.SizeX - cover.X - hx < CoverWallGapMm
                || cover.Z - hz < CoverWallGapMm || room.SizeZ - cover.Z - hz < CoverWallGapMm)
                hit = "a wall";
            // Every later loop still runs, but only the first obstacle found is kept. That makes
            // the reported name follow this order: wall, doorway, mark, room point, template slot,
            // arena slot.
            foreach (var s in a.Shape().Sockets)
            {
                var onIt = !cover.Clear(s.X, s.Z, CoverSocketMm);
                if (onIt && hit is null)
                    hit = "doorway " + s.Name;
            }
            foreach (var m in a.Marks)
            {
                // Hold and Light have their own clearances; every other kind, Stair and Fire
                // alike, takes CoverStairMm.
                int kMm = m.Kind switch { LevelMarkKind.Hold => CoverHoldMm, LevelMarkKind.Light => CoverLightMm, _ => CoverStairMm };
                var tread = !cover.Clear(m.X, m.Z, kMm);
                if (tread && hit is null)
                    hit = "its " + m.Kind.ToString().ToLowerInvariant() + " mark";
            }
            foreach (var key in DungeonTemplates.PointKeys)
                foreach (var p in room.Points[key])
                {
                    var tread = !cover.Clear(p.X, p.Z, CoverPointMm);
                    if (tread && hit is null)
                        hit = "its " + p.Id;
                }
            foreach (var sl in room.Slots)
            {
                var mark = !cover.Clear(sl.X, sl.Z, CoverSlotMm);
                if (mark && hit is null)
                    hit = "slot " + sl.Id;
            }
            // Arena slots are checked apart from the template's own room.Slots above, with the
            // same clearance.
            foreach (var sl in a.Slots)
            {
                var mark = !cover.Clear(sl.X, sl.Z, CoverSlotMm);
                if (mark && hit is null)
                    hit = "slot " + sl.Id;
            }
            if (hit is not null)
                throw new FormatException(FormattableString.Invariant(
                    $"descent arena '{a.Id}': cover {cover.Look} at ({cover.X}, {cover.Z}) mm is too near {hit}"));
        }
    }

    /// <summary>
    /// The id is read first so that an unknown-key error can name the arena. Str throws if "id" is
    /// null or empty.
    /// </summary>
    public static DescentArena Read(JsonElement e, DungeonTemplates templates)
    {
        var id = Str(e, "id");
        foreach (var p in e.EnumerateObject())
            if (Array.IndexOf(Keys, p.Name) < 0)
                throw new FormatException($"descent arena '{id}': unknown key {p.Name}");
        var room = templates[Str(e, "template")];
        var slots = new List<ArenaSlot>();
        if (e.TryGetProperty("slots", out var arr))
            foreach (var s in arr.EnumerateArray())
            {
                var (x, z) = Inside(s.GetProperty("p"), room, id);
                var kind = Str(s, "kind");
                // The value SlotKind returns is discarded; the slot keeps the raw kind string.
                DungeonFile.SlotKind(kind);
                slots.Add(new ArenaSlot(Str(s, "id"), kind, x, z, ZoneFile.Mm(s.GetProperty("radius"))));
            }
        var marks = new List<ArenaMark>();
        // Marks are added in the order hold, lights, stair, stair_b, fires. Both "stair" and
        // "stair_b" become Stair marks.
        if (e.TryGetProperty("hold", out var hold))
            marks.Add(Mark(LevelMarkKind.Hold, hold, room, id));
        if (e.TryGetProperty("lights", out var lights))
            foreach (var p in lights.EnumerateArray())
                marks.Add(Mark(LevelMarkKind.Light, p, room, id));
        if (e.TryGetProperty("stair", out var stair))
            marks.Add(Mark(LevelMarkKind.Stair, stair, room, id));
        if (e.TryGetProperty("stair_b", out var stairB))
            marks.Add(Mark(LevelMarkKind.Stair, stairB, room, id));
        if (e.TryGetProperty("fires", out var fires))
            foreach (var p in fires.EnumerateArray())
                marks.Add(Mark(LevelMarkKind.Fire, p, room, id));
        var a = new DescentArena
        {
            Id = id,
            Role = RoleOf(Str(e, "role"), id),
            Template = room.Id,
            Art = Str(e, "art"),
            From = e.TryGetProperty("from", out var from) ? from.GetString() ?? "" : "",
            Slots = slots,
            Marks = marks,
            Room = room,
            Cover = Cover(e, room, id),
            Reach = ReachOf(e, id),
        };
        // Each id from SlotIds may appear once; the first repeat throws.
        var seen = new List<string>();
        foreach (var s in a.SlotIds())
        {
            if (seen.Contains(s))
                throw new FormatException($"descent arena '{id}': slot '{s}' is named twice");
            seen.Add(s);
        }
        // Cover checking must follow construction, because it calls a.Shape() and reads a.Marks
        // and a.Slots.
        CheckCover(a);
        return a;
    }

    /// <summary>
    /// An absent "reach" gives null. Otherwise its four values pass through ZoneFile.Mm into a
    /// GenRect, which is rejected when its width or depth is zero or negative.
    /// </summary>
    private static GenRect? ReachOf(JsonElement e, string id)
    {
        if (!e.TryGetProperty("reach", out var r))
            return null;
        var rect = new GenRect(ZoneFile.Mm(r[0]), ZoneFile.Mm(r[1]), ZoneFile.Mm(r[2]), ZoneFile.Mm(r[3]));
        if (rect.Width <= 0 || rect.Depth <= 0)
            throw new FormatException($"descent arena '{id}': reach {r} is empty");
        return rect;
    }

    /// <summary>
    /// File role names are the enum's, in lower case.
    /// </summary>
    private static ArenaRole RoleOf(string role, string id) => role switch
    {
        "arena" => ArenaRole.Arena,
        "landing" => ArenaRole.Landing,
        "stair" => ArenaRole.Stair,
        "boss" => ArenaRole.Boss,
        _ => throw new FormatException($"descent arena '{id}': unknown role {role} (arena, landing, stair, boss)")
    };

    /// <summary>
    /// The only top-level keys Read allows. "note" is accepted but never read.
    /// </summary>
    private static readonly string[] Keys =
        { "id", "role", "template", "art", "from", "note", "slots", "hold", "lights", "stair", "stair_b", "cover", "fires", "reach" };

    private static ArenaMark Mark(LevelMarkKind kind, JsonElement p, RoomTemplate room, string id)
    {
        var (x, z) = Inside(p, room, id);
        return new ArenaMark(kind, x, z);
    }

    /// <summary>
    /// Edges count as outside: x = 0 or x = SizeX is rejected, as is the same on z.
    /// </summary>
    private static (int X, int Z) Inside(JsonElement p, RoomTemplate room, string id)
    {
        int x = ZoneFile.Mm(p[0]), z = ZoneFile.Mm(p[1]);
        if (x <= 0 || x >= room.SizeX || z <= 0 || z >= room.SizeZ)
            throw new FormatException($"descent arena '{id}': ({p}) lies outside its room");
        return (x, z);
    }

    /// <summary>
    /// A null or empty string throws a FormatException, whose message carries the key but not the
    /// arena id.
    /// </summary>
    private static string Str(JsonElement e, string key)
    {
        var v = e.GetProperty(key).GetString();
        return v is { Length: > 0 } ? v : throw new FormatException($"descent arena: {key} is empty");
    }
}
