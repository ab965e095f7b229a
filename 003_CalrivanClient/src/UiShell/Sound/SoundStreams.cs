using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Godot;
using Calrivan.Client.UiShell.Sound.Model;

namespace Calrivan.Client.UiShell.Sound;

/// <summary>The audio stream for each cue id, one randomizer per cue; a cue without one gets null and plays nothing.</summary>
public sealed class SoundStreams {
    /// <summary>
    /// Shared empty instance; nothing ever fills its dictionary, so every lookup on it returns
    /// null.
    /// </summary>
    public static SoundStreams Silent { get; } = new();

    private readonly Dictionary<string, AudioStream> _streams = new(StringComparer.Ordinal);

    /// <summary>
    /// Instances come only from Silent, Load and FromResources.
    /// </summary>
    private SoundStreams() {
    }

    public AudioStream For(string cueId) => _streams.GetValueOrDefault(cueId);

    /// <summary>Loads each cue's streams from a directory holding <c>manifest.json</c>. A missing directory gives silence.</summary>
    public static SoundStreams Load(SoundCueTable table, string assetsDir) {
        ArgumentNullException.ThrowIfNull(table);
        if (assetsDir is null || !Directory.Exists(assetsDir)) {
            return Silent;
        }

        // A missing manifest yields an empty key set, which is then passed to Playable as the
        // manifest check.
        var manifest = ManifestKeys(Path.Combine(assetsDir, "manifest.json"));
        var result = new SoundStreams();
        foreach (var cue in table.Cues) {
            // Playable is given two checks, whether the file exists under assetsDir and whether
            // the manifest lists the key, and returns the keys to load.
            var playable = SoundAssets.Playable(
                cue,
                key => File.Exists(Path.Combine(assetsDir, key)),
                manifest.Contains
            );
            var randomizer = Randomizer(cue, playable, assetsDir);
            if (randomizer is not null) {
                result._streams[cue.Id] = randomizer;
            }
        }

        return result;
    }

    /// <summary>Builds each cue's randomizer from resources loaded by their <c>res://</c> path.</summary>
    public static SoundStreams FromResources(SoundCueTable table, Func<string, AudioStream> load) {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(load);
        var result = new SoundStreams();
        foreach (var cue in table.Cues) {
            var randomizer = new AudioStreamRandomizer { PlaybackMode = AudioStreamRandomizer.PlaybackModeEnum.RandomNoRepeats, RandomPitchSemitones = cue.PitchJitterSemitones };
            foreach (var alias in cue.Streams) {
                var asset = load("res://" + SoundAssets.ManifestKey(alias));
                if (asset is not null) {
                    // Inserting at the current StreamsCount appends, so streams keep the cue's
                    // alias order.
                    randomizer.AddStream(randomizer.StreamsCount, asset);
                }
            }

            // If every alias failed to load, the cue is left out rather than mapped to an empty
            // randomizer.
            if (randomizer.StreamsCount > 0) {
                result._streams[cue.Id] = randomizer;
            }
        }

        return result;
    }

    private static AudioStreamRandomizer Randomizer(
        SoundCue cue,
        IReadOnlyList<string> keys,
        string assetsDir
    ) {
        var randomizer = new AudioStreamRandomizer { PlaybackMode = AudioStreamRandomizer.PlaybackModeEnum.RandomNoRepeats, RandomPitchSemitones = cue.PitchJitterSemitones };
        foreach (var key in keys) {
            var asset = AudioStreamOggVorbis.LoadFromFile(Path.Combine(assetsDir, key));
            if (asset is not null) {
                randomizer.AddStream(randomizer.StreamsCount, asset);
            }
        }

        // Null tells Load to skip the cue.
        return randomizer.StreamsCount == 0 ? null : randomizer;
    }

    /// <summary>Asset keys the manifest lists under <c>assets</c>; none when there is no manifest.</summary>
    private static HashSet<string> ManifestKeys(string manifestPath) {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (!File.Exists(manifestPath)) {
            return keys;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
        if (!document.RootElement.TryGetProperty("assets", out var assets)) {
            return keys;
        }

        // EnumerateObject requires `assets` to be a JSON object; only the property names are kept,
        // and their values are ignored.
        foreach (var asset in assets.EnumerateObject()) {
            keys.Add(asset.Name);
        }

        return keys;
    }
}
