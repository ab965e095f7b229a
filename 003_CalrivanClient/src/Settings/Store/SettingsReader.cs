using Calrivan.Client.Settings.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calrivan.Client.Settings.Store;

/// <summary>
/// Reads each setting on its own. A bad value adds a warning to the caller's list and yields the
/// fallback passed in, so one broken entry never fails the whole load.
/// </summary>
public sealed class SettingsReader
{
    /// <summary>
    /// This list is shared with the caller, which reads the warnings back. This class only appends
    /// to it.
    /// </summary>
    private readonly List<string> _w;

    internal SettingsReader(List<string> warnings) => _w = warnings;

    // a value that fails to parse is not a reason to refuse the rest of the file
    private T Get<T>(JsonObject o, string key, T fallback, Func<JsonNode, T> parse)
    {
        // A missing key, a JSON null or a missing block is not an error. It returns the fallback
        // with no warning.
        if (o is null || !o.TryGetPropertyValue(key, out var n) || n is null) return fallback;
        try
        {
            return parse(n);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or JsonException or ArgumentException)
        {
            _w.Add($"settings: bad value for '{key}' skipped");
            return fallback;
        }
    }

    public bool Bool(JsonObject o, string k, bool d) => Get(o, k, d, n => n.GetValue<bool>());
    public int Int(JsonObject o, string k, int d) => Get(o, k, d, n => n.GetValue<int>());
    public long Long(JsonObject o, string k, long d) => Get(o, k, d, n => n.GetValue<long>());

    // A value inside a stated range. The range check rejects NaN (every comparison with NaN is false)
    // and the infinities directly.
    public float Bounded(JsonObject o, string k, float d, float min, float max) => Get(o, k, d, n =>
    {
        double v = n.GetValue<double>();
        // Out of range falls back rather than being clamped. An interfaceScale of 3 gives the held
        // value, not 2.5.
        return v >= min && v <= max ? (float)v : throw new FormatException("out of range");
    });

    public string Str(JsonObject o, string k, string d) => Get(o, k, d, n => n.GetValue<string>());

    public T Enum<T>(JsonObject o, string k, T d) where T : struct, Enum =>
        Get(o, k, d, n => SettingsJson.TryName<T>(n.GetValue<string>(), out var v) ? v : throw new FormatException("unknown enum name"));

    /// <summary>
    /// Entries that are not strings are dropped without a warning. An empty array gives an empty
    /// list, and a non-array falls back with one warning.
    /// </summary>
    public IReadOnlyList<string> Strings(JsonObject o, string k, IReadOnlyList<string> d) =>
        Get(o, k, d, n => n.AsArray().Where(x => x is JsonValue v && v.TryGetValue<string>(out _)).Select(x => x!.GetValue<string>()).ToArray());

    internal CameraSettings Camera(JsonObject o, CameraSettings c) => new(Bool(o, "runInBackground", c.RunInBackground));

    internal InterfaceSettings Interface(JsonObject o, InterfaceSettings i) => new(Bounded(o, "interfaceScale", i.InterfaceScale, 0.5f, 2.5f))
    {
        TextSize = Bounded(o, "textSize", i.TextSize, 0.75f, 2f),
        ReduceMotion = Bool(o, "reduceMotion", i.ReduceMotion),
        CameraShake = Bounded(o, "cameraShake", i.CameraShake, 0f, 1f),
        ColourTheme = Enum(o, "colourTheme", i.ColourTheme),
        PromptStyle = Enum(o, "promptStyle", i.PromptStyle),
        HeldActionMode = Enum(o, "heldActionMode", i.HeldActionMode),
        NotificationCategoryMutes = Strings(o, "notificationCategoryMutes", i.NotificationCategoryMutes),
        PauseOnUrgent = Bool(o, "pauseOnUrgent", i.PauseOnUrgent),
    };

    internal IdentitySettings Identity(JsonObject o, IdentitySettings id) => new(Str(o, "localeCode", id.LocaleCode))
    {
        PilotLook = Str(o, "pilotLook", id.PilotLook),
        PilotNickname = Str(o, "pilotNickname", id.PilotNickname),
    };

    internal GraphicsSettings Graphics(JsonObject o, GraphicsSettings g) => new(Enum(o, "antiAliasing", g.AntiAliasing), Bool(o, "verticalSync", g.VerticalSync), Int(o, "verticalSyncCount", g.VerticalSyncCount))
    {
        Preset = Enum(o, "preset", g.Preset),
        Shadows = Enum(o, "shadows", g.Shadows),
    };

