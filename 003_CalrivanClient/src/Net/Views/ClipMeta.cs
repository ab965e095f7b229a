using System;
using System.Collections.Generic;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// A clip as the engine sees it: how many frames, whether it loops, and what was measured on
/// it: speeds, event frames, travel per step and when each foot is planted.
/// </summary>
/// <param name="Speeds">
/// Metres per second by build; the <see cref="Turn"/> entry holds degrees per second.
/// </param>
public readonly record struct ClipMeta(
    int Frames,
    bool Loop,
    IReadOnlyDictionary<string, float>? Speeds = null,
    int Contact = -1,
    int TrailFrom = -1,
    int TrailTo = -1,
    int DrawFrom = -1,
    int DrawTo = -1
)
{
    public const float Fps = 30f;

    /// <summary>Dictionary keys, spelled in one place.</summary>
    public const string Cycle = "cycle";

    public const string Turn = "turn";

    /// <summary>
    /// Example: 45 frames last 1.5 s.
    /// </summary>
    public float Length => Frames / Fps;

    /// <summary>Distance travelled in each 20 ms step, in millimetres.</summary>
    public int[]? TravelMm { get; init; }

    /// <summary>
    /// Per leg, the frame intervals in which that foot is planted, as
    /// <c>[from,to, from,to, ...]</c>.
    /// </summary>
    public float[][]? Planted { get; init; }

    /// <summary>Metres travelled after <paramref name="ms"/> milliseconds; 0 when not measured.</summary>
    public float TravelAt(float ms)
    {
        if (TravelMm == null)
        {
            return 0f;
        }
        // Negative times count as 0. Example: TravelMm [10, 20, 30] at 50 ms gives 2.5 steps, 10 +
        // 20 + 0.5 × 30 = 45 mm, returned as 0.045 m. Past the last step the total stays at the
        // full sum.
        float steps = MathF.Max(ms, 0f) / 20f;
        float mm = 0f;
        for (int i = 0; i < TravelMm.Length && i < steps; i++)
        {
            mm += TravelMm[i] * MathF.Min(1f, steps - i);
        }
        return mm / 1000f;
    }

    public float TravelEndMs => (TravelMm?.Length ?? 0) * 20;

    /// <summary>Is <paramref name="leg"/> planted at <paramref name="frame"/>? Null when not measured.</summary>
    public bool? PlantedAt(int leg, float frame)
    {
        if (Planted == null)
        {
            return null;
        }
        // leg must index Planted. Bounds are inclusive at both ends, and an unpaired last value is
        // ignored.
        float[] ivs = Planted[leg];
        for (int k = 0; k + 1 < ivs.Length; k += 2)
        {
            if (frame >= ivs[k] && frame <= ivs[k + 1])
            {
                return true;
            }
        }
        return false;
    }

    public float TurnDegPerS
    {
        get
        {
            if (Speeds == null || !Speeds.TryGetValue(Turn, out float degPerS))
            {
                return 0f;
            }
            return degPerS;
        }
    }

    /// <summary>The measured speed for <paramref name="build"/>, or <paramref name="fallback"/> when none usable.</summary>
    public float SpeedFor(string build, float fallback)
    {
        // Written as !(speed > 0.05f) so NaN is rejected too. Speeds of 0.05 m/s or less count as
        // unmeasured.
        if (Speeds == null || !Speeds.TryGetValue(build, out float speed) || !(speed > 0.05f))
        {
            return fallback;
        }
        return speed;
    }
}
