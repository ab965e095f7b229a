/*
 * Turns trend state and measured sizes into HUD choices: a tone becomes a theme colour token, a
 * tracker's direction becomes an arrow glyph, and plate, arrow and value widths come from plain
 * arithmetic. A null tracker gives no arrow and normal tone.
 */
namespace Calrivan.Client.UiShell.Hud;

using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;

/// <summary>Testable HUD rules: arrows, pills and value tones.</summary>
public static class HudRules
{
    /// <summary>
    /// Unknown enum values throw rather than fall back to a token.
    /// </summary>
    public static string ToneToken(TrendTone tone)
    {
        return tone switch
        {
            TrendTone.Good => "good",
            TrendTone.Bad => "bad",
            TrendTone.Normal => "ink",
            _ => throw new ArgumentOutOfRangeException(nameof(tone)),
        };
    }

    public static HudGlyphKind Arrow(TrendTracker? tracker)
    {
        if (tracker == null)
            return HudGlyphKind.None;

        return tracker.Direction switch
        {
            TrendDirection.Up => HudGlyphKind.ArrowUp,
            TrendDirection.Down => HudGlyphKind.ArrowDown,
            TrendDirection.Flat => HudGlyphKind.ArrowFlat,
            _ => throw new ArgumentOutOfRangeException(nameof(tracker)),
        };
    }

    public static TrendTone ArrowTone(TrendTracker? tracker)
    {
        return tracker?.Tone ?? TrendTone.Normal;
    }

    public static TrendTone ValueTone(bool coveredByActNow, TrendTracker? tracker)
    {
        // When covered by the act-now state, the value prints in normal tone whatever the tracker
        // says.
        return coveredByActNow ? TrendTone.Normal : tracker?.Tone ?? TrendTone.Normal;
    }

    public static float PlateMinimumWidth(
        float textureLeft,
        float textureRight,
        float expandLeft,
        float expandRight)
    {
        // Clamped at zero: texture margins 12+12 with expand 4+4 give 16, and expand exceeding
        // texture gives 0.
        return Math.Max(0f, textureLeft + textureRight - expandLeft - expandRight);
    }

    public static float PlateMinimumWidth(Control pill)
    {
        // Any panel style that is not a texture yields zero.
        return pill.GetThemeStylebox("panel") is not StyleBoxTexture plate
            ? 0f
            : PlateMinimumWidth(
                plate.TextureMarginLeft,
                plate.TextureMarginRight,
                plate.ExpandMarginLeft,
                plate.ExpandMarginRight);
    }

    public static int ArrowTopMargin(float valueCentreY, float boxTopY, float arrowSide)
    {
        // Example: centre 30, top 10, side 8 gives 16; negative results clamp to 0.
        return Math.Max(0, (int)Math.Round(valueCentreY - boxTopY - arrowSide / 2f));
    }

    public static float ReservedWidth(float reserved, float measured)
    {
        // Keeps the running maximum, so the reserved width only grows.
        return Math.Max(reserved, measured);
    }
}
