using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Map.Model;

/// <summary>
/// The immutable basemap for one zone in ground metres, read from the zone's world document
/// and its layout document. Server y is negated on the map (<see cref="ToMap"/>), so north is +y.
/// </summary>
public sealed class MapFeatures
{
    /// <summary>The id of the zone's main hearth marker.</summary>
    public const string RiseHearthId = "hearth";

    /// <summary>The lantern prop model a cave marks on its map.</summary>
    private const string LanternModel = "rc_lantern";

    /// <summary>Two hearths closer than this, in metres, are the same hearth.</summary>
    private const float SameHearthM = 1f;

    /// <summary>
    /// Landmark models (stem, not path) drawn as a labelled <see cref="MapShapeKind.Building"/> footprint
    /// of the given radius.
    /// </summary>
    private static readonly (string Model, float Radius)[] HutModels = [("burner_hut", 1.75f)];

    /// <summary>
    /// Door models, keyed by stem, that mark a dungeon door on the map, with the content id each leads to.
    /// </summary>
    private static readonly (string Model, string Id)[] DoorModels =
        [("rootcellar", "tardale:rootcellar"), ("rc_entrance_door", "tardale:sunken_mine")];

    /// <summary>The zone origin's server x, millimetres.</summary>
    public required int OriginXMm { get; init; }
    /// <summary>The zone origin's server y, millimetres.</summary>
    public required int OriginYMm { get; init; }
    /// <summary>North-west corner, ground metres (<c>bounds_m</c>).</summary>
    public required MapVec Min { get; init; }
    /// <summary>South-east corner, ground metres (<c>bounds_m</c>).</summary>
    public required MapVec Max { get; init; }
    public required IReadOnlyList<MapLine> Lines { get; init; }
    public required IReadOnlyList<MapShape> Shapes { get; init; }
    public required IReadOnlyList<MapMarker> Markers { get; init; }

    /// <summary>The declared floor names. Empty above ground.</summary>
    public IReadOnlyList<string> FloorNames { get; init; } = [];

    /// <summary>The dungeon's data; <see cref="DungeonData.Empty"/> above ground.</summary>
    public DungeonData Dungeon { get; init; } = DungeonData.Empty;

    /// <summary>The cave's key (its content id without the namespace) — empty above ground; pairs with
    /// <see cref="IsCave"/>.</summary>
    public string CaveKey { get; init; } = "";

    /// <summary>A dungeon with declared data.</summary>
    public bool IsDungeon => !Dungeon.IsEmpty;

    /// <summary>A cave interior.</summary>
    public bool IsCave => CaveKey.Length > 0;

    /// <summary>Either underground kind.</summary>
    public bool IsUnderground => IsDungeon || IsCave;

    /// <summary>Server millimetres → map metres, with y negated.</summary>
    public MapVec ToMap(int xMm, int yMm) => new(
        (xMm - OriginXMm) / 1000f, -(yMm - OriginYMm) / 1000f);

    /// <summary>Map metres → server millimetres: the inverse of <see cref="ToMap"/>, rounded to the
    /// nearest millimetre.</summary>
    public (int X, int Y) ToServer(MapVec p) => (
        OriginXMm + (int)MathF.Round(p.X * 1000f),
        OriginYMm - (int)MathF.Round(p.Y * 1000f));

