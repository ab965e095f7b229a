using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Video;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Tests;

/// Scene-side assertions for <see cref="RenderScale"/> and its composition
/// with the graphics presets, via the bridge because both are static.
public partial class RenderScaleProbe : Node
{
    // Windows the render-area sweeps run against, at pixel ratios 1 and 2,
    // so the assertions cover both ratios.
    public string Scales()
    {
        (int W, int H, float Ddpi)[] windows =
        {
            (1920, 1080, 1), (3840, 2160, 1), (2560, 1440, 2),
            (3024, 1964, 2), (3456, 2234, 2), (5120, 2880, 2),
            (6016, 3384, 2),
        };
        // Invariant formatting keeps '.' as the decimal separator whatever the culture, so each
        // entry reads as "1920x1080@1=" followed by two decimals.
        return string.Join(" ", windows.Select(w => System.FormattableString.Invariant(
            $"{w.W}x{w.H}@{w.Ddpi}={RenderScale.For(new Vector2I(w.W, w.H), w.Ddpi):0.00}")));
    }

    // What each preset's render scale comes to, per window.
    public string Presets()
    {
        (int W, int H, float Ddpi)[] windows =
        {
            (1280, 800, 1), (3456, 2234, 2),
        };
        // Every preset value is swept, including ones added later. The output runs preset by
        // preset, each with both windows.
        var presets = System.Enum.GetValues<GraphicsPreset>();
        return string.Join(" ", presets.SelectMany(p => windows.Select(w => System.FormattableString.Invariant(
            $"{p}@{w.W}x{w.H}@{w.Ddpi}={GraphicsPresetValues.Of(p).SceneScale(new Vector2I(w.W, w.H), w.Ddpi):0.00}"))));
    }

    // Each override value, as the scale it renders at afterwards ("-" = ignored).
    public string Overrides()
    {
        string[] values = ["1", "0.75", "0.1", "3", "x", "-1"];
        return string.Join(" ", values.Select(v =>
        {
            var s = RenderScale.Override(new Dictionary<string, string>
            {
                ["renderscale"] = v,
            });
            // A null from Override prints "-". The raw input is echoed as given, so entries like
            // "x" stay recognisable.
            return $"{v}={(s is float f ? f.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "-")}";
        }));
    }
}
