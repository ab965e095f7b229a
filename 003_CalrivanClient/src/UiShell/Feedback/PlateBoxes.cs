/*
 * Builds StyleBoxFlat plates for the feedback elements from theme tokens read off the Control it
 * is given. Plate is the base panel, and Toast starts from it and changes only the side margins.
 * Pill and Progress build their own boxes with pill corners. Plate and Pill take their border
 * width from the theme's TooltipPanel panel style, so these boxes follow that style's top edge.
 * Every call returns newly built boxes.
 */
using Godot;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// Plate geometry shared by the contextual elements: one border, medium corners.
/// The rest is each element's own content margin.
/// </summary>
public static class PlateBoxes
{
    private static readonly StringName PanelStyle = "panel";
    private static readonly StringName TooltipPanel = "TooltipPanel";

    public static StyleBoxFlat Plate(Control themed)
    {
        UiTokens tokens = new(themed);
        StyleBoxFlat box = new()
        {
            BgColor = tokens.Colour("world-plate"),
            BorderColor = tokens.Colour("line"),
        };
        // The border width is taken from the top edge of the theme's TooltipPanel panel stylebox
        // and used on all four sides.
        box.SetBorderWidthAll(EdgeWidth(themed));
        box.SetCornerRadiusAll(tokens.Radius(TokenRadius.Medium));
        // The horizontal padding is three spacing steps, and the vertical padding is two.
        Pad(box, tokens.Space(3), tokens.Space(2));
        return box;
    }

    public static StyleBoxFlat Toast(Control themed)
    {
        StyleBoxFlat box = Plate(themed);
        UiTokens tokens = new(themed);
        // Only the side margins change: the left margin becomes zero and the right margin goes
        // from three steps to two. The top and bottom padding stay as Plate set them.
        box.ContentMarginLeft = 0;
        box.ContentMarginRight = tokens.Space(2);
        return box;
    }

    public static StyleBoxFlat Pill(Control themed, string fillToken)
    {
        UiTokens tokens = new(themed);
        StyleBoxFlat box = new()
        {
            BgColor = tokens.Colour(fillToken),
            BorderColor = tokens.Colour("line"),
        };
        box.SetBorderWidthAll(EdgeWidth(themed));
        box.SetCornerRadiusAll(tokens.Radius(TokenRadius.Pill));
        // Pills are padded three steps across but only one step down, which makes them flatter
        // than a plate.
        Pad(box, tokens.Space(3), tokens.Space(1));
        return box;
    }

    public static (StyleBoxFlat Track, StyleBoxFlat Fill) Progress(Control themed)
    {
        UiTokens tokens = new(themed);
        StyleBoxFlat track = new() { BgColor = tokens.Colour("surface-sunken") };
        StyleBoxFlat fill = new() { BgColor = tokens.Colour("accent") };
        // The track and the fill get the same pill corners and one step of vertical margin.
        // Neither has a border.
        foreach (StyleBoxFlat box in new[] { track, fill })
        {
            box.SetCornerRadiusAll(tokens.Radius(TokenRadius.Pill));
            box.ContentMarginTop = tokens.Space(1);
            box.ContentMarginBottom = tokens.Space(1);
        }

        return (track, fill);
    }

    /// <summary>The toast stripe's width: one spacing step for an info toast, two for the louder tiers.</summary>
    public static int StripeWidth(Control themed, Contracts.NotificationTier tier) =>
        new UiTokens(themed).Space(tier == Contracts.NotificationTier.Info ? 1 : 2);

    private static int EdgeWidth(Control themed) =>
        PlateStyle.Edge(themed.GetThemeStylebox(PanelStyle, TooltipPanel), Side.Top);

    /// <summary>
    /// across sets the left and right margins; down sets the top and bottom margins.
    /// </summary>
    private static void Pad(StyleBoxFlat box, int across, int down)
    {
        box.ContentMarginLeft = across;
        box.ContentMarginRight = across;
        box.ContentMarginTop = down;
        box.ContentMarginBottom = down;
    }
}
