/*
 * Builds a one-line text report of the UI scale that UiScale.Compute returns for a fixed list of
 * resolutions and DPI values under a single set of tunables.
 */
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Model;

namespace Calrivan.Client.Tests;

/// <summary>
/// Scale table across the display matrix: 1280x720@96 through 4K and
/// 192 dpi, widescreen included.
/// </summary>
public partial class UiScaleProbe : Node
{
    public string Scales()
    {
        var tunables = new UiScaleTunables(1280, 800, 1080, 96f,
            96f, 1.5f, 4f, 0.5f, 2.5f, 10f, 0.25f, 0.75f, 2f);
        var probes = new[]
        {
            (1280f, 720f, 96f),
            (1920f, 1080f, 96f),
            (2560f, 1440f, 96f),
            (3440f, 1440f, 96f),
            (3840f, 2160f, 96f),
            (3840f, 2160f, 144f),
            (2880f, 1800f, 192f),
        };
        // Invariant culture keeps a period as the decimal mark on any locale; each entry reads
        // like 1920x1080@96= followed by the scale rounded to at most two decimals, and entries
        // are joined by single spaces.
        return string.Join(" ", probes.Select(s => string.Create(CultureInfo.InvariantCulture,
            $"{s.Item1}x{s.Item2}@{s.Item3}={UiScale.Compute(tunables, new Vector2(s.Item1, s.Item2), s.Item3, 1f, false):0.##}")));
    }
}
