/*
 * Declares focus moves, list cell kinds and fixed pixel sizes for list cells and the build window.
 */
namespace Calrivan.Client.UiShell.Lists;

public enum FocusMove
{
    Up,

    Down,

    Left,

    Right,

    Next,

    Previous,
}

public enum ListCellKind
{
    Custom,

    Row,

    BuildCard,
}

public static class ListSizes
{
    /// <summary>
    /// Build cards have a fixed height of 176 px, but 172 px is only their minimum width.
    /// </summary>
    public const int BuildCardMinWidthPx = 172;

    public const int BuildCardHeightPx = 176;

    public const int BuildIconWellHeightPx = 64;

    public const int QuestStripePx = 6;

    /// <summary>
    /// The build window prefers 600 by 420 px, with minimums of 320 by 320 px.
    /// </summary>
    public const int BuildWindowPreferredWidthPx = 600;

    public const int BuildWindowMinimumWidthPx = 320;

    public const int BuildWindowPreferredHeightPx = 420;

    public const int BuildWindowMinimumHeightPx = 320;

    public const int CustomViewportWidthPx = 320;

    public const int CustomViewportHeightPx = 180;

    public const int CustomCellWidthPx = 160;

    public const int CustomRowHeightPx = 36;

    public const int CustomSpacingPx = 4;

    public const float GlyphGridUnits = 24f;

    public const float GlyphStrokeUnits = 2.2f;
}
