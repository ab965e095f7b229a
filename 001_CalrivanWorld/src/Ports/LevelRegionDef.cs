using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A named box that belongs to one level, such as a hut, a meadow or a fork in the mines.
/// It is data, not scene: the level authors where the boxes are. The bounds are in millimetres,
/// and <see cref="Top"/> is the height the region's room is built to, between 1 and 50.</summary>
public sealed record LevelRegionDef(string Id, int MinX, int MinY, int MaxX, int MaxY, int Top)
    : IDef
{
    public const string TypeName = "level_region";

    /// <summary>Inclusive on every side: a point on the box's edge is inside it. Where two boxes
    /// share an edge, <see cref="Ordered"/> decides which one answers.</summary>
    public bool Holds(int x, int y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

    /// <summary>Millimetres squared.</summary>
    public long Area => (long)(MaxX - MinX) * (MaxY - MinY);

    /// <summary>Smallest first, ties broken by id, so a room nested inside a bigger one answers
    /// for the points it holds rather than whichever region was listed first.</summary>
    public static LevelRegionDef[] Ordered(IEnumerable<LevelRegionDef> regions)
    {
        // Sorting a copy leaves the caller's sequence in its own order. List.Sort is not stable,
        // so the ordinal id tie-break is what fixes the order of two regions of equal area.
        var ordered = new List<LevelRegionDef>(regions);
        ordered.Sort((a, b) => a.Area != b.Area
            ? a.Area.CompareTo(b.Area)
            : string.CompareOrdinal(a.Id, b.Id));
        return ordered.ToArray();
    }

    /// <summary>
    /// Field order is part of the canonical form. Reordering these writes changes the output for
    /// every region.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteInt32(MinX);
        w.WriteInt32(MinY);
        w.WriteInt32(MaxX);
        w.WriteInt32(MaxY);
        w.WriteInt32(Top);
    }

    public static LevelRegionDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "min_x_mm", "min_y_mm", "max_x_mm", "max_y_mm", "top");
        var d = new LevelRegionDef(
            DefJson.Str(e, "id"), DefJson.Int(e, "min_x_mm"), DefJson.Int(e, "min_y_mm"),
            DefJson.Int(e, "max_x_mm"), DefJson.Int(e, "max_y_mm"), DefJson.Int(e, "top"));
        if (!ContentId.IsValid(d.Id))
            throw new FormatException($"level region id '{d.Id}' is not <pack>:<name>");
        // Max must be strictly above min, so every region has a positive Area and takes part in
        // the smallest-first ordering by its real size.
        if (d.MaxX <= d.MinX || d.MaxY <= d.MinY)
            throw new FormatException($"{d.Id}: the box needs max above min on both axes");
        if (d.Top is < 1 or > 50) throw new FormatException($"{d.Id}: top is 1 to {50}");
        return d;
    }
}