    internal AudioSettings Audio(JsonObject o, AudioSettings a)
    {
        if (o is null) return a;
        a = a with { MuteInBackground = Bool(o, "muteInBackground", a.MuteInBackground) };
        // A missing or non-array 'volumes' keeps every held volume, with no warning.
        if (o["volumes"] is not JsonArray arr) return a;

        float[] vs = a.Volumes.ToArray();
        // Pairs by index up to the shorter length. With four held volumes and six stored, the last
        // two stored are ignored. With two stored, the last two held ones stay.
        for (int i = 0; i < vs.Length && i < arr.Count; i++)
        {
            // A null or non-numeric entry keeps its previous value and is warned about.
            try
            {
                // Clamped rather than refused, unlike Bounded: a stored 1.4 becomes 1.
                vs[i] = Math.Clamp((float)arr[i]!.GetValue<double>(), 0f, 1f);
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or NullReferenceException)
            {
                _w.Add($"settings: bad volume {i} skipped");
            }
        }
        return a with { Volumes = vs };
    }

    internal IReadOnlyDictionary<string, InputBinding> Overrides(JsonObject o, IReadOnlyDictionary<string, InputBinding> d)
    {
        if (o is null) return d;

        // Seeded from the defaults and merged over them, not copied from the file: a binding an older file
        // never wrote must still come back as the default rather than an empty slot.
        var ov = new Dictionary<string, InputBinding>(d, StringComparer.Ordinal);
        foreach (var kv in o)
        {
            // A non-string value is skipped and warned, same as an unparseable one, so that one bad entry
            // cannot take the rest of the block down with it.
            if (kv.Value is JsonValue p && p.TryGetValue<string>(out string? s) && SettingsJson.TryParseBinding(s, out var ib)) ov[kv.Key] = ib;
            else _w.Add($"settings: unparseable binding for '{kv.Key}' skipped");
        }
        return ov;
    }

    internal IReadOnlyDictionary<string, WindowRecord> Windows(JsonObject o, IReadOnlyDictionary<string, WindowRecord> d)
    {
        if (o is null) return d;

        // Window names match regardless of case, so a stored 'Map' replaces a held 'map'. Binding
        // names above are matched exactly.
        var ws = new Dictionary<string, WindowRecord>(d, StringComparer.OrdinalIgnoreCase);
        foreach (var kv in o)
        {
            try
            {
                // A non-object record, or a missing or short position or size, throws one of the
                // caught exceptions. The record held under that name is then kept.
                var pos = FiniteVector(kv.Value!["position"]!.AsArray());
                var size = FiniteVector(kv.Value["size"]!.AsArray());
                var body = kv.Value.AsObject();
                // Only consulted when 'docked' is present but unreadable. A new name counts as
                // docked, and a held one keeps its state.
                bool docked = !ws.TryGetValue(kv.Key, out var e) || e.Docked;

                // A record without 'docked' is always docked, whatever was held before.
                ws[kv.Key] = new WindowRecord(pos, size)
                {
                    Docked = !body.ContainsKey("docked") || Bool(body, "docked", docked),
                };
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException or NullReferenceException or ArgumentOutOfRangeException)
            {
                _w.Add($"settings: bad window record '{kv.Key}' skipped");
            }
        }
        return ws;
    }

    // Every registered section, through its own read delegate. A section whose block the file lacks
    // keeps the value already in the collection.
    internal SettingsSectionValues Sections(JsonObject root, SettingsSectionValues earlier)
    {
        foreach (var s in SettingsSections.All)
        {
            // A missing group or key, or a non-object at either level, counts as absent.
            var o = (root[s.Group] as JsonObject)?[s.Key] as JsonObject;
            if (o is not null) earlier = earlier.With(s.Type, s.Read(this, o, earlier.Get(s.Type) ?? s.Default));
        }
        return earlier;
    }

    // Both components of a stored position/size must be finite, not just one of them.
    private static Godot.Vector2 FiniteVector(JsonArray pair)
    {
        // Entries past the second are ignored.
        var v = new Godot.Vector2((float)pair[0]!.GetValue<double>(), (float)pair[1]!.GetValue<double>());
        return !float.IsFinite(v.X) || !float.IsFinite(v.Y) ? throw new FormatException("not finite") : v;
    }
}
