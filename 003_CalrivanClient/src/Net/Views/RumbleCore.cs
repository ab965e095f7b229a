using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// One beat a controller plays: the motor levels, 0 to 1, for one duration.
/// </summary>
/// <param name="Weak">Motor intensity, 0 to 1. <see cref="Peak"/> is the stronger of the two.</param>
/// <param name="Strong">Motor intensity, 0 to 1. <see cref="Peak"/> is the stronger of the two.</param>
/// <param name="DurationS">How long, in seconds.</param>
public readonly record struct RumblePulse(float Weak, float Strong, float DurationS)
{
    /// <summary>The stronger of the two motors, for yielding to one already playing.</summary>
    public float Peak => Math.Max(Weak, Strong);

    /// <summary>
    /// As played on this controller: each motor scaled and clamped to 0 to 1.
    /// </summary>
    public RumblePulse Scaled(float scale) => this with
    {
        Weak = Math.Clamp(Weak * scale, 0f, 1f),
        Strong = Math.Clamp(Strong * scale, 0f, 1f),
    };
}

/// <summary>
/// A named pattern per cue.
/// </summary>
public sealed class RumbleTune
{
    private const float MsPerSecond = 1000f;

    private readonly Dictionary<string, RumblePulse[]> _patterns;

    private RumbleTune(Dictionary<string, RumblePulse[]> patterns) => _patterns = patterns;

    /// <summary>A cue's pattern, empty when rumble is off or the label is unknown.</summary>
    public IReadOnlyList<RumblePulse> Pattern(string key) => _patterns.GetValueOrDefault(key) ?? [];

    /// <summary>
    /// Every pattern out of a profile's <c>rumble</c> object.
    /// </summary>
    /// <remarks>Milliseconds in and seconds out — <see cref="RumblePulse.DurationS"/>
    /// is what the track plays from.</remarks>
    public static RumbleTune Parse(JsonElement rumble)
    {
        var patterns = new Dictionary<string, RumblePulse[]>(StringComparer.Ordinal);
        foreach (var cue in rumble.EnumerateObject())
        {
            // A cue whose value isn't an array is skipped, not rejected.
            if (cue.Value.ValueKind != JsonValueKind.Array) continue;
            var pattern = new RumblePulse[cue.Value.GetArrayLength()];
            var i = 0;
            foreach (var step in cue.Value.EnumerateArray())
            {
                // "ms" is required: a missing one reads as 0 and fails the check below.
                // float.MaxValue leaves it with no upper limit.
                var ms = Number(step, "ms", float.MaxValue);
                if (ms <= 0) throw new FormatException($"rumble {cue.Name}: step {i} needs \"ms\" above 0");
                // A missing motor level reads as 0, that motor off. Levels outside 0 to 1 throw.
                // 80 ms becomes 0.08 s.
                pattern[i++] = new RumblePulse(Number(step, "weak", 1f), Number(step, "strong", 1f),
                    ms / MsPerSecond);
            }
            // A cue named twice keeps the last pattern.
            patterns[cue.Name] = pattern;
        }
        return new RumbleTune(patterns);
    }

    private static float Number(JsonElement step, string name, float max)
    {
        var n = step.TryGetProperty(name, out var e) ? e.GetSingle() : 0f;
        if (n < 0 || n > max) throw new FormatException($"rumble: \"{name}\" {n} is outside 0 to {max}");
        return n;
    }

    /// <summary>
    /// No pattern at all.
    /// </summary>
    public static RumbleTune None { get; } = new(new Dictionary<string, RumblePulse[]>(StringComparer.Ordinal));
}

/// <summary>
/// Plays one cue's pattern on a track of its own.
/// </summary>
public sealed class RumbleTrack
{
    private int _next;
    private float _dueS;

    /// <summary>
    /// Starts a pattern, unless the one playing still has a stronger pulse ahead than this one at
    /// its scale. False when nothing starts.
    /// </summary>
    /// <param name="pattern">The cue's pattern at full scale.</param>
    /// <param name="nowS">The current playback time.</param>
    /// <param name="scale">
    /// 0 plays nothing, 1 plays in full.
    /// </param>
    public bool Start(IReadOnlyList<RumblePulse> pattern, float nowS, float scale)
    {
        // An empty pattern or a zero scale leaves the playing pattern untouched.
        if (pattern.Count == 0 || scale <= 0) return false;
        // The playing pattern yields unless what it has left is strictly stronger. With 0.8 ahead,
        // a peak-1.0 pattern at scale 0.5 (0.5) is refused; at an equal peak the new one starts.
        if (nowS < _endS && RemainingPeak(nowS) > PeakOf(pattern) * scale) return false;

        _steps.Clear();
        var end = nowS;
        foreach (var pulse in pattern)
        {
            _steps.Add(pulse.Scaled(scale));
            end += pulse.DurationS;
        }
        _next = 0;
        // The first pulse is due at once. Later ones are due at the sum of the durations before
        // them.
        _dueS = nowS;
        _endS = end;
        return true;
    }

    /// <summary>
    /// The scaled pulse due at <paramref name="nowS"/>, or null. Each call takes at most one, so a
    /// zero-length pulse comes due the same instant as the next.
    /// </summary>
    public RumblePulse? Due(float nowS)
    {
        if (_next >= _steps.Count || nowS < _dueS) return null;
        var pulse = _steps[_next++];
        // Due times advance by schedule, not from nowS, so a caller that polls late catches up one
        // pulse per call.
        _dueS += pulse.DurationS;
        return pulse;
    }

    /// <summary>True while a pattern is still being played out.</summary>
    public bool Running(float nowS) => nowS < _endS;

    /// <summary>The strongest of what a playing pattern has yet to play, this step included.</summary>
    private float RemainingPeak(float nowS)
    {
        var peak = 0f;
        var end = _endS;
        // Walks back from the end and stops at the step that started at or before nowS, so the
        // current step and all later ones count. It is only called while nowS is before _endS.
        for (var i = _steps.Count - 1; i >= 0; i--)
        {
            end -= _steps[i].DurationS;
            peak = Math.Max(peak, _steps[i].Peak);
            if (end <= nowS) break;
        }
        return peak;
    }

    private static float PeakOf(IReadOnlyList<RumblePulse> pattern)
    {
        var peak = 0f;
        foreach (var pulse in pattern) peak = Math.Max(peak, pulse.Peak);
        return peak;
    }

    private readonly List<RumblePulse> _steps = [];
    /// <summary>
    /// Negative infinity, so a fresh track is never Running and its first Start always goes
    /// through.
    /// </summary>
    private float _endS = float.NegativeInfinity;
}
