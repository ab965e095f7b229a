/*
 * Builds a developer panel page of lighting controls whose starting values come from the "day"
 * preset of the CozyScene found on the client world. Each time the panel reports a change, the
 * callback stores the values and pushes an override dictionary and a held look name to that scene.
 * Override keeps only controls moved from their starting value, and keeps none while "on" is off.
 * SaveTeam runs the same Override over the stored values, then writes the result to a JSON file
 * and prints it. Saving does nothing until the panel has reported at least one change.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using Calrivan.Client.DevPanel;
using Calrivan.Client.Shell.Contracts;
using FileAccess = Godot.FileAccess;

namespace Calrivan.Client.World;

/// <summary>
/// The lighting tuning page: every knob of the cozy look, live, plus the preset as
/// the starting point. The tune lives on <see cref="CozyScene"/> as an override
/// dictionary; here each control reads the preset's value (so Day opens at Day) and
/// an untouched control means "no opinion, keep the preset".
/// </summary>
public sealed class LightingTab : IDevPanelTab
{
    public const string TeamFile = "res://lighting_tuning.json";
    /// <summary>
    /// "clock" is the default hold, and the change callback sends it to the scene as an empty look
    /// name.
    /// </summary>
    private static readonly string[] Holds = ["clock", "day", "golden", "night", "cellar", "mine", "cave"];
    /// <summary>
    /// The first item of each tuple is both the override dictionary key and the JSON key; Min, Max
    /// and Step set the slider.
    /// </summary>
    private static readonly (string K, string Label, string Group, float Min, float Max, float Step)[] Floats =
    [
        ("pitch", "Sun height (degrees below the horizon)", "Sun", -85f, -5f, 1f),
        ("yaw", "Sun direction (degrees)", "Sun", -180f, 180f, 1f),
        ("sun_energy", "Sun strength", "Sun", 0f, 6f, 0.05f),
        ("shadow", "Shadow darkness (1 full)", "Sun", 0f, 1f, 0.01f),
        ("sun_angular", "Shadow softness (sun size, degrees)", "Sun", 0f, 6f, 0.1f),
        ("exposure", "Exposure", "Tone", 0.3f, 2f, 0.01f),
        ("agx_contrast", "Contrast", "Tone", 1f, 2.5f, 0.01f),
        ("grade", "Grade strength", "Tone", 0f, 1f, 0.01f),
        ("glow", "Glow", "Tone", 0f, 1f, 0.01f),
        ("ambient_energy", "Ambient strength", "Fill", 0f, 1.5f, 0.01f),
        ("sky_ambient", "Sky share of the ambient", "Fill", 0f, 1f, 0.01f),
        ("shade_energy", "Shade fill in cast shadows", "Fill", 0f, 1.5f, 0.01f),
        ("bounce", "Warm ground bounce", "Fill", 0f, 1f, 0.01f),
        ("rim", "Rim light", "Fill", 0f, 1f, 0.01f),
        ("backlight", "Backlight halo", "Fill", 0f, 1f, 0.01f),
        ("fog_density", "Fog density", "Air", 0f, 0.01f, 0.0001f),
        ("haze", "Dryrot haze", "Air", 0f, 1f, 0.01f),
        ("fog_near", "Distance fog starts (metres; 0 off)", "Air", 0f, 160f, 1f),
        ("fog_curve", "Distance fog ramp (under 1 thicker early)", "Air", 0.2f, 3f, 0.05f),
        ("fog_far", "Distance fog at the streamed edge (1 opaque)", "Air", 0f, 1f, 0.01f),
    ];
    /// <summary>
    /// Colours are edited as "#rrggbb" text, and the leading '#' is stripped before they reach the
    /// override.
    /// </summary>
    private static readonly (string K, string Label, string Group)[] Colours =
    [
        ("sun", "Sun colour", "Sun"),
        ("grade_shadow", "Grade: shadow tint", "Tone"),
        ("grade_highlight", "Grade: highlight tint", "Tone"),
        ("ambient", "Ambient colour", "Fill"),
        ("shade", "Shade fill colour", "Fill"),
        ("sky_top", "Sky top", "Air"),
        ("sky_horizon", "Sky horizon", "Air"),
        ("fog", "Fog colour", "Air"),
    ];

    public string Id => "lighting";
    public string Title => "Lighting";
    public int Order => 20;

    /// <summary>
    /// Values from the most recent panel change; null until the first change arrives.
    /// </summary>
    private DevSettingValues _last;

    public DevPanelTabContent Build(DevPanelContext context)
    {
        // The scene is looked up again on each call, so it follows whatever world the context
        // holds at that moment.
        CozyScene Look() => CozyScene.Of(context.Get<ClientContext>()?.World);
        // Null when no scene is found; then Number falls back to each slider's Min and Hex falls
        // back to "#808080".
        Godot.Collections.Dictionary dflt = Look()?.Preset("day");
        List<DevSetting> items = [
            new ChoiceSetting("hold", "Hold a look (clock: follow the time of day; cellar, mine, cave: the dungeon looks)", "Look", Holds, "clock"),
            new BoolSetting("on", "Use my changes", "Look", true),
            new ReadoutSetting("now", "Showing", "Look", () => Look()?.LookName ?? "-"),
            new ButtonSetting("save", $"Save for the team ({TeamFile.Replace("res://", "client/")})", "Look", SaveTeam),
        ];
        // If the preset has no "exposure" entry, for example, that slider starts at its Min of
        // 0.3.
        foreach (var (k, label, group, min, max, step) in Floats)
            items.Add(new FloatSetting(k, label, group, min, max, Number(dflt, k, min), step));
        foreach (var (k, label, group) in Colours)
            items.Add(new ColourSetting(k, label, group, Hex(dflt, k)));
        return new DevPanelTabContent(items, values =>
        {
            _last = values;
            Look()?.LookOverride(Override(values), values.Text("hold") == "clock" ? "" : values.Text("hold"));
        });
    }

    /// <summary>Only what differs from the preset goes in: untouched keeps it.</summary>
    private static Godot.Collections.Dictionary Override(DevSettingValues values)
    {
        Godot.Collections.Dictionary o = [];
        // With "on" switched off the dictionary is empty, so every knob falls back to the preset.
        if (!values.Bool("on")) return o;
        // IsDefault compares against the starting value taken from the preset at build time, not
        // against the preset's current value.
        foreach (var (k, _, _, _, _, _) in Floats.Where(f => !values.IsDefault(f.K)))
            o[k] = values.Float(k);
        foreach (var (k, _, _) in Colours.Where(c => !values.IsDefault(c.K)))
            o[k] = values.Text(k).TrimStart('#');
        return o;
    }

    /// <summary>
    /// The look worth keeping, as a file: the hold and only the values that differ
    /// from the preset. The console line beside it is the same text.
    /// </summary>
    private void SaveTeam()
    {
        if (_last is null) return;
        JsonObject changed = [];
        // Colour text is kept as it is, while numbers are rounded to 4 places, so 0.123456 becomes
        // 0.1235.
        foreach (var (k, v) in Override(_last))
            changed[k.AsString()] = v.VariantType == Variant.Type.String
                ? JsonValue.Create(v.AsString())
                : JsonValue.Create(System.Math.Round(v.AsDouble(), 4));
        JsonObject file = new()
        {
            ["hold"] = _last.Text("hold"),
            ["changed"] = changed,
        };
        string json = file.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        string dest = ProjectSettings.GlobalizePath(TeamFile);
        // Only IO and permission failures are caught and logged; any other exception propagates.
        try { File.WriteAllText(dest, json + "\n"); GD.Print($"LIGHTING_TUNING saved {dest}"); }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException)
        { GD.PrintErr($"LIGHTING_TUNING could not write {dest}: {e.Message}"); }
        // The compact JSON is printed whether or not the file write succeeded.
        GD.Print("LIGHTING_TUNING " + file.ToJsonString());
    }

    /// <summary>
    /// Accepts both Float and Int variants; a missing key or any other type gives the fallback.
    /// </summary>
    private static float Number(Godot.Collections.Dictionary preset, string key, float fallback) =>
        preset is not null && preset.TryGetValue(key, out Variant v)
        && v.VariantType is Variant.Type.Float or Variant.Type.Int ? (float)v.AsDouble() : fallback;

    private static string Hex(Godot.Collections.Dictionary preset, string key)
    {
        if (preset is null || !preset.TryGetValue(key, out Variant v) || v.VariantType != Variant.Type.String)
            return "#808080";
        // A value of "FFAA00" or "#FFAA00" both come out as "#ffaa00".
        return "#" + v.AsString().TrimStart('#').ToLower(CultureInfo.InvariantCulture);
    }
}
