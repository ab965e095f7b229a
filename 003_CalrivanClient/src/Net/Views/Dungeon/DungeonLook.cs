/*
 * Loads a dungeon's visual settings from a JSON file, read through Godot's FileAccess, once per
 * path, and exposes them as read-only properties. Parse takes the root's "dungeon" object, a
 * preset picked by name from "presets", and the root's "smoke" and "practicals" members. It reads
 * each value through small helpers that return a fallback whenever a member is absent or of the
 * wrong JSON kind. The practicals element is kept so that Light can look up a fixture's light by
 * kind later and scale its energy by the preset's practical factor. Models gathers the model names
 * for preloading.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Calrivan.Client.Net.Views.Dungeon;

/// <summary>One omni light's parameters.</summary>
public readonly record struct PracticalLight(Color Colour, float Energy, float Range, float Attenuation);

/// <summary>
/// Built by Entry, where model, light and unlit each fall back on their own.
/// </summary>
public readonly record struct DungeonObjectLook(string Model, string Light, float Unlit);

/// <summary>
/// The dungeon's look, read from look.json: the models, lights and smoke of its fixtures. Every value
/// missing from the file falls back to a built-in default.
/// </summary>
public sealed class DungeonLook
{
    /// <summary>
    /// This comes from the cloned root, so it stays readable after Parse disposes the JsonDocument.
    /// On an instance not built by Parse it is the default element, which Light treats as having no
    /// entries.
    /// </summary>
    private JsonElement _practicals;

    /// <summary>
    /// These five have no initializer; Parse sets each of them.
    /// </summary>
    public DungeonObjectLook Lantern { get; private init; }
    public DungeonObjectLook Brazier { get; private init; }
    public DungeonObjectLook RestHearth { get; private init; }
    public DungeonObjectLook BrandHearth { get; private init; }
    public PracticalLight RootLight { get; private init; }

    /// <summary>
    /// Parse assigns every property below and passes the same value again as its fallback, so a
    /// changed default must be changed in both places to take effect.
    /// </summary>
    public string VentOpen { get; private init; } = "rc_vent_open";
    public string VentShut { get; private init; } = "rc_vent_shut";
    public string VentLight { get; private init; } = "lamp";
    public string TarBarrel { get; private init; } = "tar_barrel";
    public string RootModel { get; private init; } = "rc_roots_clump";
    public string GrateModel { get; private init; } = "rc_grate";
    /// <summary>The extra models of the grate's doors, by key (look.json's <c>grate.doors</c>).</summary>
    public IReadOnlyDictionary<string, string> GrateModels { get; private init; } = new Dictionary<string, string>();
    public string LeverModel { get; private init; } = "rc_lever";
    public string LeverThrownModel { get; private init; } = "rc_lever_thrown";
    public string LeverLight { get; private init; } = "lamp";
    public float GrateLift { get; private init; } = 2f;
    /// <summary>The rotted brazier's model (look.json's <c>brazier.rotted</c>).</summary>
    public string BrazierRotModel { get; private init; } = "rc_roots_clump";
    public float BrazierRotScale { get; private init; } = 0.9f;
    public IReadOnlyList<float> RootScale { get; private init; } = [0.55f, 0.85f, 1.15f];
    public IReadOnlyList<float> RootHeight { get; private init; } = [0.8f, 1.4f, 2.4f];
    public float RootsPerMetre { get; private init; } = 1.4f;
    public float BrandScale { get; private init; } = 1f;
    public string BrandLight { get; private init; } = "brand";
    /// <summary>
    /// Light multiplies each practical's energy by this; it comes from the chosen preset.
    /// </summary>
    public float Practical { get; private init; } = 1f;
    public Color Smoke { get; private init; } = new Color(0.35f, 0.29f, 0.25f, 1f);
    /// <summary>
    /// The vent's own smoke_alpha wins over the preset's, which wins over 0.3.
    /// </summary>
    public float SmokeAlpha { get; private init; } = 0.3f;
    /// <summary>
    /// The JSON number is truncated by an int cast, so 18.9 becomes 18.
    /// </summary>
    public int SmokeAmount { get; private init; } = 18;
    public float SmokeLifetime { get; private init; } = 6f;
    public float SmokeSpeed { get; private init; } = 0.5f;
    public float SmokeSizeMin { get; private init; } = 0.45f;
    public float SmokeSizeMax { get; private init; } = 1.5f;
    public Vector3 SmokeDrift { get; private init; } = new Vector3(0.25f, 0f, 0.08f);

    /// <summary>
    /// Keyed by the exact path string, so two spellings of one file are parsed twice. A Parse that
    /// throws stores nothing, so the next Load tries again.
    /// </summary>
    private static readonly Dictionary<string, DungeonLook> Cache = [];

    /// <summary>
    /// Read once per path and remembered, so later calls answer from the cache.
    /// </summary>
    public static DungeonLook Load(string path = "res://look.json")
        => Cache.TryGetValue(path, out var hit) ? hit : Cache[path] = Parse(path);

    /// <summary>
    /// Throws if the file is not valid JSON, or if the root lacks "presets" or "practicals",
    /// because those two are read with GetProperty rather than through the fallback helpers.
    /// </summary>
    private static DungeonLook Parse(string path)
    {
        // The document is disposed when Parse returns; elements kept past that point must come
        // from the clone below.
        using var doc = JsonDocument.Parse(FileAccess.GetFileAsString(path));
        var root = doc.RootElement;
        // Clone gives an element that does not depend on doc, which _practicals needs.
        var dungeon = root.Clone();
        // .as_object().get("dungeon", {}) and .as_object().get(preset, {}) beside it.
        var d = dungeon.TryGetProperty("dungeon", out var dun) ? dun : default;
        // For example, {"dungeon":{"preset":"crypt"}} selects presets.crypt; with no preset key,
        // presets.cellar is used.
        string preset = Str(d, "preset", "cellar");
        var presetElem = dungeon.GetProperty("presets");
        // An unknown preset name leaves p as the default element, so practical, smoke and
        // smoke_alpha take their fallbacks.
        var p = presetElem.TryGetProperty(preset, out var pp) ? pp : default;
        var vent = Obj(d, "vent");
        var roots = Obj(d, "roots");
        // Smoke sits at the root, beside "dungeon", not inside it.
        var smoke = dungeon.TryGetProperty("smoke", out var sm) ? sm : default;
        var rootLight = Obj(roots, "light");
        return new DungeonLook
        {
            _practicals = dungeon.GetProperty("practicals"),
            Lantern = Entry(d, "lantern", "rc_lantern", "lantern", 0f),
            Brazier = Entry(d, "brazier", "rc_brazier", "fire", 0f),
            RestHearth = Entry(d, "rest_hearth", "hearth", "hearth", 0f),
            BrandHearth = Entry(d, "brand_hearth", "fire_pit", "fire", 1f),
            VentOpen = Str(vent, "open", "rc_vent_open"),
            VentShut = Str(vent, "shut", "rc_vent_shut"),
            VentLight = Str(vent, "light", "lamp"),
            TarBarrel = Str(Obj(d, "tar_barrel"), "model", "tar_barrel"),
            RootModel = Str(roots, "model", "rc_roots_clump"),
            GrateModel = Str(Obj(d, "grate"), "model", "rc_grate"),
            GrateModels = Strings(Obj(Obj(d, "grate"), "doors")),
            LeverModel = Str(Obj(d, "grate"), "lever", "rc_lever"),
            LeverThrownModel = Str(Obj(d, "grate"), "lever_thrown", "rc_lever_thrown"),
            LeverLight = Str(Obj(d, "grate"), "light", "lamp"),
            GrateLift = Num(Obj(d, "grate"), "lift", 2f),
            BrazierRotModel = Str(Obj(Obj(d, "brazier"), "rotted"), "model", "rc_roots_clump"),
            BrazierRotScale = Num(Obj(Obj(d, "brazier"), "rotted"), "scale", 0.9f),
            RootScale = Floats(roots, "scale") ?? [0.55f, 0.85f, 1.15f],
            RootHeight = Floats(roots, "height") ?? [0.8f, 1.4f, 2.4f],
            RootsPerMetre = Num(roots, "per_metre", 1.4f),
            BrandScale = Num(Obj(d, "brand"), "scale", 1f),
            RootLight = new PracticalLight(Color.FromHtml(Str(rootLight, "color", "b45cff")),
                Num(rootLight, "energy", 1.6f), Num(rootLight, "range", 3.5f), 1f),
            BrandLight = Str(Obj(d, "brand"), "light", "brand"),
            Practical = Num(p, "practical", 1f),
            Smoke = Color.FromHtml(Str(p, "smoke", "5a4a40")),
            SmokeAlpha = Num(vent, "smoke_alpha", Num(p, "smoke_alpha", 0.3f)),
            SmokeAmount = (int)Num(smoke, "amount", 18f),
            SmokeLifetime = Num(smoke, "lifetime", 6f),
            SmokeSpeed = Num(smoke, "speed", 0.5f),
            SmokeDrift = Floats(smoke, "drift") is { Length: 3 } drift ? new Vector3(drift[0], drift[1], drift[2]) : new Vector3(0.25f, 0f, 0.08f),
            SmokeSizeMin = Floats(smoke, "size") is { Length: 2 } sz ? sz[0] : 0.45f,
            SmokeSizeMax = Floats(smoke, "size") is { Length: 2 } sz2 ? sz2[1] : 1.5f,
        };
    }

    /// <summary>Every model this look names, for preloading.</summary>
    public IEnumerable<string> Models()
    {
        // Twelve fixed names come first, with no deduplication. By default RootModel and
        // BrazierRotModel are both rc_roots_clump, so that name is yielded twice.
        foreach (string m in new[] { Lantern.Model, Brazier.Model, RestHearth.Model, BrandHearth.Model,
                     VentOpen, VentShut, TarBarrel, RootModel, GrateModel, LeverModel, LeverThrownModel, BrazierRotModel })
            yield return m;
        // Door models follow in the dictionary's enumeration order.
        foreach (string m in GrateModels.Values) yield return m;
    }

    /// <summary>One practical fixture's params from look.json's <c>practicals</c>, its energy times <see cref="Practical"/>.</summary>
    /// <remarks>A kind with no entry reads as a white light with zero energy.</remarks>
    public PracticalLight Light(string kind)
    {
        // The default element (Undefined) and a non-object "practicals" both fail the kind check
        // here, as does a kind with no entry.
        if (_practicals.ValueKind != JsonValueKind.Object || !_practicals.TryGetProperty(kind, out var p))
            return new PracticalLight(Colors.White, 0f, 1f, 1f);
        // Only energy is scaled. For example, energy 2 with Practical 0.5 gives 1, while range and
        // attenuation pass through unchanged.
        return new PracticalLight(
            Color.FromHtml(Str(p, "color", "ffffff")),
            Num(p, "energy", 0f) * Practical,
            Num(p, "range", 5f),
            Num(p, "attenuation", 1f));
    }

    /// <summary>
    /// For example, {"brazier":{"light":"torch"}} yields ("rc_brazier", "torch", 0). The "rotted"
    /// member under brazier is read separately by Parse.
    /// </summary>
    private static DungeonObjectLook Entry(JsonElement d, string key, string model, string light, float unlit)
    {
        var e = Obj(d, key);
        return new DungeonObjectLook(Str(e, "model", model), Str(e, "light", light), Num(e, "unlit", unlit));
    }

    /// <summary>String values only; a non-string member is skipped.</summary>
    private static Dictionary<string, string> Strings(JsonElement e)
    {
        var map = new Dictionary<string, string>();
        // A missing or non-object element gives an empty map.
        if (e.ValueKind != JsonValueKind.Object) return map;
        foreach (var prop in e.EnumerateObject())
            if (prop.Value.ValueKind == JsonValueKind.String) map[prop.Name] = prop.Value.GetString()!;
        return map;
    }

    /// <summary><c>x.get(key, {})</c>: the member if it is an object, else a default element.</summary>
    private static JsonElement Obj(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

    /// <summary><c>x.get(key, fallback)</c> for a string value.</summary>
    private static string Str(JsonElement e, string key, string fallback)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : fallback;

    /// <summary><c>x.get(key, fallback)</c> for a number value.</summary>
    private static float Num(JsonElement e, string key, float fallback)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetSingle() : fallback;

    /// <summary>
    /// Returns null when the member is missing or is not an array. Callers then use their own
    /// defaults, and SmokeDrift and SmokeSize also require an exact length, 3 and 2, or they take
    /// the defaults. For example, size [0.3, 2] gives a min of 0.3 and a max of 2, while [0.3]
    /// keeps 0.45 and 1.5.
    /// </summary>
    private static float[]? Floats(JsonElement e, string key)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array) return null;
        // The array is sized from GetArrayLength up front, so the index below never runs past it.
        var a = new float[v.GetArrayLength()];
        int i = 0;
        // GetSingle throws on a non-number element, so an array such as [1, "x"] makes Parse fail
        // rather than fall back.
        foreach (var x in v.EnumerateArray()) a[i++] = x.GetSingle();
        return a;
    }
}