    /// <summary>Parses a surface zone's world and layout documents: paths, fences, walls, water and
    /// buildings from the layout, the hearth and stations from the world, hearth, door and hut markers
    /// from the layout's props, and cave mouths from the zone file when one is given.</summary>
    public static MapFeatures FromOpenWorld(string zoneJson, string layoutJson, ZoneFile zone = null)
    {
        using var world = JsonDocument.Parse(zoneJson);
        using var layout = JsonDocument.Parse(layoutJson);
        var w = world.RootElement;
        var origin = w.GetProperty("origin_mm");
        var bounds = w.GetProperty("bounds_m");
        var lines = new List<MapLine>();
        var shapes = new List<MapShape>();
        var markers = new List<MapMarker>();
        var root = layout.RootElement;
        AddLines(root, "dirt_paths", MapLineKind.Path, 2f, lines);
        AddLines(root, "fence", MapLineKind.Fence, 0.3f, lines);
        AddLines(root, "walls", MapLineKind.Wall, 0.8f, lines);
        AddWater(root, lines);
        AddBuildings(root, shapes);
        // The object is built before the markers are added, because CaveMouths needs its ToMap and
        // origin. Markers holds this same list, so markers added below still appear in the result.
        var features = new MapFeatures
        {
            OriginXMm = origin[0].GetInt32(), OriginYMm = origin[1].GetInt32(),
            Min = Vec(bounds.GetProperty("min")), Max = Vec(bounds.GetProperty("max")),
            Lines = lines, Shapes = shapes, Markers = markers,
        };
        // The world's hearth is added before any layout prop. A layout hearth prop within 1 m of
        // it is then dropped, and the marker keeps the id RiseHearthId.
        if (w.TryGetProperty("hearth_m", out var hearth))
            markers.Add(new MapMarker(MapMarkerKind.Hearth, Vec(hearth), RiseHearthId));
        if (w.TryGetProperty("stations", out var stations))
            foreach (var s in stations.EnumerateArray())
                markers.Add(new MapMarker(MapMarkerKind.BuildingSite, Vec(s.GetProperty("p")),
                    s.GetProperty("kind").GetString() ?? ""));
        if (root.TryGetProperty("groups", out var groups))
            foreach (var g in groups.EnumerateArray())
                if (g.TryGetProperty("items", out var items)) Props(items, markers, shapes);
        // Group items are read before the top-level props. Within 1 m, the first hearth or door
        // read is the one kept.
        if (root.TryGetProperty("props", out var layoutProps)) Props(layoutProps, markers, shapes);
        // Cave mouths come from the zone file only.
        if (zone is not null) CaveMouths(zone, features, markers);
        return features;
    }

    /// <summary>A cave's map: its bounds as one room, its colliders as ledges, and its doors and
    /// lanterns as markers.</summary>
    public static MapFeatures FromCave(string caveJson, string layoutJson)
    {
        using var cave = JsonDocument.Parse(caveJson);
        using var layout = JsonDocument.Parse(layoutJson);
        var w = cave.RootElement;
        var origin = w.GetProperty("origin_mm");
        var bounds = w.GetProperty("bounds_m");
        var min = Vec(bounds.GetProperty("min"));
        var max = Vec(bounds.GetProperty("max"));
        var shapes = new List<MapShape>
        {
            new(MapShapeKind.Room, [min, new MapVec(max.X, min.Y), max, new MapVec(min.X, max.Y)], 0, "floor"),
        };
        // "colliders" is required. A circle reads as [x, y, radius] and a box as [x, y,
        // half-width, half-height, degrees].
        foreach (var c in w.GetProperty("colliders").EnumerateArray())
            if (c.TryGetProperty("circle", out var cir))
                shapes.Add(new MapShape(MapShapeKind.Ledge, Disc(Vec(cir), cir[2].GetSingle())));
            else if (c.TryGetProperty("box", out var box))
                shapes.Add(new MapShape(MapShapeKind.Ledge,
                    Box(Vec(box), new MapVec(box[2].GetSingle(), box[3].GetSingle()), box[4].GetSingle())));
        var markers = new List<MapMarker>();
        if (w.TryGetProperty("doors", out var doors))
            foreach (var d in doors.EnumerateArray())
                markers.Add(new MapMarker(MapMarkerKind.DungeonDoor, Vec(d.GetProperty("inner_m")),
                    d.GetProperty("id").GetString() ?? ""));
        if (layout.RootElement.TryGetProperty("props", out var props))
            foreach (var prop in props.EnumerateArray())
                if (prop.TryGetProperty("m", out var m) && m.GetString() == LanternModel)
                    markers.Add(new MapMarker(MapMarkerKind.Lantern, Vec(prop.GetProperty("p")), LanternModel));
        return new MapFeatures
        {
            OriginXMm = origin[0].GetInt32(), OriginYMm = origin[1].GetInt32(),
            Min = min, Max = max, Lines = [], Shapes = shapes, Markers = markers,
            CaveKey = KeyOf(w.GetProperty("id").GetString() ?? ""),
        };
    }

