using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Godot;
namespace Calrivan.Client.Ui.Map;
public sealed record MapPlace(string Id, string Name, string Kind, string Tag, Vector2 Cell, string Description, string Live = "");
public sealed record MapLabel(string Key, Vector2I? Levels, Vector2 Cell, bool Small, bool Rotated);
public sealed class RegionLayout
{
    public const string DefaultPath = "res://maps/tardale.json";

    /// The committed documents/map-style.toml hexes. Same file style.rs
    /// reads server-side, hand mirrored into the JSON.
    public IReadOnlyDictionary<string, Color> Style { get; private init; } = new Dictionary<string, Color>();
    /// <summary>
    /// An unknown key paints magenta instead of throwing, so a colour missing from the bundle shows
    /// up on screen.
    /// </summary>
    public Color Colour(string key) => Style.TryGetValue(key, out var colour) ? colour : Colors.Magenta;

    /// <summary>
    /// These defaults only hold for a layout built outside Parse; Parse always takes cell_m and
    /// size_cells from the bundle.
    /// </summary>
    public float CellMetres { get; private init; } = 64f;
    public Vector2 SizeCells { get; private init; } = new(16, 16);

    /// key → polygon, local x / −y cell offsets, no closing vertex.
    public IReadOnlyDictionary<string, Vector2[]> Areas { get; private init; } = new Dictionary<string, Vector2[]>();
    public IReadOnlyList<Vector2[]> Rivers { get; private init; } = Array.Empty<Vector2[]>();
    public IReadOnlyList<Vector2[]> Roads { get; private init; } = Array.Empty<Vector2[]>();
    public IReadOnlyList<Vector2> Towers { get; private init; } = Array.Empty<Vector2>();
    public IReadOnlyList<MapPlace> Places { get; private init; } = Array.Empty<MapPlace>();
    public IReadOnlyList<MapLabel> Labels { get; private init; } = Array.Empty<MapLabel>();
    /// Render-only flora & ground tone: tree/pine/peak/hill centres near the
    /// player, reed bands, orchard rows — cameras.md's "not a one-off
    /// illustration" means it lives with the bundle, not in the scene.
    public IReadOnlyDictionary<string, Vector2[]> Scatter { get; private init; } = new Dictionary<string, Vector2[]>();
    /// One entry per field: ordered local-frame corners (PolyPy order), then
    /// the quantised line step, the tilled-band clock skew ∈ [0,1), seed ∈
    /// [0,1). The field shader works these out for itself in mm from the
    /// origin cursor — carrying the cells, with their 1/64 steps, through
    /// float32 is what wrecked GH #29.
    public IReadOnlyList<float[]> Fields { get; private init; } = Array.Empty<float[]>();
    /// Field blocks: min/max corner cell, band stride m_step, tilt degrees, seed.
    public IReadOnlyList<float[]> Blocks { get; private init; } = Array.Empty<float[]>();
    /// Zone label → origin cell, for planning zones on the same coordinates.
    public IReadOnlyDictionary<string, Vector2> ZoneOrigins { get; private init; } = new Dictionary<string, Vector2>();

    /// <summary>
    /// A linear scan where the first match wins on duplicate ids. An unknown id returns null
    /// despite the non-nullable return type.
    /// </summary>
    public MapPlace Place(string id)
    {
        foreach (var place in Places)
            if (place.Id == id) return place;
        return null!;
    }

