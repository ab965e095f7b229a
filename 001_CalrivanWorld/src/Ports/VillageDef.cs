/*
 * Defines a village with a map frame, a list of kiln points and a lit duration. Parse reads these
 * from JSON and validates the result before returning it. WriteCanonical writes the fields in a
 * fixed order. LitTicks and AllKilns are derived from the stored values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// A village: a frame on the map, its kilns and how long they stay lit.
public sealed record VillageDef(
    string Id,
    string Name,
    string Zone,
    int FrameX,
    int FrameY,
    IReadOnlyList<(int, int)> Kilns,
    int LitMinutes) : IDef
{
    public const string TypeName = "village";

    public uint Hash { get; } = ContentId.Hash(Id);

    public uint ZoneHash { get; } = ContentId.Hash(Zone);

    /// <summary>
    /// The 60L literal makes the multiplication use long arithmetic. With the default of 120
    /// minutes, this gives 120 × 60 × 50 = 360000.
    /// </summary>
    public long LitTicks => LitMinutes * 60L * 50L;

    /// <summary>
    /// This is a bitmask with one bit per kiln. For example, 3 kilns give (1 &lt;&lt; 3) − 1 = 7,
    /// or 0b111. Validate caps the count at 16, so the mask always fits in an int.
    /// </summary>
    public int AllKilns => (1 << Kilns.Count) - 1;

    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteString(Name);
        w.WriteString(Zone);
        w.WriteInt32(FrameX);
        w.WriteInt32(FrameY);
        w.WriteInt32(Kilns.Count);
        foreach (var (x, y) in Kilns)
        {
            w.WriteInt32(x);
            w.WriteInt32(y);
        }
        w.WriteInt32(LitMinutes);
    }

    public static VillageDef Parse(JsonElement e)
    {
        // The list of allowed property names is passed to DefJson.Only before any field is read.
        DefJson.Only(e, new[] { "id", "name", "zone", "frame_mm", "kilns_mm", "lit_minutes" });
        var kilns = new List<(int, int)>();
        foreach (JsonElement kiln in e.GetProperty("kilns_mm").EnumerateArray()) kilns.Add(QuestJson.Point(kiln));
        var (frameX, frameY) = QuestJson.Point(e.GetProperty("frame_mm"));
        var def = new VillageDef(
            DefJson.Str(e, "id"),
            DefJson.Str(e, "name"),
            DefJson.Str(e, "zone"),
            frameX,
            frameY,
            kilns,
            DefJson.Int(e, "lit_minutes", 120));
        // Parse validates before returning, so it never hands back a def that fails Validate.
        def.Validate();
        return def;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new FormatException($"village id '{Id}' is not <pack>:<name>");
        if (Name.Length == 0 || Zone.Length == 0) throw new FormatException($"{Id}: name and zone must be set");
        if (Kilns.Count < 1 || Kilns.Count > 16) throw new FormatException($"{Id}: 1 to 16 kilns");
        if (LitMinutes < 1 || LitMinutes > 1440) throw new FormatException($"{Id}: lit_minutes must be 1 to 1440");
        if (!OnMap(FrameX, FrameY)) throw new FormatException($"{Id}: the frame must lie on the map");
        foreach (var (x, y) in Kilns)
        {
            if (!OnMap(x, y)) throw new FormatException($"{Id}: every kiln must lie on the map");
        }
    }

    /// <summary>
    /// The uint cast turns any negative value into a large number. One comparison per axis
    /// therefore checks both 0 ≤ v and v &lt; 2048000.
    /// </summary>
    private static bool OnMap(int x, int y) => (uint)x < 2048000u && (uint)y < 2048000u;
}
