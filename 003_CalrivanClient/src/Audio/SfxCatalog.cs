/*
 * Builds a by-id lookup of sound events from JSON text. Parse reads the optional "voice_budget"
 * and "range" blocks first, because the values they yield become the fallbacks that each event's
 * own voice and range settings start from. It then reads every entry under the required "events"
 * object, and last the optional monster "voices". An event whose files array is empty or holds a
 * null raises FormatException. Missing event properties default to bus WorldEffects, volume 0,
 * pitch 0, pitch scale 1, and loop and ducking off.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Godot;
using Calrivan.Client.Audio.Model;

namespace Calrivan.Client.Audio;

public sealed class SfxCatalog
{
    public const string Path = "res://audio/sfx.json";
    public const string Folder = "res://audio/sfx/";
    public const float DefaultEarM = 6f;

    /// <summary>
    /// Ordinal comparison makes ids case-sensitive and independent of culture.
    /// </summary>
    private readonly Dictionary<string, SfxEvent> _events = new(System.StringComparer.Ordinal);

    public IReadOnlyCollection<SfxEvent> Events => _events.Values;

    /// <summary>Null for unknown ids.</summary>
    public SfxEvent? Find(string id) => _events.GetValueOrDefault(id);

    /// <summary>Monster sound rows; <see cref="MonsterVoices.None"/> when none ship.</summary>
    public MonsterVoices Voices { get; private set; } = MonsterVoices.None;

    /// <summary>Simultaneous voices the mixer budget admits.</summary>
    public int TotalVoices { get; private set; } = 32;

    /// <summary>Nominal ear depth in metres.</summary>
    public float EarM { get; private set; } = DefaultEarM;

    /// <summary>Own-presence level in dB, or null for no such tier. Pulled from JSON.</summary>
    public float? OwnDb { get; private set; }

    public static SfxCatalog Parse(string json)
    {
        var catalog = new SfxCatalog();
        using var doc = JsonDocument.Parse(json);
        var voice = SfxVoice.Default;
        if (doc.RootElement.TryGetProperty("voice_budget", out var budget))
        {
            // The parsed budget replaces SfxVoice.Default as the base that each event's Voice is
            // parsed against.
            voice = SfxVoice.Parse(budget, voice);
            if (budget.TryGetProperty("total_voices", out var total))
                catalog.TotalVoices = total.GetInt32();
        }
        var range = SfxRange.Default;
        if (doc.RootElement.TryGetProperty("range", out var document))
        {
            range = SfxRange.Parse(document, range);
            if (document.TryGetProperty("ear_m", out var ear))
                catalog.EarM = ear.GetSingle();
            if (document.TryGetProperty("own_db", out var own))
                catalog.OwnDb = own.GetSingle();
        }
        // GetProperty throws KeyNotFoundException when "events" is absent, so that key is
        // required.
        foreach (var item in doc.RootElement.GetProperty("events").EnumerateObject())
        {
            var value = item.Value;
            var files = new List<string>();
            foreach (var file in value.GetProperty("files").EnumerateArray())
                files.Add(file.GetString() ?? throw new System.FormatException($"sfx {item.Name}: null file"));
            if (files.Count == 0) throw new System.FormatException($"sfx {item.Name}: no files");
            // Assigning through the indexer means a repeated event name keeps the last definition.
            catalog._events[item.Name] = new SfxEvent(
                item.Name,
                files,
                value.TryGetProperty("bus", out var bus) ? bus.GetString() ?? "WorldEffects" : "WorldEffects",
                value.TryGetProperty("volume_db", out var db) ? db.GetSingle() : 0f,
                value.TryGetProperty("pitch", out var pitch) ? pitch.GetSingle() : 0f,
                value.TryGetProperty("ducks_music", out var ducks) && ducks.GetBoolean())
            {
                PitchScale = value.TryGetProperty("pitch_scale", out var scale) ? scale.GetSingle() : 1f,
                Loop = value.TryGetProperty("loop", out var loop) && loop.GetBoolean(),
                Voice = SfxVoice.Parse(value, voice),
                Range = SfxRange.Parse(value, range),
            };
        }
        if (doc.RootElement.TryGetProperty("voices", out var voices))
            catalog.Voices = MonsterVoices.Parse(voices);
        return catalog;
    }

    /// <summary>
    /// Invariant culture keeps the count's text the same under any locale.
    /// </summary>
    public override string ToString() => _events.Count.ToString(CultureInfo.InvariantCulture) + " sfx events";
}
