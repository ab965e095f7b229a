using System;
using System.Text.Json;

namespace Calrivan.Client.Audio.Model;

/// <summary>audio/sfx_levels.json's authored voice block for one event: how many
/// times it may play at once, its priority tier, its volume spread and its
/// repeat guard.</summary>
/// <param name="MaxVoices">The ceiling on simultaneous plays.</param>
/// <param name="Tier">The play's priority tier.</param>
/// <param name="VolumeSpreadDb">The random volume spread, dB.</param>
public sealed record SfxVoice(int MaxVoices, SfxTier Tier, float VolumeSpreadDb)
{
    /// <summary>The default total voice count.</summary>
    public const int DefaultTotalVoices = 32;

    /// <summary>The default per-event voice ceiling.</summary>
    public const int DefaultMaxVoices = 4;

    /// <summary>The block an event without one gets.</summary>
    public static readonly SfxVoice Default = new(DefaultMaxVoices, SfxTier.World, 0f);

    /// <summary>One block from its JSON object, missing keys taking
    /// <paramref name="defaults"/>.</summary>
    public static SfxVoice Parse(JsonElement e, SfxVoice defaults)
    {
        var maxVoices = e.TryGetProperty("max_voices", out var m)
            ? m.GetInt32() : defaults.MaxVoices;
        if (maxVoices < 1) throw new FormatException($"sfx: max_voices {maxVoices} must be at least 1");

        var tier = defaults.Tier;
        // A null priority also matches `var other` and is refused.
        if (e.TryGetProperty("priority", out var p))
            tier = p.GetString() switch
            {
                "combat" => SfxTier.Combat,
                "world" => SfxTier.World,
                var other => throw new FormatException($"sfx: unknown priority '{other}' (combat or world)"),
            };

        var minGapMs = e.TryGetProperty("min_gap_ms", out var g)
            ? g.GetInt32() : defaults.MinGapMs;
        // Zero is allowed and turns the RepeatGate guard off.
        if (minGapMs < 0) throw new FormatException($"sfx: min_gap_ms {minGapMs} must not be negative");

        var volume = e.TryGetProperty("volume", out var v) ? v.GetSingle() : defaults.VolumeSpreadDb;
        // MinGapMs is not positional, so it is set here. Default keeps 0, which means no repeat
        // guard.
        return new(maxVoices, tier, volume) { MinGapMs = minGapMs };
    }

    public int MaxVoices { get; init; } = MaxVoices;
    public SfxTier Tier { get; init; } = Tier;
    public float VolumeSpreadDb { get; init; } = VolumeSpreadDb;

    /// <summary>The repeat guard: a play inside this window of the event's last
    /// play merges into it rather than stacking.</summary>
    public int MinGapMs { get; init; }

    /// <summary>The tier a play takes: an `others` source at Combat reads
    /// as Others, below the player's own Combat.</summary>
    public SfxTier TierFor(bool others) => others && Tier <= SfxTier.Combat ? SfxTier.Others : Tier;
}