    /// <summary>A dungeon's map: each room as a <see cref="MapShapeKind.Room"/> on its floor, and its
    /// hearths, exits and lanterns as markers on their room's floor.</summary>
    public static MapFeatures FromDungeon(DungeonFile file)
    {
        var d = file.Dungeon;
        int ox = file.Zone.OriginX, oy = file.Zone.OriginY;
        // The same projection as ToMap, for the object not yet built.
        MapVec At(int x, int y) => new((x - ox) / 1000f, -(y - oy) / 1000f);
        var shapes = new List<MapShape>();
        var markers = new List<MapMarker>();
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (var i = 0; i < d.Rooms.Length; i++)
        {
            var r = d.Rooms[i];
            MapVec[] corners = [At(r.MinX, r.MinY), At(r.MaxX, r.MinY), At(r.MaxX, r.MaxY), At(r.MinX, r.MaxY)];
            foreach (var c in corners)
            {
                minX = MathF.Min(minX, c.X); minY = MathF.Min(minY, c.Y);
                maxX = MathF.Max(maxX, c.X); maxY = MathF.Max(maxY, c.Y);
            }
            shapes.Add(new MapShape(MapShapeKind.Room, corners, r.Floor, i < file.RoomNames.Count ? file.RoomNames[i] : ""));
        }
        for (var i = 0; i < d.Points.Length; i++)
        {
            var pt = d.Points[i];
            MapMarkerKind? kind = pt.Kind switch
            {
                DungeonPointKind.BrandHearth => MapMarkerKind.Hearth,
                DungeonPointKind.RestHearth => MapMarkerKind.RestHearth,
                DungeonPointKind.Exit => MapMarkerKind.Exit,
                DungeonPointKind.Lantern => MapMarkerKind.Lantern,
                _ => null,
            };
            if (kind is not { } k) continue;
            // A point sits on its room's floor.
            int floor = pt.Room >= 0 && pt.Room < d.Rooms.Length ? d.Rooms[pt.Room].Floor : 0;
            markers.Add(new MapMarker(k, At(pt.X, pt.Y), i < file.PointNames.Count ? file.PointNames[i] : "", floor));
        }
        // A dungeon without rooms keeps a zero box.
        if (shapes.Count == 0) minX = minY = maxX = maxY = 0;
        return new MapFeatures
        {
            OriginXMm = ox, OriginYMm = oy,
            Min = new MapVec(minX, minY), Max = new MapVec(maxX, maxY),
            Lines = [], Shapes = shapes, Markers = markers,
            FloorNames = file.FloorNames, Dungeon = d,
        };
    }

    /// <summary>The dungeon floor a server point stands on, or 0 where no room holds it (and
    /// everywhere above ground).</summary>
    public int FloorAt(int xMm, int yMm) =>
        Dungeon.RoomOf(xMm, yMm) is var room and >= 0 ? Dungeon.Rooms[room].Floor : 0;

    /// <summary><c>tardale:rooms.cave</c> → <c>rooms.cave</c>.</summary>
    private static string KeyOf(string contentId) =>
        contentId[(contentId.IndexOf(':') + 1)..];

    /// <summary>Marks the zone's <see cref="ZoneDoorKind.SharedCave"/> doors that name one of the zone's
    /// cave files.</summary>
    private static void CaveMouths(ZoneFile zone, MapFeatures f, List<MapMarker> into)
    {
        foreach (var d in zone.Zone.Doors)
            if (d.Kind == ZoneDoorKind.SharedCave && d.Cave >= 0 && d.Cave < zone.CaveFiles.Count)
                into.Add(new MapMarker(MapMarkerKind.CaveMouth,
                    f.ToMap(d.OuterX, d.OuterY), zone.CaveFiles[d.Cave].Key));
    }

    private static void Props(JsonElement props, List<MapMarker> markers, List<MapShape> shapes)
    {
        foreach (var p in props.EnumerateArray())
        {
            // A prop with no "m", or with a null "m", is skipped.
            if (!p.TryGetProperty("m", out var m) || m.GetString() is not { } stem) continue;
            var at = Vec(p.GetProperty("p"));
            if (stem == RiseHearthId)
            {
                // A hearth within 1 m of an existing hearth is skipped. Otherwise its id is
                // "hearth_N", where N is the marker count at that moment. Because the count only
                // grows, each such id differs from the others.
                if (!markers.Exists(h => h.Kind == MapMarkerKind.Hearth && (h.At - at).Length < 1f))
                    markers.Add(new MapMarker(MapMarkerKind.Hearth, at,
                        string.Create(CultureInfo.InvariantCulture, $"hearth_{markers.Count}")));
                continue;
            }
            // Doors are also merged within 1 m, and the first one read keeps its id.
            foreach (var (model, id) in DoorModels)
                if (stem == model &&
                    !markers.Exists(d => d.Kind == MapMarkerKind.DungeonDoor && (d.At - at).Length < 1f))
                    markers.Add(new MapMarker(MapMarkerKind.DungeonDoor, at, id));
            // Huts add only a footprint shape with no marker, and they are not merged.
            foreach (var (model, radius) in HutModels)
                if (stem == model) shapes.Add(new MapShape(MapShapeKind.Building, Disc(at, radius), 0, stem));
        }
    }

