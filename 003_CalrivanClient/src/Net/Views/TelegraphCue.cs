using System;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The cue's tint across its commit time.
/// </summary>
public static class TelegraphCue
{
    /// <summary>The base tint at a damage scale of 0.</summary>
    public const float StartTint = 0.14f;

    /// <summary>The base tint at a damage scale of 1.</summary>
    public const float EndTint = 0.4f;

    /// <summary>The commit time used when none is known.</summary>
    public const long FallbackCommitMs = 350;

    /// <summary>The tint at the top of the flash that marks the wind-up's start.</summary>
    public const float FlashTint = 0.6f;

    /// <summary>The flash's rise.</summary>
    public const float RiseMs = 50f;

    /// <summary>Its fall.</summary>
    public const float FallMs = 180f;

    /// <summary>
    /// <paramref name="k"/> is the damage scale, <paramref name="msLeft"/> the time to the strike,
    /// negative while unknown, and <paramref name="commitMs"/> the warning's full span. The base
    /// tint grows with k squared; from the start of the span a flash rises over
    /// <see cref="RiseMs"/> and falls over <see cref="FallMs"/>, and the brighter of the two wins.
    /// </summary>
    public static float Tint(float k, long msLeft, long commitMs)
    {
        // 0.26 is EndTint minus StartTint, so k = 1 gives 0.4 and k = 0.5 gives 0.205.
        var tint = StartTint + 0.26f * k * k;
        var age = commitMs - msLeft;
        // A time-to-strike above the commit span, or an unknown one, shows the base tint only.
        if (age < 0 || msLeft < 0) return tint;
        // A 25 ms age gives a flash of 0.5, or tint 0.3. At 140 ms it is 1 − 90/180 = 0.5 again,
        // and from 230 ms on it is 0.
        var flash = age < RiseMs
            ? age / RiseMs
            : 1f - (age - RiseMs) / FallMs;
        return Math.Max(tint, FlashTint * Math.Clamp(flash, 0f, 1f));
    }
}
