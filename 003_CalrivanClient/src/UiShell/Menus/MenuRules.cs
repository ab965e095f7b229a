using System;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>The menu system's own numbers, gathered where a test can read
/// them rather than buried in a page's build/wire (DEC-041 "what makes
/// the menu system" 8).</summary>
public static class MenuRules
{
    /// <summary>A slider reads back whole numbers, so the real scale is
    /// the slider value divided by the multiplier
    /// (<see cref="UiScaleTunables.SliderMultiple" />).</summary>
    public static double ScaleToSlider(float scale, UiScaleTunables tunables) =>
        Math.Round(scale * tunables.SliderMultiple);

    /// <summary>
    /// The slider value is divided back and clamped to the user range. For example, with a
    /// multiplier of 100 and a maximum of 2, a slider value of 300 gives 2.
    /// </summary>
    public static float SliderToScale(double value, UiScaleTunables tunables) =>
        Math.Clamp((float)(value / tunables.SliderMultiple), tunables.MinUserScale, tunables.MaxUserScale);
}
