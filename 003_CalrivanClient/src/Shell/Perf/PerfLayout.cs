using System;
using Godot;

namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// Pure display and placement math for the performance overlay, isolated
/// from the panel's theme and anchor plumbing.
/// </summary>
/// <remarks>
/// <para>
/// The effective factor is the display scale divided by the content
/// scale, floored at unity and clamped to <see cref="MaxScale"/>. A
/// content scale that is not finite and positive counts as 1.0; a ratio
/// that is not finite and positive falls back to a neutral factor rather
/// than scaling the panel to nothing.
/// </para>
/// <para>
/// <see cref="PerfSize.Large"/> multiplies the scaled metrics by
/// <see cref="LargeFactor"/>, which is why <see cref="PanelPosition"/> reads
/// the style's margin rather than the base.
/// </para>
/// </remarks>
public static class PerfLayout
{
    /// <summary>The unscaled font size.</summary>
    public const int BaseFontSize = 16;

    /// <summary>Unscaled horizontal padding inside the panel background.</summary>
    public const int BasePadding = 8;

    /// <summary>Unscaled vertical padding inside the panel background.</summary>
    public const int BaseVerticalPadding = 6;

    /// <summary>Unscaled panel inset from the usable top region.</summary>
    public const int BaseMargin = 8;

    /// <summary>The <see cref="PerfSize.Large"/> multiplier over the normal scaled dimensions.</summary>
    public const double LargeFactor = 1.5;

    /// <summary>The largest display scale applied.</summary>
    public const double MaxScale = 4.0;

    /// <summary>
    /// The styling for a display scale and the content scale read
    /// together, neutral at the effective factor of 1.0. The sizes round
    /// away from zero.
    /// </summary>
    public static PerfStyle For(double displayScale, double contentScale, PerfSize size)
    {
        // The Large multiplier applies after the clamp, so the font can reach 16 * 4.0 * 1.5 = 96.
        double factor = EffectiveScale(displayScale, contentScale) * SizeFactor(size);
        return new PerfStyle(
            FontSize: Scaled(BaseFontSize, factor),
            Padding: Scaled(BasePadding, factor),
            VerticalPadding: Scaled(BaseVerticalPadding, factor),
            Margin: Scaled(BaseMargin, factor));
    }

    /// <summary>
    /// Top left of the panel: the style's margin from the left, and the
    /// margin below the top inset. A non-finite or negative inset counts
    /// as zero.
    /// </summary>
    public static Vector2 PanelPosition(PerfStyle style, float topInset) =>
        new((float)style.Margin, UsableInset(topInset) + style.Margin);

    /// <summary>
    /// A negative inset becomes 0, and a NaN or infinite inset is also treated as 0.
    /// </summary>
    private static float UsableInset(float topInset) =>
        !float.IsFinite(topInset) ? 0f : Mathf.Max(0f, topInset);

    /// <summary>Cycle order: hidden to normal to large to hidden.</summary>
    public static PerfSize Next(PerfSize size) => size switch
    {
        PerfSize.Hidden => PerfSize.Normal,
        PerfSize.Normal => PerfSize.Large,
        _ => PerfSize.Hidden,
    };

    /// <summary>
    /// Display 3.0 over content 1.5 gives 2.0. A ratio of 0.5 rises to 1.0 and a ratio of 6.0
    /// clamps to 4.0.
    /// </summary>
    private static double EffectiveScale(double displayScale, double contentScale)
    {
        // Zero, negative or NaN content would make the ratio meaningless, so it counts as 1.0.
        double content = IsUsableScale(contentScale) ? contentScale : 1.0;
        double ratio = displayScale / content;
        // A NaN, infinite or non-positive ratio gives the neutral 1.0 rather than a zero-size
        // panel.
        return IsUsableScale(ratio) ? Mathf.Clamp(ratio, 1.0, MaxScale) : 1.0;
    }

    private static bool IsUsableScale(double scale) => double.IsFinite(scale) && scale > 0.0;

    private static double SizeFactor(PerfSize size) => size == PerfSize.Large ? LargeFactor : 1.0;

    /// <summary>
    /// VerticalPadding 6 at factor 1.75 is 10.5, which becomes 11 here, where the default
    /// round-to-even would give 10.
    /// </summary>
    private static int Scaled(int basePixels, double factor) =>
        (int)Math.Round(basePixels * factor, MidpointRounding.AwayFromZero);
}
