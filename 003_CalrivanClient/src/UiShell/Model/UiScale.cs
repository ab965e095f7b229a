using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Model;

/// <summary>
///     The single formula for how large interface chrome should be on the display
///     it is about to be drawn on.
///     <para>
///         Inputs are plain parameters rather than service members because the same
///         formula must answer three different questions: what is the chrome scale,
///         what is the layout size once that chrome is drawn, and how much must
///         stretching add on top.
///     </para>
/// </summary>
public static class UiScale
{
	/// <summary>
	///     The scale chrome is drawn at.
	///     <para>
	///         The numbers are what the formula was tuned against on the reference
	///         display; dialling them is the whole point of the separate inputs, so
	///         none of them is fixed below the signature.
	///     </para>
	/// </summary>
	public static float Compute(UiScaleTunables tunables, Vector2 screenSize, float dpi, float userScale, bool bigPicture)
	{
		// The larger of the density and resolution terms wins, then Cap limits it. With a
		// resolution height of 1080, a 2160-high screen gives a resolution term of 2. On a
		// 2560x1440 screen against a 1280x800 reference, Cap is min(2, 1.8) = 1.8.
		var displayScale = Math.Min(Math.Max(DpiTerm(tunables, dpi), ResolutionTerm(tunables, screenSize)), Cap(tunables, screenSize));
		// A user scale that is zero, negative or not finite counts as 1. ScaleCeiling limits only
		// this adjustment, not the display scale.
		var adjustment = Math.Min(UsableOr(userScale, 1) * BigPictureFactor(tunables, bigPicture), tunables.ScaleCeiling);
		// MinScale is applied last, so it overrides Cap. Because the adjustment multiplies after
		// Cap, the result can exceed Cap.
		return Math.Max(tunables.MinScale, displayScale * adjustment);
	}

	/// <summary>
	///     The highest scale a display can take: the largest uniform multiplier its
	///     design canvas survives intact on.
	/// </summary>
	public static float Cap(UiScaleTunables tunables, Vector2 screenSize) =>
		Math.Min(screenSize.X / tunables.ReferenceWidth, screenSize.Y / tunables.ReferenceHeight);

	/// <summary>
	///     The resolution term, expressed against the height the canvas renders at.
	/// </summary>
	/// <remarks>
	///     The window's WIDTH is deliberately not what feeds this; only its height does.
	/// </remarks>
	public static float ResolutionTerm(UiScaleTunables tunables, Vector2 screenSize)
	{
		// A zero, negative or non-finite height yields 0, so the Max in Compute falls back to the
		// dpi term.
		if (!IsUsable(screenSize.Y))
		{
			// Zero never beats a positive dpi term.
			return 0;
		}

		return screenSize.Y / tunables.ResolutionHeight;
	}

	/// <summary>
	///     The density half of the formula: how many density-independent pixels one
	///     inch today spans. Dividing by a constant rather than by the largest dpi
	///     intended means every height term keeps the relationship it had at the design
	///     scale: two windows at the same height ask for the same scale no matter which
	///     display reports what.
	/// </summary>
	public static float DpiTerm(UiScaleTunables tunables, float dpi) =>
		UsableOr(dpi, tunables.FallbackDpi) / tunables.UnitsPerInch;

	/// <summary>
	///     The dpi to feed <see cref="DpiTerm" /> given what the platform reported.
	///     <para>
	///         A display scale above one means the display says what it wants and the
	///         formula obeys: the dpi is rebuilt from that scale.
	///     </para>
	///     <para>
	///         Otherwise the reported dpi is used only where it is known to be real.
	///     </para>
	///     <para>
	///         Everything else counts as the fallback dpi, which means its resolution
	///         term is what decides.
	///     </para>
	/// </summary>
	public static float EffectiveDpi(UiScaleTunables tunables, DisplayDensity density) =>
		IsHiDpiScale(density.ScreenScale) ? density.ScreenScale * tunables.UnitsPerInch :
		HasLogicalDpi(density) ? density.ReportedDpi : tunables.FallbackDpi;

	/// <summary>
	///     The layout size once chrome is drawn at <paramref name="scale" />.
	/// </summary>
	public static Vector2 LayoutSize(Vector2 screenSize, float scale) => screenSize / scale;

	/// <summary>
	///     How much a display stretches the design canvas to read as the window's
	///     size, or one wherever stretching is off or either size is unusable.
	/// </summary>
	public static float StretchFactor(Vector2 windowSize, Vector2 baseSize, bool stretchesCanvas)
	{
		// Each of these early returns yields 1, which makes ContentScaleFactor pass uiScale
		// through unchanged.
		if (!stretchesCanvas)
		{
			return 1;
		}

		if (!IsUsableSize(windowSize))
		{
			return 1;
		}

		if (!IsUsableSize(baseSize))
		{
			return 1;
		}

		// The smaller ratio keeps the canvas whole on both axes. For example, a 1920x1080 window
		// over a 1280x800 base gives min(1.5, 1.35) = 1.35.
		return Math.Min(windowSize.X / baseSize.X, windowSize.Y / baseSize.Y);
	}

	/// <summary>
	///     The multiplier to hand Godot's <c> content_scale_factor </c> once
	///     stretching has its own say, or plain <c> uiScale </c> without that.
	/// </summary>
	public static float ContentScaleFactor(float uiScale, float stretchFactor) =>
		uiScale / UsableOr(stretchFactor, 1);

	/// <summary>
	///     Whether a platform's reported dpi is worth the formula's attention.
	/// </summary>
	public static bool ReportsEffectiveDpi(string osName) => osName == "Windows";

	/// <summary>
	///     The magnification of BigPicture's preset, or one outside it.
	/// </summary>
	private static float BigPictureFactor(UiScaleTunables tunables, bool bigPicture) => bigPicture ? tunables.BigPictureFactor : 1;

	/// <summary>
	/// A scale of exactly 1, or an unusable one, falls through to the reported dpi.
	/// </summary>
	private static bool IsHiDpiScale(float screenScale) => IsUsable(screenScale) && screenScale > 1;

	private static bool HasLogicalDpi(DisplayDensity density) => density.DpiIsLogical && IsUsable(density.ReportedDpi);

	/// <summary>
	/// NaN and both infinities fail IsFinite, so they are treated the same as zero or negative
	/// values.
	/// </summary>
	private static bool IsUsable(float value) => float.IsFinite(value) && value > 0;

	private static bool IsUsableSize(Vector2 size) => IsUsable(size.X) && IsUsable(size.Y);

	private static float UsableOr(float value, float fallback) => IsUsable(value) ? value : fallback;
}