    public static RegionLayout Load(string path = DefaultPath)
    {
        // An absent bundle gives null with no error pushed, unlike the unreadable case below.
        if (!Godot.FileAccess.FileExists(path)) return null!;   // the ASCII maps take over
        // Only the listed exceptions mark the bundle unreadable: a missing required key, a value
        // of the wrong JSON kind, or a number that does not fit its type. Anything else propagates
        // to the caller.
        try { return Parse(Godot.FileAccess.GetFileAsString(path)); }
        catch (Exception err) when (err is JsonException or FormatException or InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
        {
            // The affirmative degrade contract (architecture/ports-and-drivers.md):
            // a bundle that exists but cannot be read is a surfaced failure, never a
            // silent fall back to the wrong sketch — only an absent file degrades.
            GD.PushError($"map: {path} unreadable: {err.Message}");
            return null!;
        }
    }

    public static RegionLayout Parse(string json)
    {
        // Every value is copied into strings, arrays and vectors before return, because
        // JsonElements must not outlive this document.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var style = new Dictionary<string, Color>(StringComparer.Ordinal);
        // Keys are case-sensitive, and a repeated key keeps its last value.
        foreach (var entry in root.GetProperty("style").EnumerateObject())
            style[entry.Name] = Color.FromHtml(entry.Value.GetString()!);

        var areas = new Dictionary<string, Vector2[]>(StringComparer.Ordinal);
        foreach (var entry in root.GetProperty("areas").EnumerateObject())
            areas[entry.Name] = Points(entry.Value);

        var scatterRoot = root.GetProperty("scatter");
        var scatter = new Dictionary<string, Vector2[]>(StringComparer.Ordinal);
        // All six scatter keys are required, so one missing fails the whole bundle. Fields and
        // blocks are read from this same object further down.
        foreach (var key in new[] { "trees", "pines", "peaks", "hills", "reeds", "orchard" })
            scatter[key] = Points(scatterRoot.GetProperty(key));

        var zoneOrigins = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        foreach (var entry in root.GetProperty("zones").EnumerateObject())
            zoneOrigins[entry.Name] = Point(entry.Value.GetProperty("origin_cell"));

        var places = new List<MapPlace>();
        // Text fields that are absent or not strings come back as "", while x and y are required
        // numbers.
        foreach (var entry in root.GetProperty("places").EnumerateArray())
            places.Add(new MapPlace(Str(entry, "id"), Str(entry, "n"), Str(entry, "k"),
                Str(entry, "tag"), new Vector2(F(entry.GetProperty("x")), F(entry.GetProperty("y"))),
                Str(entry, "d"), Str(entry, "live")));

        var labels = new List<MapLabel>();
        // small and r are flags by presence alone, so "small": false still marks a label small.
        foreach (var entry in root.GetProperty("labels").EnumerateArray())
            labels.Add(new MapLabel(Str(entry, "t"), Levels(entry),
                new Vector2(F(entry.GetProperty("x")), F(entry.GetProperty("y"))),
                entry.TryGetProperty("small", out _), entry.TryGetProperty("r", out _)));

        var size = Point(root.GetProperty("size_cells"));
        return new RegionLayout
        {
            CellMetres = F(root.GetProperty("cell_m")), SizeCells = size,
            Style = style, Areas = areas,
            Rivers = Lines(root.GetProperty("river")), Roads = Lines(root.GetProperty("roads")),
            Towers = Points(root.GetProperty("towers")),
            Places = places, Labels = labels, Scatter = scatter,
            Fields = Rows(scatterRoot.GetProperty("fields")), Blocks = Rows(scatterRoot.GetProperty("blocks")), ZoneOrigins = zoneOrigins,
        };
    }

    private static Vector2I? Levels(JsonElement label)
    {
        // Levels stays null unless it is a two-item array; a value that is not an array throws and
        // fails the bundle.
        if (!label.TryGetProperty("levels", out var levels) || levels.GetArrayLength() != 2) return null;
        return new Vector2I(levels[0].GetInt32(), levels[1].GetInt32());
    }
    private static string Str(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
    /// <summary>
    /// Each value is narrowed from double to float32 here.
    /// </summary>
    private static float F(JsonElement element) => (float)element.GetDouble();
    /// <summary>
    /// Only the first two items are read, and any extra items in a point are ignored.
    /// </summary>
    private static Vector2 Point(JsonElement element) => new(F(element[0]), F(element[1]));
    private static Vector2[] Points(JsonElement element)
    {
        var result = new Vector2[element.GetArrayLength()];
        var i = 0;
        foreach (var p in element.EnumerateArray()) result[i++] = Point(p);
        return result;
    }
    private static Vector2[][] Lines(JsonElement element)
    {
        var result = new Vector2[element.GetArrayLength()][];
        var i = 0;
        foreach (var line in element.EnumerateArray()) result[i++] = Points(line);
        return result;
    }
    /// <summary>
    /// Row lengths are kept as found; nothing checks how many values a field or block row holds.
    /// </summary>
    private static float[][] Rows(JsonElement element)
    {
        var result = new float[element.GetArrayLength()][];
        var i = 0;
        foreach (var row in element.EnumerateArray())
        {
            var values = new float[row.GetArrayLength()];
            var j = 0;
            foreach (var value in row.EnumerateArray()) values[j++] = F(value);
            result[i++] = values;
        }
        return result;
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot whatever the user's locale.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"region {SizeCells.X}x{SizeCells.Y} cells, {Places.Count} places, {Labels.Count} labels");
}
