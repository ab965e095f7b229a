using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Calrivan.Client.Audio.Model;

/// <summary>
/// audio/sfx_levels.json in memory: a uniform SFX floor, one dB number per
/// category, an event -> category map, and the limiter settings.
/// </summary>
public sealed class SfxLevels
{
    /// <summary>Res path of the levels file, for the Godot loader.</summary>
    public const string Path = "res://audio/sfx_levels.json";

    readonly Dictionary<string, float> _categories = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _events = new(StringComparer.Ordinal);

    /// <summary>The uniform floor every event starts from.</summary>
    public float SfxDb { get; private init; }

    /// <summary>The category names and their dB.</summary>
    public IReadOnlyDictionary<string, float> Categories => _categories;

    /// <summary>An event's category; "" for one the file does not name.</summary>
    public string CategoryOf(string eventId) => _events.GetValueOrDefault(eventId, "");

    /// <summary>The dB an event's take plays at: the uniform floor, then its row.</summary>
    public float EventDb(string eventId)
        => SfxDb + _categories.GetValueOrDefault(CategoryOf(eventId), 0f);

    /// <summary>An event's dB capped at the `others` row; without that row,
    /// the event's own dB.</summary>
    public float OthersDb(string eventId)
        => _categories.TryGetValue(Others, out var headroom)
            ? SfxDb + Math.Min(headroom, _categories.GetValueOrDefault(CategoryOf(eventId), 0f))
            : EventDb(eventId);

    /// <summary>The category name of the `others` row.</summary>
    public const string Others = "others";

    /// <summary>The `ui` category's dB.</summary>
    public float UiDb => _categories.GetValueOrDefault("ui", 0f);

    /// <summary>One-line description: the floor, then every category.</summary>
    public string Summary()
        => string.Format(CultureInfo.InvariantCulture, "sfx {0:+0;-0;0} dB  ", SfxDb)
           + string.Join("  ", _categories.Select(c =>
               string.Format(CultureInfo.InvariantCulture, "{0} {1:+0;-0;0}", c.Key, c.Value)));

    /// <summary>
    /// Reads the file; an event naming an unknown category is refused.
    /// </summary>
    public static SfxLevels Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // Every key read here is required; a missing one throws from GetProperty.
        var limiter = root.GetProperty("limiter");
        var levels = new SfxLevels
        {
            SfxDb = root.GetProperty("sfx_db").GetSingle(),
            LimiterCeilingDb = limiter.GetProperty("ceiling_db").GetSingle(),
            LimiterReleaseS = limiter.GetProperty("release_s").GetSingle(),
        };
        // Categories are read before events so the check below sees all of them; a repeated name
        // keeps the later value.
        foreach (var c in root.GetProperty("categories").EnumerateObject())
            levels._categories[c.Name] = c.Value.GetSingle();
        foreach (var e in root.GetProperty("events").EnumerateObject())
        {
            var category = e.Value.GetString() ?? "";
            if (!levels._categories.ContainsKey(category))
                throw new FormatException($"sfx levels: {e.Name} has unknown category {category}");
            levels._events[e.Name] = category;
        }
        return levels;
    }

    /// <summary>The limiter ceiling, dBFS.</summary>
    public float LimiterCeilingDb { get; private init; } = -1f;

    /// <summary>The limiter release, seconds.</summary>
    public float LimiterReleaseS { get; private init; } = 0.1f;
}
