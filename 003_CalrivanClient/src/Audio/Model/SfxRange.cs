using System;
using System.Text.Json;

namespace Calrivan.Client.Audio.Model;

/// <summary>audio/sfx_levels.json's authored range block for one event: how
/// quickly a world SFX thins with distance, and where it goes silent.</summary>
/// <param name="UnitM">Distance up to which a source plays at full level.</param>
/// <param name="MaxM">Distance at which it stops being audible at all.</param>
public sealed record SfxRange(float UnitM, float MaxM)
{
    const float Epsilon = 1e-5f;

    /// <summary>
    /// Full level out to 4 m, and silent from 36 m.
    /// </summary>
    public static readonly SfxRange Default = new(4, 36);

    /// <summary>One range from its JSON object, missing keys taking
    /// <paramref name="defaults"/>.</summary>
    public static SfxRange Parse(JsonElement e, SfxRange defaults)
    {
        var unitM = e.TryGetProperty("unit_m", out var u) ? u.GetSingle() : defaults.UnitM;
        var maxM = e.TryGetProperty("max_m", out var max) ? max.GetSingle() : defaults.MaxM;
        // Together these keep both logarithms finite for 0 <= d < max_m.
        if (unitM <= 0) throw new FormatException($"sfx: unit_m {unitM} must be above 0");
        if (maxM <= unitM) throw new FormatException($"sfx: max_m {maxM} must be past unit_m {unitM}");
        return new(unitM, maxM);
    }

    /// <summary>Whether a source is audible at this distance at all — the same
    /// <c>d &lt; max_m</c> test <see cref="GainDb"/> answers with a finite number.</summary>
    public bool InEarshot(float distanceM) => distanceM < MaxM;

    /// <summary>An event's trim for a listener at this distance:
    ///
    ///   trim = own_db - gain_db
    /// </summary>
    public float TrimDb(float earM, float ownDb) => ownDb - GainDb(earM);

    /// <summary>The distance gain:
    ///
    ///   gain_db = min(0, -20·log10(d/unit + ε)) + 20·log10(1 - d/max)
    ///
    /// full level inside unit_m, 1/r beyond it, tapering to -inf at max_m.</summary>
    public float GainDb(float distanceM)
    {
        // Out of earshot, TrimDb becomes +infinity.
        if (!InEarshot(distanceM))
            return float.NegativeInfinity;   // d >= max_m: hearing ends here
        // ε keeps d = 0 finite. Only the first term is clamped to 0; the taper term applies at
        // every distance. With the default range, d 2 gives about -0.5 dB and d 8 gives -6.0 -
        // 2.2, about -8.2 dB.
        return MathF.Min(0f, -20f * MathF.Log10(distanceM / UnitM + Epsilon))
             + 20f * MathF.Log10(1f - distanceM / MaxM);
    }
}
