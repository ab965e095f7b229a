using System.Collections.Generic;
using Calrivan.Client.Cave;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using Calrivan.Client.Ui.Party;
using Godot;

namespace Calrivan.Client.Ui.Map;

/// <summary>One party member as the map shows them: name, cell if known, place key, online.</summary>
public sealed record MapMate(string Name, Vector2? Cell, string PlaceKey, bool Online);

/// <summary>
/// A normalized reading of where we are and who is beside us, made once from a
/// <see cref="IMapSource"/>, then drawn.
/// </summary>
public sealed record MapState(Vector2? Self, float FacingDegrees, string DungeonKey,
    IReadOnlyList<MapMate> Mates)
{
    /// <summary>No fix — nothing read yet, or the feed is gone.</summary>
    public static readonly MapState Empty = new(null, 0, "", System.Array.Empty<MapMate>());

    /// <summary>
    /// Made from a source: what it reports about <i>us</i> and the party, which way we face, and
    /// the lookups it cannot supply — where a zone's door and a cave's mouth are on the map.
    /// </summary>
    public static MapState Read(IMapSource source, MapSpace space,
        IReadOnlyList<PartyMemberView> members, System.Func<uint, Vector2?> doorOf,
        System.Func<string, Vector2?> mouthOf)
    {
        // Poll first so Ready and every later field come from the same update; an unready source
        // yields Empty.
        source.Poll();
        if (!source.Ready) return Empty;

        // A zone takes precedence over a cave; with neither, the key is "".
        var dungeon = source.ZoneId != 0 ? PartyPlaces.KeyFor(source.ZoneId)
            : source.CaveKey.Length > 0 ? CaveView.NameKey(source.CaveKey) : "";

        // Inside a house, everyone stands at its door.
        var self = source.ZoneId != 0 ? doorOf(source.ZoneId)
            : At(space, source.SelfX, source.SelfY, source.CaveKey, mouthOf);
        // Example: octant 0 gives 90 (east), 2 gives 0 (north), 6 gives 180 (south). Only the low
        // three bits count.
        var facing = FacingOf(source.SelfFacing);

        var mates = new List<MapMate>(members.Count);
        for (var i = 0; i < members.Count; i++)
        {
            var m = members[i];
            // Skip self without compacting: i is still the member's index, and BodyOf matches it
            // against the body's Slot.
            if (m.IsSelf) continue;

            // A mate we hold no body for has no cell; without a place key, the cave they are in names it.
            var body = BodyOf(source, i);
            // While we are inside a zone, every mate with a body is drawn at our zone's door,
            // whatever their own fix.
            var at = body is { } b
                ? source.ZoneId != 0 ? doorOf(source.ZoneId) : At(space, b.X, b.Y, b.CaveKey, mouthOf)
                : null;
            var key = m.PlaceKey.Length > 0 ? m.PlaceKey
                : body is { CaveKey.Length: > 0 } d ? CaveView.NameKey(d.CaveKey) : "";
            mates.Add(new MapMate(m.Name, at, key, m.Online));
        }

        return new MapState(self, facing, dungeon, mates);
    }

    private static MapBody? BodyOf(IMapSource source, int slot)
    {
        // The first body with a matching slot wins; with none, the mate has no cell.
        foreach (var p in source.Party) if (p.Slot == slot) return p;
        return null;
    }

    /// <summary>
    /// Where a body stands: underground, at the mouth it climbed out of; otherwise at its fix.
    /// </summary>
    private static Vector2? At(MapSpace space, int xMm, int yMm, string caveKey,
        System.Func<string, Vector2?> mouthOf)
    {
        // A cave key wins over the fix. A mouth the map does not name gives no cell at all.
        return caveKey.Length > 0 ? mouthOf(caveKey) : space.CellOf(xMm, yMm);
    }

    /// <summary>
    /// The quantised facing as a compass angle: degrees, clockwise from north(up). octant 0 is
    /// east, so north is 90° counter-clockwise from it; +360 keeps it non-negative.
    /// </summary>
    public static float FacingOf(byte octant) => (90f - (octant & 7) * 45f + 360f) % 360f;
}

/// <summary>One labelled map symbol — a named map feature.</summary>
public sealed record MapPoint(string Id, Vector2 Cell);

/// <summary>
/// The <i>code</i>-drawn part of a place's map: the hearths, the doors, the mouths,
/// the lines and the building outlines, in map cells.
/// </summary>
public sealed class RegionZone
{
    /// <summary>Every named hearth, the destination first.</summary>
    public IReadOnlyList<MapPoint> Hearths { get; init; } = System.Array.Empty<MapPoint>();
    public IReadOnlyList<MapPoint> Doors { get; init; } = System.Array.Empty<MapPoint>();
    public IReadOnlyList<MapPoint> Mouths { get; init; } = System.Array.Empty<MapPoint>();

    /// <summary>
    /// Lines in cells: kind, width, polyline.
    /// </summary>
    public IReadOnlyList<(Model.MapLineKind Kind, float Width, Vector2[] Points)> Lines
    {
        get; init;
    } = System.Array.Empty<(Model.MapLineKind, float, Vector2[])>();

