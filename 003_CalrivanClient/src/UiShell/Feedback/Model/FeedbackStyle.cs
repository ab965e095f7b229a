using Godot;
using Settings = Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>The token vocabulary both feedback surfaces draw with.</summary>
/// <remarks>Names, not colours: resolution against the theme belongs to the
/// host.</remarks>
public static class FeedbackStyle
{
    /// <summary>The panel's own material. A role, not a colour.</summary>
    public const string Plate = "world-plate";
    /// <summary>
    /// These strings are keys the host resolves against the theme, so renaming one here needs the
    /// matching theme entry renamed too.
    /// </summary>
    public const string PlateEdge = "line";
    public const string Ink = "ink";
    public const string ChipFill = "surface-sunken";
    public const string ProgressFill = "accent";
    /// <summary>The candidate's outline (#6817).</summary>
    public const string HighlightRing = "focus-ring";

    /// <summary>The theme a panel of this colour-theme wants, day or high contrast.</summary>
    public static string PlateTheme(Settings.ColourTheme panelTheme) => panelTheme switch
    {
        Settings.ColourTheme.HighContrast => "high_contrast",
        _ => "day",
    };
}
