using System.Linq;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Video;

namespace Calrivan.Client.Tests;

/// <summary>
/// What pc-sun-pcss-soft-shadows adds to the presets: the sun's PCSS-like
/// penumbra.
/// </summary>
public partial class SunPcssProbe : Node
{
    /// <summary>The presets' sunPcss toggles, lowest first.</summary>
    public string Presets()
    {
        // One "Preset=True/False" per preset, ordered by enum value.
        return string.Join(
            " ",
            System.Enum.GetValues<GraphicsPreset>().Select(p => $"{p}={GraphicsPresetValues.Of(p).SunPcss}")
        );
    }
}
