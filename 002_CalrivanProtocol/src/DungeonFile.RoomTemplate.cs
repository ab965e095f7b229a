using System.Text;
using System.Text.Json;
using Calrivan.World;

namespace Calrivan.Protocol;

/// <summary>A graph point in the room-local frame, before it is placed: room-local millimetres on the floor,
/// and the exit's kind where the point is an exit ("" where it carries none).</summary>
internal readonly record struct LocalPoint(string Id, int X, int Z, string ExitKind);

/// <summary>A slot in the room-local frame: millimetres, its radius and whether it may stay unfilled.</summary>
internal readonly record struct LocalSlot(string Id, string Kind, int X, int Z, int RadiusMm, bool Optional);

/// <summary>One room template, ready to stamp, in a room-local frame. Sockets are points on the room's
/// edge, never on a corner.</summary>
internal sealed class RoomTemplate
{
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public required int SizeX { get; init; }
    public required int SizeZ { get; init; }
    public required IReadOnlyDictionary<string, (int Along, int Inset)> Sockets { get; init; }

    /// <summary>Graph points by key.</summary>
    public required IReadOnlyDictionary<string, IReadOnlyList<LocalPoint>> Points { get; init; }

    public required IReadOnlyList<LocalSlot> Slots { get; init; }

    internal static RoomTemplate Read(JsonElement t)
    {
        string id = t.GetProperty("id").GetString() ?? throw new FormatException("a room template has no id");
        JsonElement size = t.GetProperty("size");
        int sx = ZoneFile.Mm(size[0]), sz = ZoneFile.Mm(size[1]);
        if (sx <= 0 || sz <= 0) throw new FormatException($"room template {id}: empty size");
        var sockets = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        foreach (JsonProperty socket in t.GetProperty("sockets").EnumerateObject())
        {
            int a = ZoneFile.Mm(socket.Value[0]), n = ZoneFile.Mm(socket.Value[1]);
            // A socket must sit on one edge but strictly between its ends, so corners fail. In a
            // 4000 by 3000 room, (0, 1500) passes, while (0, 0) and (4000, 3000) throw.
            bool onEdge = (a == 0 || a == sx) && n > 0 && n < sz || (n is 0 || n == sz) && a > 0 && a < sx;
            if (!onEdge) throw new FormatException($"room template {id}: socket {socket.Name} is not inside one edge");
            // A socket name that appears twice in the JSON object makes Add throw rather than
            // overwrite.
            sockets.Add(socket.Name, (a, n));
        }
        // graph points, read and checked against the room they lie in.
        var points = new Dictionary<string, IReadOnlyList<LocalPoint>>(StringComparer.Ordinal);
        // Every key in PointKeys gets an entry, empty when the template omits it, so lookups by a
        // known key always find a list.
        foreach (string key in DungeonTemplates.PointKeys)
        {
            var list = new List<LocalPoint>();
            if (t.TryGetProperty(key, out JsonElement arr))
                foreach (JsonElement p in arr.EnumerateArray())
                {
                    string pid = p.GetProperty("id").GetString() ?? throw new FormatException($"room template {id}: a point has no id");
                    JsonElement xy = p.GetProperty("p");
                    int x = ZoneFile.Mm(xy[0]), z = ZoneFile.Mm(xy[1]);
                    if (!InRoom(x, z)) throw new FormatException($"room template {id}: {pid} lies outside the room");
                    // Only points under "exits" must carry a "kind". A JSON null kind becomes "".
                    list.Add(new(pid, x, z, key == "exits" ? p.GetProperty("kind").GetString() ?? "" : ""));
                }
            points.Add(key, list);
        }
        // Bounds are strict, so a point or slot on the wall itself is rejected. Sockets are the
        // only positions allowed on the boundary.
        bool InRoom(int x, int z) => x > 0 && x < sx && z > 0 && z < sz;
        // Any key outside the fixed names and PointKeys fails the whole template, so a misspelt
        // key cannot be silently skipped.
        foreach (JsonProperty unknown in t.EnumerateObject())
            if (unknown.Name is not ("id" or "kind" or "note" or "size" or "sockets" or "slots")
                && Array.IndexOf(DungeonTemplates.PointKeys, unknown.Name) < 0)
                throw new FormatException($"room template {id}: unknown key {unknown.Name}");
        var slots = new List<LocalSlot>();
        if (t.TryGetProperty("slots", out JsonElement arr2))
            foreach (JsonElement s in arr2.EnumerateArray())
            {
                string sid = s.GetProperty("id").GetString() ?? throw new FormatException($"room template {id}: a slot has no id");
                JsonElement xy = s.GetProperty("p");
                int x = ZoneFile.Mm(xy[0]), z = ZoneFile.Mm(xy[1]);
                if (!InRoom(x, z)) throw new FormatException($"room template {id}: slot {sid} lies outside the room");
                string kind = s.GetProperty("kind").GetString() ?? "";
                DungeonFile.SlotKind(kind);
                slots.Add(new(sid, kind, x, z, ZoneFile.Mm(s.GetProperty("radius")),
                    s.TryGetProperty("optional", out JsonElement o) && o.GetBoolean()));
            }
        string room = t.GetProperty("kind").GetString() ?? throw new FormatException($"room template {id}: no kind");
        DungeonFile.RoomKind(room);
        return new RoomTemplate
        {
            Id = id, Kind = room, SizeX = sx, SizeZ = sz, Sockets = sockets, Points = points, Slots = slots,
        };
    }
}

/// <summary>A generated floor and how it arrived: its bytes, the record of every attempt they were judged
/// by, and which attempt that was.</summary>
internal sealed record GeneratedDungeon(byte[] Json, DungeonFile File, Calrivan.World.DungeonGen.FloorScore[] Scores, int Attempt);
