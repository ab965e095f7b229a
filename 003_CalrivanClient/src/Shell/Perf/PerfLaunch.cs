using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// Reads the overlay's launch values. The overlay starts visible when the flag is on or the
/// capture bookmark <c>--bookmark=perf-overlay</c> is among the user arguments, and otherwise
/// starts hidden. A <c>large</c> flag value starts the large size. An explicit finite positive
/// scale overrides the display scale.
/// </summary>
public static class PerfLaunch
{
    /// <summary>The overlay flag key.</summary>
    public const string Key = "perf";

    /// <summary>The bookmark that names a capture of the overlay.</summary>
    public const string CaptureBookmark = "perf-overlay";

    /// <summary>Positive floating-point override for the scale input.</summary>
    public const string ScaleKey = "perfscale";

    /// <summary>The one size value the flag accepts.</summary>
    public const string LargeValue = "large";

    /// <summary>
    /// "on" or "large" starts the overlay visible; any other value does not;
    /// a capture bookmark starts it visible.
    /// </summary>
    public static bool StartsVisible(
        IReadOnlyDictionary<string, string> launchValues,
        IReadOnlyList<string> userArgs) =>
        FlagIsOn(launchValues) || IsCaptureBookmark(userArgs);

    private static bool FlagIsOn(IReadOnlyDictionary<string, string> launchValues)
    {
        // A missing flag does not start the overlay, though the bookmark still can.
        if (!launchValues.TryGetValue(Key, out string? value))
        {
            return false;
        }

        // Only "on" and "large" count, trimmed and in any case, so " ON " starts it but "1" or
        // "true" does not.
        return string.Equals(value.Trim(), "on", StringComparison.OrdinalIgnoreCase) ||
            IsLarge(value);
    }

    /// <summary>
    /// <see cref="PerfSize.Large"/> when the flag says so, else <see cref="PerfSize.Normal"/>.
    /// </summary>
    public static PerfSize StartSize(IReadOnlyDictionary<string, string> launchValues) =>
        launchValues.TryGetValue(Key, out string? value) && IsLarge(value)
            ? PerfSize.Large
            : PerfSize.Normal;

    /// <summary>
    /// The scale override when the key exists and parses as a finite
    /// positive number under the invariant culture; otherwise null.
    /// </summary>
    public static double? ScaleOverride(IReadOnlyDictionary<string, string> launchValues)
    {
        if (!launchValues.TryGetValue(ScaleKey, out string? value))
        {
            return null;
        }

        // NumberStyles.Float accepts a sign and an exponent, so "1.5e0" parses. "NaN", "Infinity",
        // zero and negative values fail the checks that follow.
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double scale) &&
            double.IsFinite(scale) && scale > 0
                ? scale
                : null;
    }

    /// <summary>
    /// Whether the user arguments hold the capture bookmark.
    /// </summary>
    private static bool IsCaptureBookmark(IReadOnlyList<string> userArgs)
    {
        // Exact, case-sensitive match.
        foreach (string arg in userArgs)
        {
            // The whole argument must match, so "--bookmark=Perf-Overlay" or a trailing space does
            // not count.
            if (string.Equals(arg, "--bookmark=" + CaptureBookmark, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the value is the large size, ignoring case and surrounding space.</summary>
    private static bool IsLarge(string value) =>
        string.Equals(value.Trim(), LargeValue, StringComparison.OrdinalIgnoreCase);
}
