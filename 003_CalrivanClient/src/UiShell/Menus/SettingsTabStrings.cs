namespace Calrivan.Client.UiShell.Menus;

/// <summary>
/// The settings panel's static labels, one place for both tabs.
/// </summary>
public static class SettingsTabStrings
{
    // Tabs
    public const string AudioTab = "Audio";
    /// <summary>
    /// These are const, so an assembly compiled against them keeps the old text until it is
    /// rebuilt.
    /// </summary>
    public const string VideoTab = "Video";

    // Audio tab
    public const string Volume = "Volume";
    public const string Master = "Master";
    public const string Music = "Music";
    public const string Effects = "Effects";
    public const string Ambience = "Ambience";
    public const string Interface = "Interface";
    public const string BackgroundSound = "Play sound when in background";

    // Video tab, graphics section
    public const string Graphics = "Graphics";
    /// <summary>
    /// The constant is named Preset, but the label it shows reads Quality.
    /// </summary>
    public const string Preset = "Quality";
    public const string Low = "Low";
    public const string Medium = "Medium";
    public const string High = "High";
    // The fourth button: Low drawn at a low render scale, so a tiny screen
    // upsamples a small image instead of shading full resolution.
    public const string Handheld = "Handheld";
    // The pipelines' present escape, first in the Quality row.
    public const string PickForMachine = "For this computer";
    public const string PickPreset = "Pick the quality";
    /// <summary>
    /// This hint names all four tier labels above, so renaming a tier label means updating this
    /// text too.
    /// </summary>
    public const string PresetHint =
        "High is the full look. Medium and Low soften shadows and turn off "
        + "soft light bounce for speed. Handheld is Low drawn smaller, for the Steam Deck.";
    public const string Smoothing = "Edge smoothing";
    public const string Taa = "TAA (smooth)";
    public const string Smaa = "SMAA (sharp)";
    public const string Shadows = "Shadows";
    public const string Off = "Off";
    /// <summary>
    /// This hint names the Low and Off labels, so keep its wording in step with them.
    /// </summary>
    public const string ShadowsHint =
        "Shadows cost the most frame time. Low keeps the sun's shadows, coarser, "
        + "and drops the lamps'; Off draws none.";
}
