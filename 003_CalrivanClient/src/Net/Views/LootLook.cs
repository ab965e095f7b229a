using System;
using System.Text.Json;
using Godot;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Views;

// What a grant LOOKS like, as data.
//
// All of it is tunable in one file, `res://loot_look.json` - per-grade colour /
// glow / range, placement timing, and the `MasterworkBand`. Every value has a
// shipped fallback, so the file can go missing wholesale.
public sealed class LootLook
{
    public const string Path = "res://loot_look.json";

    public static LootLook Shared => s_shared.Value;

    /// <summary>
    /// Read once, on first use of `Shared`, so later edits to the file are not seen. Any other
    /// exception is cached by `Lazy` and rethrown on every read.
    /// </summary>
    private static readonly Lazy<LootLook> s_shared = new(() =>
    {
        try
        {
            return FileAccess.FileExists(Path)
                ? Parse(FileAccess.GetFileAsString(Path))
                : new LootLook();
        }
        // A malformed file is a typo, not a crash - it falls back to the
        // shipped numbers for the whole file rather than binding half-read
        // values.
        catch ( Exception e ) when ( e is JsonException or InvalidOperationException or FormatException )
        {
            // Also reached when a value has the wrong kind, such as a string inside `colour` or a
            // root that is not an object, since `Parse` reads those unchecked.
            GD.PushWarning($"loot look: {e.Message}");
            return new LootLook();
        }
    });

    // Per-grade look: colour, light energy and light range. Common throws no
    // light.
    public LootGradeLook Common { get; private init; } =
        new(new Color(0.86f, 0.78f, 0.62f), Glow: 0.0f, Range: 1.6f);

    public LootGradeLook Fine { get; private init; } =
        new(new Color(0.45f, 0.78f, 0.42f), Glow: 1.1f, Range: 2.0f);

    public LootGradeLook Masterwork { get; private init; } =
        new(new Color(0.98f, 0.68f, 0.26f), Glow: 1.8f, Range: 2.6f);

    // The finish grade at which a grant reads as a masterwork.
    public int MasterworkBand { get; private init; } = 3;

    // Pickup feel: a quick rise-and-spread arc, a visible rest, then a fly
    // home.
    public float ArcSeconds { get; private init; } = 0.45f;
    public float RiseMetres { get; private init; } = 1.1f;
    public float ScatterMetres { get; private init; } = 0.9f;
    public float RestSeconds { get; private init; } = 0.6f;
    public float FlySeconds { get; private init; } = 0.28f;

    public float SizeMetres { get; private init; } = 0.3f;
    public float LabelMetres { get; private init; } = 0.55f;

    // Text size is metres per pixel.
    public float LabelPixelMetres { get; private init; } = 0.01f;

    // How long kill reports still count as a kill.
    public float KillMemorySeconds { get; private init; } = 3.0f;

    // The sell value, basis points of an item's base value, FLOORED in
    // integers. 2500 = 25%.
    public int SellBackBp { get; private init; } = 2500;

    // A finish at or above the band -> Masterwork; otherwise rarity 1 -> Fine,
    // anything else -> Common.
    public LootGrade GradeOf(int rarity, int finishBand) =>
        finishBand >= MasterworkBand ? LootGrade.Masterwork : rarity == 1 ? LootGrade.Fine : LootGrade.Common;

    public LootGrade GradeOf(in LootGrantedPacket p) =>
        GradeOf((int)p.Rarity, (int)p.Item.Grade);

    // The look for a grade; anything else reads as Common.
    public LootGradeLook Look(LootGrade grade) =>
        grade == LootGrade.Fine ? Fine : grade == LootGrade.Masterwork ? Masterwork : Common;

    // An int x int product in `long`, floored by one divide - never a float
    // round-trip.
    public long SellValue(int baseValue, int count) =>
        baseValue <= 0 || count <= 0 ? 0 : (long)baseValue * count * SellBackBp / 10_000;

    // One grade's look. A missing channel or key reads as the `fallback` - the
    // shipped number.
    private static LootGradeLook Grade(JsonElement grades, string key, LootGradeLook fallback)
    {
        if ( grades.ValueKind != JsonValueKind.Object ||
             !grades.TryGetProperty(key, out JsonElement g) )
        {
            return fallback;
        }

        Color colour = fallback.Colour;

        if ( g.TryGetProperty("colour", out JsonElement c) &&
             c.ValueKind == JsonValueKind.Array && c.GetArrayLength() >= 3 )
        {
            // Alpha is not read and stays 1, and extra elements are ignored.
            colour = new Color(
                c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle()
            );
        }

        return new LootGradeLook(
            colour,
            Glow: Num(g, "glow", fallback.Glow),
            Range: Num(g, "range", fallback.Range)
        );
    }

    /// <summary>
    /// A key holding a non-number falls back silently, unlike a non-number colour component.
    /// </summary>
    private static float Num(JsonElement e, string key, float fallback) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(key, out JsonElement v)
        && v.ValueKind == JsonValueKind.Number
            ? v.GetSingle()
            : fallback;

    // The ONE parser, for the game and the harness alike (`Parse` takes the
    // text, so a test hands it fixtures).
    //
    // A missing key keeps the shipped value, so an older file with fewer
    // channels still reads.
    public static LootLook Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        var m = new LootLook();
        // `default` is an Undefined element, so a missing section makes every key in it fall back.
        JsonElement g = root.TryGetProperty("grades", out JsonElement gp) ? gp : default;
        JsonElement a = root.TryGetProperty("arc", out JsonElement ap) ? ap : default;

        // The int fields pass through float and are truncated: a `masterwork_band` of 2.9 reads as
        // 2. Every value is copied out before `doc` is disposed.
        return new LootLook
        {
            Common = Grade(g, "common", m.Common),
            Fine = Grade(g, "fine", m.Fine),
            Masterwork = Grade(g, "masterwork", m.Masterwork),
            MasterworkBand = (int)Num(root, "masterwork_band", m.MasterworkBand),
            ArcSeconds = Num(a, "arc_s", m.ArcSeconds),
            RiseMetres = Num(a, "rise_m", m.RiseMetres),
            ScatterMetres = Num(a, "scatter_m", m.ScatterMetres),
            RestSeconds = Num(a, "rest_s", m.RestSeconds),
            FlySeconds = Num(a, "fly_s", m.FlySeconds),
            SizeMetres = Num(a, "size_m", m.SizeMetres),
            LabelMetres = Num(a, "label_m", m.LabelMetres),
            LabelPixelMetres = Num(a, "label_px_m", m.LabelPixelMetres),
            KillMemorySeconds = Num(root, "kill_memory_s", m.KillMemorySeconds),
            SellBackBp = (int)Num(root, "sell_back_bp", m.SellBackBp),
        };
    }
}

// One grade's colour and the light it throws.
public readonly record struct LootGradeLook(Color Colour, float Glow, float Range);
