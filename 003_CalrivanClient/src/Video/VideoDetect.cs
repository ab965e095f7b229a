using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Video.Model;

namespace Calrivan.Client.Video;

/// <summary>The graphics adapter and the graphics preset the first run picks.</summary>
public static class VideoDetect
{
  /// <summary>Facts of the graphics adapter this run renders on.</summary>
  public static GpuFacts Facts() => new(
    RenderingServer.GetVideoAdapterName(),
    RenderingServer.GetVideoAdapterVendor(),
    (AdapterKind)(int)RenderingServer.GetVideoAdapterType(),
    OS.GetEnvironment("SteamDeck") == "1");

  /// <summary>The preset a fresh install runs, or null when running headless or when the adapter picks no tier.</summary>
  public static GraphicsPreset? Preset()
  {
    // A headless run has no adapter worth judging, so no preset is picked.
    if (DisplayServer.GetName() == "headless") return null;
    var facts = Facts();
    if (PresetDetect.For(facts) is not { } tag) return null;
    // The tag is converted straight to GraphicsPreset, so its values must line up with that
    // enum's.
    var preset = (GraphicsPreset)tag;
    GD.Print($"video: {facts.AdapterName} ({facts.Kind}) picks {preset} ({PresetDetect.Reason(facts)})");
    return preset;
  }
}