    /// <summary>
    /// The outside: the region's extent, in cells of it. Its building footprints are every
    /// shape of kind building, as outlines.
    /// </summary>
    public Rect2 Bounds { get; init; }

    /// <summary>The destination hearth, when the map names one.</summary>
    public Vector2? Hearth { get; init; }
    public IReadOnlyList<Vector2[]> Buildings { get; init; } = System.Array.Empty<Vector2[]>();

    /// <summary>
    /// The door of zone #<paramref name="zoneId"/>; none when the map names no door for it.
    /// </summary>
    public Vector2? DoorOf(uint zoneId)
    {
        // Door ids are hashed to compare with the numeric zone id; the first door whose hash
        // matches wins.
        foreach (var d in Doors) if (ContentId.Hash(d.Id) == zoneId) return d.Cell;
        return null;
    }

    /// <summary>
    /// The mouth of cave <paramref name="caveKey"/>; none when the surface map names none
    /// (cf. <see cref="Near"/>).
    /// </summary>
    public Vector2? MouthOf(string caveKey) => Find(Mouths, caveKey);

    /// <summary>
    /// The <paramref name="points"/> mark nearest <paramref name="cell"/>, within
    /// <paramref name="withinCells"/> of it; none when none is that near.
    /// </summary>
    public static Vector2? Near(IReadOnlyList<MapPoint> points, Vector2 cell, float withinCells)
    {
        Vector2? best = null;
        // The limit is inclusive, and each hit narrows it. Equal distances go to the later point.
        // Example: within 3, marks at 2 and 2 give the second one.
        var d = withinCells;
        foreach (var p in points)
        {
            var e = p.Cell.DistanceTo(cell);
            if (e <= d) { d = e; best = p.Cell; }
        }
        return best;
    }

    private static Vector2? Find(IReadOnlyList<MapPoint> points, string id)
    {
        // The match is exact and case-sensitive, and the first mark with that id wins.
        foreach (var p in points) if (p.Id == id) return p.Cell;
        return null;
    }

    /// <summary>
    /// The marks of a map description, translated from metres to map cells.
    /// The hearth named "hearth" is the destination.
    /// </summary>
    public static RegionZone From(Model.MapFeatures f, MapSpace space)
    {
        Vector2 C(Model.MapVec v) => space.CellOfMetres(v.X, v.Y);
        Vector2[] Cs(Model.MapVec[] pts)
        {
            var r = new Vector2[pts.Length];
            for (var i = 0; i < r.Length; i++) r[i] = C(pts[i]);
            return r;
        }

        Vector2? hearth = null;
        var hearths = new List<MapPoint>();
        var doors = new List<MapPoint>();
        var mouths = new List<MapPoint>();
        foreach (var m in f.Markers)
        {
            var p = new MapPoint(m.Id, C(m.At));
            // Marker kinds without a case here are dropped.
            switch (m.Kind)
            {
                case Model.MapMarkerKind.Hearth:
                    // The hearth named "hearth" is the destination, ahead of any other.
                    if (m.Id == "hearth")
                    {
                        hearth = p.Cell;
                        // Inserting at 0 keeps the destination first even when it is listed after
                        // other hearths. With two named "hearth", the later one ends up first and
                        // in Hearth.
                        hearths.Insert(0, p);
                    }
                    else hearths.Add(p);
                    break;
                case Model.MapMarkerKind.DungeonDoor: doors.Add(p); break;
                case Model.MapMarkerKind.CaveMouth: mouths.Add(p); break;
            }
        }

        var lines = new List<(Model.MapLineKind, float, Vector2[])>();
        foreach (var l in f.Lines)
        {
            // The width goes from metres to cells. Example: 3 m at 1.5 m per cell is 2 cells.
            lines.Add((l.Kind, l.WidthM / space.CellMetres, Cs(l.Points)));
        }

        var buildings = new List<Vector2[]>();
        foreach (var s in f.Shapes)
        {
            // Only building shapes are kept; every other kind is dropped.
            if (s.Kind == Model.MapShapeKind.Building) buildings.Add(Cs(s.Points));
        }

        // The metre grid maps onto cell space in the one direction, so a corner
        // of the box is a corner of the bounds — which are all Rect2 keeps.
        var min = C(f.Min);
        return new RegionZone
        {
            Bounds = new Rect2(min, C(f.Max) - min),
            Hearth = hearth,
            Hearths = hearths,
            Doors = doors,
            Mouths = mouths,
            Lines = lines,
            Buildings = buildings,
        };
    }
}

/// <summary>
/// The viewport a map sheet is drawn through: its origin cell, its scale and its size.
/// </summary>
public readonly record struct SheetView(Vector2 Origin, float PxPerCell, Vector2 Size)
{
    /// <summary>A spot by its cell — one seat for every mark, the self and the mates alike.</summary>
    public Vector2 ToPx(Vector2 cell) => (cell - Origin) * PxPerCell;
}