    /// <summary>Layout building footprints, rotated about their centre. Absent on older zones.</summary>
    private static void AddBuildings(JsonElement root, List<MapShape> into)
    {
        if (!root.TryGetProperty("buildings", out var buildings)) return;
        foreach (var b in buildings.EnumerateArray())
        {
            var at = Vec(b.GetProperty("p"));
            var half = Vec(b.GetProperty("half"));
            // A record without `rot` stays axis-aligned.
            var rot = b.TryGetProperty("rot", out var rr) ? rr.GetSingle() : 0f;
            into.Add(new MapShape(MapShapeKind.Building, Box(at, half, rot), 0,
                b.TryGetProperty("m", out var bm) ? bm.GetString() ?? "" : ""));
        }
    }

    /// <summary>Layout water polylines, as wide as their widest point's third and fourth values
    /// together.</summary>
    private static void AddWater(JsonElement root, List<MapLine> into)
    {
        if (!root.TryGetProperty("water", out var water)) return;
        foreach (var pond in water.EnumerateArray())
        {
            var points = new List<MapVec>();
            var width = 0f;
            foreach (var p in pond.GetProperty("points").EnumerateArray())
            {
                points.Add(Vec(p));
                // A point with fewer than four values still sets the position but adds nothing to
                // the width. A pond with no such points gets width 0.
                if (p.GetArrayLength() >= 4)
                    width = MathF.Max(width, p[2].GetSingle() + p[3].GetSingle());
            }
            // A polyline with fewer than two points is dropped.
            if (points.Count >= 2) into.Add(new MapLine(MapLineKind.Water, width, [..points]));
        }
    }

    private static void AddLines(JsonElement root, string key, MapLineKind kind, float width, List<MapLine> into)
    {
        if (!root.TryGetProperty(key, out var arr)) return;
        foreach (var p in arr.EnumerateArray())
        {
            var pts = new List<MapVec>();
            foreach (var q in p.GetProperty("points").EnumerateArray()) pts.Add(Vec(q));
            // A per-line "width" overrides the default width for that line kind.
            var w = p.TryGetProperty("width", out var wi) ? wi.GetSingle() : width;
            if (pts.Count >= 2) into.Add(new MapLine(kind, w, [..pts]));
        }
    }

    /// <summary>
    /// Only the first two values are read. Extra values, such as a circle's radius or a box's half
    /// sizes, are ignored here.
    /// </summary>
    private static MapVec Vec(JsonElement a) => new(a[0].GetSingle(), a[1].GetSingle());
    private static MapVec[] Disc(MapVec c, float radius)
    {
        // An octagon stands in for a circle: 8 points at 45° steps, starting on +x.
        var o = new MapVec[8];
        for (var i = 0; i < o.Length; i++)
        {
            var a = i * MathF.Tau / o.Length;
            o[i] = new MapVec(c.X + MathF.Cos(a) * radius, c.Y + MathF.Sin(a) * radius);
        }
        return o;
    }
    private static MapVec[] Box(MapVec c, MapVec half, float rotDeg)
    {
        var a = rotDeg * MathF.PI / 180f;
        var (ca, sa) = (MathF.Cos(a), MathF.Sin(a));
        var o = new MapVec[4];
        // The corners are listed in order around the box, so the polygon does not cross itself.
        var r = new[] { (-half.X, -half.Y), (half.X, -half.Y), (half.X, half.Y), (-half.X, half.Y) };
        for (var i = 0; i < 4; i++)
        {
            var (lx, ly) = r[i];
            // Positive degrees turn clockwise on the map's y-up axes. For example, with half (2,
            // 1) at 90°, the corner (-2, -1) lands at (-1, 2) from the centre.
            o[i] = new MapVec(c.X + lx * ca + ly * sa, c.Y - lx * sa + ly * ca);
        }
        return o;
    }
}

/// <summary>A ground-metres rectangle — the minimap texture's area
/// (<see cref="MinimapLayerRules.Bounds"/>).</summary>
public readonly record struct MapBox(MapVec Min, MapVec Max)
{
    public float WidthM => Max.X - Min.X;
    public float HeightM => Max.Y - Min.Y;
}
