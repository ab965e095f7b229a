using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calrivan.Client.DevPanel;

/// <summary>
/// The live value of every setting, and the session file that remembers them across a relaunch.
/// </summary>
/// <remarks>
/// A plain class, not a node: nothing here needs the SceneTree.
/// </remarks>
public sealed class DevSettingValues
{
    // Buttons and readouts hold no value, so they never get a `_values` entry.
    private readonly Dictionary<string, DevSetting> _settings;
    private readonly Dictionary<string, object> _values = new();

    public DevSettingValues(IEnumerable<DevSetting> settings)
    {
        // ToDictionary throws on a repeated id, so every value-holding setting needs a distinct
        // Id; buttons and readouts are dropped first, so their ids are never checked.
        _settings = settings
            .Where(setting => setting is not ButtonSetting and not ReadoutSetting)
            .ToDictionary(setting => setting.Id);
        // Fills every entry up front, so Float, Bool and Text never miss a known id.
        ResetAll();
    }

    public IReadOnlyCollection<DevSetting> Settings => _settings.Values;

    /// <summary>
    /// An unknown id, a button or readout id, or an id of another kind throws instead of returning
    /// a fallback.
    /// </summary>
    public float Float(string id) => (float)_values[id];

    public bool Bool(string id) => (bool)_values[id];

    public string Text(string id) => (string)_values[id];

    /// <summary>
    /// Sets a value, returning <see langword="false"/> for an unknown id or a value of the wrong
    /// type.
    /// </summary>
    /// <remarks>
    /// A float is <i>clamped</i> into its range rather than refused.
    /// </remarks>
    public bool Set(string id, object value)
    {
        if (!_settings.TryGetValue(id, out var setting))
        {
            return false;
        }

        // Only an exact boxed type passes: a double or int for a float setting is refused. A
        // colour is lowered, so "#AABBCC" is stored as "#aabbcc".
        object? accepted = setting switch
        {
            FloatSetting { } floatSetting => value is float number ? floatSetting.Clamp(number) : null,
            BoolSetting => value is bool flag ? flag : null,
            ChoiceSetting { } choice => value is string option && choice.Options.Contains(option) ? option : null,
            ColourSetting => value is string colour && ColourSetting.IsColour(colour)
                ? colour.ToLowerInvariant()
                : null,
            _ => null,
        };

        if (accepted is null)
        {
            return false;
        }

        _values[id] = accepted;
        return true;
    }

    public void Reset(string id) => _values[id] = DefaultOf(_settings[id]);

    public void ResetAll()
    {
        foreach (var setting in _settings.Values)
        {
            _values[setting.Id] = DefaultOf(setting);
        }
    }

    /// <summary>
    /// Plain Equals on boxed values; this holds because DefaultOf clamps and lowers the same way
    /// Set does.
    /// </summary>
    public bool IsDefault(string id) => Equals(_values[id], DefaultOf(_settings[id]));

    /// <summary>The session file - every setting's current value, in id order.</summary>
    public string ToJson()
    {
        var root = new JsonObject();
        // Ordinal id order keeps the file byte-stable between saves, whatever order the settings
        // were declared in.
        foreach (var setting in _settings.Values.OrderBy(setting => setting.Id, StringComparer.Ordinal))
        {
            // Values are always float/bool/string, matching ValueOf.
            root[setting.Id] = _values[setting.Id] switch
            {
                float number => JsonValue.Create(number),
                bool flag => JsonValue.Create(flag),
                _ => JsonValue.Create((string)_values[setting.Id]),
            };
        }

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The ids a saved value named that could not be applied.
    /// </summary>
    /// <remarks>
    /// Returned rather than dropped, so a typo in the file is not mistaken for an unchanged value.
    /// </remarks>
    public IReadOnlyList<string> LoadJson(string json)
    {
        // Resetting first means ids missing from the file fall back to defaults, even when the
        // text then fails to parse.
        ResetAll();
        var unknown = new List<string>();
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (JsonException failure)
        {
            return [$"(not JSON: {failure.Message})"];
        }

        if (root is not JsonObject values)
        {
            return ["(not a JSON object)"];
        }

        foreach (var (id, node) in values)
        {
            // A JSON null is reported as unapplied, not treated as a reset.
            if (node is null || !Set(id, ValueOf(node)))
            {
                unknown.Add(id);
            }
        }

        return unknown;
    }

    /// <summary>
    /// Arrays and objects become their JSON text, which a float or bool setting then refuses.
    /// </summary>
    private static object ValueOf(JsonNode node) => node.GetValueKind() switch
    {
        JsonValueKind.Number => node.GetValue<float>(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => node.GetValue<string>(),
        _ => node.ToJsonString(),
    };

    /// <summary>
    /// Throws for any other kind, so the constructor fails when a new value-holding kind has no
    /// case here.
    /// </summary>
    private static object DefaultOf(DevSetting setting) => setting switch
    {
        FloatSetting { } floatSetting => floatSetting.Clamp(floatSetting.Default),
        BoolSetting { } boolSetting => boolSetting.Default,
        ChoiceSetting { } choice => choice.Default,
        ColourSetting { } colour => colour.Default.ToLowerInvariant(),
        _ => throw new ArgumentException($"unknown setting kind {setting.GetType().Name}", nameof(setting)),
    };

    /// <summary>
    /// Every current value on one stable line, id-ordered.
    /// </summary>
    public override string ToString() =>
        string.Join(", ", _values
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => string.Create(CultureInfo.InvariantCulture, $"{pair.Key}={pair.Value}")));
}
