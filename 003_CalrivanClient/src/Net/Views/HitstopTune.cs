using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// One loaded hitstop profile.
/// </summary>
/// <param name="seconds">Pause per cue, in seconds. A label out of the list pauses nothing.</param>
/// <param name="playRate">0 freezes every sound; 1 plays untouched. Clamped on load.</param>
public sealed class HitstopTune(Dictionary<string, float> seconds, float playRate, float targetCooldownS)
{
    private const float MsPerSecond = 1000f;

    public float PlayRate { get; } = playRate;
    public float TargetCooldownS { get; } = targetCooldownS;

    /// <summary>
    /// The pause for a cue, in seconds. 0 when the label is out of the list.
    /// </summary>
    public float Seconds(string key) => seconds.GetValueOrDefault(key);

    /// <summary>
    /// A private copy, so a profile can start from an earlier one without sharing its table.
    /// </summary>
    public Dictionary<string, float> CopySeconds() =>
        new(seconds, StringComparer.Ordinal);

    /// <summary>
    /// One profile out of the file's JSON. Times are milliseconds there, seconds from here.
    /// </summary>
    /// <exception cref="FormatException">
    /// 'from' names a profile that isn't there.
    /// </exception>
    public static HitstopTune Parse(JsonElement profile, Func<string, HitstopTune?> earlier)
    {
        // Ordinal, so cue labels match case and all; "Hit" and "hit" are two cues.
        var seconds = new Dictionary<string, float>(StringComparer.Ordinal);
        if (profile.TryGetProperty("from", out var from))
        {
            var owner = from.GetString() ?? "";
            // Copied so the overrides below never write into the earlier profile. Only the cue
            // table is inherited; play_rate and cooldown are not.
            seconds = (earlier(owner)
                ?? throw new FormatException($"hitstop profile: unknown 'from' profile '{owner}'")).CopySeconds();
        }

        if (profile.TryGetProperty("hitstop_ms", out var ms))
        {
            // A cue here replaces an inherited one of the same label; 120 ms becomes 0.12 s.
            foreach (var cue in ms.EnumerateObject())
                seconds[cue.Name] = cue.Value.GetSingle() / MsPerSecond;
        }

        // A missing play_rate means 0, which freezes every sound.
        var rate = profile.TryGetProperty("play_rate", out var playRate)
            ? Math.Clamp(playRate.GetSingle(), 0f, 1f) : 0f;
        // A negative cooldown becomes 0, which turns the per-target cooldown off; 250 ms becomes
        // 0.25 s.
        var cm = profile.TryGetProperty("target_cooldown_ms", out var cd)
            ? Math.Max(cd.GetSingle(), 0f) / MsPerSecond : 0f;

        return new HitstopTune(seconds, rate, cm);
    }
}
