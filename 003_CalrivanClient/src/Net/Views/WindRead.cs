using System;
using Calrivan.ClientCore;
using Calrivan.World;
using Calrivan.World.Ports;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>The pure pieces of <see cref="WindCue"/>: rim strength, rear lean weight, mark fading and where a floating number is pushed clear of what it would cover, all answerable with no scene behind them.</summary>
public static class WindRead
{
    /// <summary>Rim strength at the far and at the near end of a warning.</summary>
    public const float RimStart = 0.6f;
    public const float RimEnd = 1f;

    /// <summary>Shares of a wind-up over which the rear lean rises and falls back (see <see cref="RearWeight"/>).</summary>
    public const float RearRiseShare = 0.7f;
    /// <summary>
    /// The rise ends at 0.7 and the fall starts at 0.88, so the weight holds at 1 in between. If
    /// the shares summed above 1, the fall would start before the rise peaks.
    /// </summary>
    public const float RearFallShare = 0.12f;

    /// <summary>How far back a forward attack leans the spine, chest and head at full rear weight, in degrees.</summary>
    public const float RearSpineDeg = -10f;
    public const float RearChestDeg = -12f;
    public const float RearHeadDeg = -8f;

    /// <summary>How many sparks mark one strike.</summary>
    public const int HitSparks = 3;

    /// <summary>The gap a floating number keeps from what it is moved clear of, each side.</summary>
    public const float NumberMarginPx = 10f;

    /// <summary>The most a mark is filled.</summary>
    public const float StippleShare = 0.6f;

    /// <summary>How long a mark takes to rise from empty to <see cref="StippleShare"/>, or to fall back.</summary>
    public const float StippleFadeSeconds = 0.1f;

    /// <summary>How far a floating number drifts upward, in pixels.</summary>
    public const float NumberDriftPx = 36f;

    /// <summary>Share of a floating number's drift kept above it.</summary>
    public const float KeepAboveShare = 0.5f;

    /// <summary>A mark's level advanced by one frame: rising toward <see cref="StippleShare"/> while <paramref name="over"/>, falling toward zero otherwise, at a rate that covers the whole range in <see cref="StippleFadeSeconds"/>.</summary>
    public static float StippleStep(float now, bool over, float dt)
    {
        // A negative dt is treated as 0. At a dt of 1/60 s each frame moves 0.1, so empty to full
        // takes six frames.
        float rate = StippleShare * Math.Max(dt, 0f) / StippleFadeSeconds;
        return over ? Math.Min(StippleShare, now + rate) : Math.Max(0f, now - rate);
    }

    /// <summary>How far a piece of half width <paramref name="halfW"/> at <paramref name="x"/> has to move toward <paramref name="side"/> to sit clear outside the band between <paramref name="minX"/> and <paramref name="maxX"/>, margin included. <c>0</c> once it does.</summary>
    public static float KeepSidePx(float x, float halfW, float minX, float maxX, int side)
    {
        // A positive side means right; zero or negative means left. Example: x 100, halfW 20 and
        // maxX 110 give 40.
        return Math.Max(0f, side > 0 ? maxX + NumberMarginPx + halfW - x : x - (minX - NumberMarginPx - halfW));
    }

    /// <summary>How strongly the rim shows at closeness <c>k</c>: nothing while <c>k</c> is negative, otherwise from <see cref="RimStart"/> at <c>0</c> up to full at <c>1</c>.</summary>
    public static float RimStrength(float k)
    {
        // Below 0 the rim is off, so it jumps from 0 to RimStart at k = 0. Above 1 it stays full.
        if (k < 0f)
            return 0f;
        float rank = Math.Clamp(k, 0f, 1f);
        return RimStart + (1f - RimStart) * rank;
    }

    /// <summary>How much of the rear lean a wind-up at progress <c>k</c> carries: easing up from <c>0</c> to <c>1</c> over its first <see cref="RearRiseShare"/>, and back down to <c>0</c> over its last <see cref="RearFallShare"/>.</summary>
    public static float RearWeight(float k)
    {
        if (k < 0f || k >= 1f)
            return 0f;
        if (k > 1f - RearFallShare)
        {
            // The fall is linear: k = 0.94 gives 0.5.
            return (1f - k) / RearFallShare;
        }
        float r = Math.Clamp(k / RearRiseShare, 0f, 1f);
        // This is smoothstep, 3r² − 2r³: k = 0.35 gives r = 0.5 and a weight of 0.5.
        return r * r * (3f - 2f * r);
    }

    /// <summary>How far <paramref name="x"/> has to move, margin included, for a piece of the given half size to clear the box between <paramref name="minX"/>, <paramref name="minY"/>, <paramref name="maxX"/> and <paramref name="maxY"/>: left (negative) or right, whichever is shorter. <c>0</c> while the piece does not overlap the box.</summary>
    public static float ClearShiftPx(float x, float y, float halfW, float halfH, float minX, float minY, float maxX, float maxY)
    {
        // Just touching an edge does not count as overlapping.
        if (x + halfW <= minX || x - halfW >= maxX || y + halfH <= minY || y - halfH >= maxY)
            return 0f;
        float left = minX - NumberMarginPx - halfW - x;
        float right = maxX + NumberMarginPx + halfW - x;
        // Only x is shifted; y only decides overlap, and ties go right. Example: box 0–100, x 30
        // and halfW 10 give -50 rather than 90.
        return -left < right ? left : right;
    }
}
