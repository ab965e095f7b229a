using System;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Edge Flash (spec 2026-06-22): white takes the frame's outer band while the fight has
/// you — read, sight preserved. The edge follows the PLAYER (screen centre), not the
/// last target; the shader does the ramp.
/// </summary>
public static class EdgeFlash
{
    /// <summary>The ramp width the shader keeps in sync.</summary>
    public const float BandShare = 0.06f;

    /// <summary>Clear out to 88% of the centre-relative extent before the band starts.</summary>
    public const float Clear = 0.88f;

    /// <summary>The band's peak weight at the frame's edge.</summary>
    public const float Peak = 0.3f;

    /// <summary>The largest tolerated band luma change, inside the scene's own noise.</summary>
    public const float MaxBandLumaChange = 10f;

    /// <summary>Band weight at a screen coordinate (0..1 each): 0 inside <see cref="Clear"/>,
    /// a smoothstep up to <see cref="Peak"/> at the frame's edge.</summary>
    public static float Alpha(float u, float v)
    {
        // The largest centre-relative axis.
        float m = (Math.Max(Math.Abs((u - 0.5f)), Math.Abs((v - 0.5f))) * 2f);
        // 0.12 is 1 − Clear and must change along with Clear. For example, m = 0.94 gives r = 0.5.
        float r = Math.Clamp(((m - Clear) / 0.120000005f), 0f, 1f); // the band's span: 1 − Clear
        // Smoothstep 3r² − 2r³ scaled to Peak. At r = 0.5 it gives 0.5 × 0.3 = 0.15.
        return (((r * r) * (3f - (2f * r))) * Peak);
    }
}
