using Godot;
using Calrivan.Client.UiShell.Contracts;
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
    public static string PlateTheme(Settings.Contracts.ColourTheme panelTheme) => panelTheme switch
    {
        Settings.Contracts.ColourTheme.HighContrast => "high_contrast",
        _ => "day",
    };

    /// <summary>The tone of a signed amount: a rise is good, a fall bad, no change neutral.</summary>
    public static FeedbackTone ToneOf(long amount) =>
        amount > 0 ? FeedbackTone.Good : amount < 0 ? FeedbackTone.Bad : FeedbackTone.Neutral;

    /// <summary>The theme colour a tone draws with.</summary>
    public static string ToneToken(FeedbackTone tone) => tone switch
    {
        FeedbackTone.Good => "good",
        FeedbackTone.Bad => "bad",
        _ => Ink,
    };

    /// <summary>The colour of a tier's stripe and of its icon's disc.</summary>
    public static string StripeToken(this NotificationTier tier) => tier switch
    {
        NotificationTier.Attention => "attention",
        NotificationTier.ActNow => "bad",
        NotificationTier.Quest => "good",
        _ => ProgressFill,
    };

    /// <summary>The glyph a tier's icon draws: a warning mark for what wants attention, else an info mark.</summary>
    public static string IconPath(this NotificationTier tier) =>
        tier is NotificationTier.Attention or NotificationTier.ActNow ? "M12 6v8M12 17v1" : "M12 10v7M12 6v1";

    /// <summary>The glyph's ink, knocked out of the tier's disc.</summary>
    public static string TierIconInk(this NotificationTier tier) => Plate;

    /// <summary>The badge shape: a triangle for what wants attention, never colour alone.</summary>
    public static TierBadge Badge(this NotificationTier tier) =>
        tier is NotificationTier.Attention or NotificationTier.ActNow ? TierBadge.Triangle : TierBadge.Circle;
}
