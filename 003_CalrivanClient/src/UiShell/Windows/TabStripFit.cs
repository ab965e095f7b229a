using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.UiShell.Windows;

/// <summary>
/// Chooses the tab padding that lets a strip's labels fit one row, before anything wraps.
///
/// TabStrip carries Wrap, and a project-wide rule forbids overlapping buttons: when the labels
/// outgrow the column, one wraps onto a second row rather than running beneath the next. A long
/// name (Notes' "Characters I know", Farming's "I can Grow") is the case that makes that real.
/// </summary>
internal static class TabStripFit
{
    /// <summary>
    /// Wraps is true only when no padding fits; Padding is then the last entry in the list.
    /// </summary>
    internal readonly record struct Fit(int Padding, bool Wraps);

    /// <summary>The width one tab asks for at a padding, given its label and its CustomMinimumSize.</summary>
    public static float Width(float label, float minimum, int padding)
    {
        // The minimum wins for short labels. For example, label 90, minimum 80 and padding 12 give
        // max(80, 114) = 114, so padding only widens tabs whose label plus padding exceeds the
        // minimum.
        return Math.Max(minimum, label + 2 * padding);
    }

    /// <summary>Default padding while the strip fits; the smaller padding once it would not.</summary>
    /// <remarks>
    /// PURE: every input is a resolved number and the answer is a number. There is deliberately
    /// no DPI read, no GetThemeConstant and no GetCombinedMinimumSize here so a test can hold the
    /// contract by calling it.
    ///
    /// The paddings are tried in order; when none fits, the last one is returned with Wraps set.
    /// </remarks>
    public static Fit Choose(
        IReadOnlyList<float> labels,
        IReadOnlyList<float> minimums,
        float available,
        IReadOnlyList<int> paddings)
    {
        // With no positive width nothing can be measured, so this reports the first padding
        // without Wraps instead of a wrap. Paddings must be non-empty here and below, or the index
        // throws.
        if (available <= 0f)
        {
            return new Fit(paddings[0], Wraps: false);
        }

        // The first padding that fits wins, so the list must run from the default to the
        // narrowest.
        foreach (int padding in paddings)
        {
            if (Total(labels, minimums, padding) <= available)
            {
                return new Fit(padding, Wraps: false);
            }
        }

        return new Fit(paddings[paddings.Count - 1], Wraps: true);
    }

    private static float Total(
        IReadOnlyList<float> labels,
        IReadOnlyList<float> minimums,
        int padding)
    {
        float total = 0f;

        // Labels and minimums pair by index, so minimums must be at least as long as labels. No
        // labels total 0, which always fits.
        for (int i = 0; i < labels.Count; i++)
        {
            total += Width(labels[i], minimums[i], padding);
        }

        return total;
    }
}
