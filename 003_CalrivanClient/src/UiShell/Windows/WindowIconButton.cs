using Godot;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Windows;

/// <summary>
/// A chrome button that draws its icon as thin strokes, scaled to the
/// header's icon grid. Draws over any normal button; pressed/hover fall
/// through to the inherited style.
/// </summary>
public partial class WindowIconButton : Button
{
    /// The header's icon frame (ICON_SIZE): 24 units.
    private const float IconGridUnits = 24f;
    /// Stroke width in grid units, so the stroke scales with the icon.
    private const float StrokeUnits = 2.2f;

    /// close | pin | back.
    public string IconKind { get; set; } = "close";

    public override void _Draw()
    {
        var ui = new UiTokens(this);
        var dim = ui.WindowGlyph;
        // With a 48 px glyph, one grid unit is 2 px and the stroke is 4.4 px.
        var unit = dim / IconGridUnits;
        // Centres the glyph square in the button; a button smaller than the glyph gives a negative
        // offset, and the icon reaches past the button's edges.
        var offset = (Size - new Vector2(dim, dim)) * 0.5f;
        var colour = ui.Colour("on-wood");
        void Line(float fromX, float fromY, float toX, float toY) =>
            DrawLine(offset + new Vector2(fromX, fromY) * unit, offset + new Vector2(toX, toY) * unit,
                colour, StrokeUnits * unit, antialiased: true);

        // Any kind other than back or pin draws the close cross.
        switch (IconKind)
        {
            // A left-pointing chevron with its point at (8, 12).
            case "back":
                Line(15, 5, 8, 12);
                Line(8, 12, 15, 19);
                break;
            case "pin":
                // A 6-unit flat head, the body widening to the hub, and a
                // 7-unit stick below it.
                Line(9, 4, 15, 4);
                Line(9, 4, 10, 10);
                Line(15, 4, 14, 10);
                Line(10, 10, 7, 13);
                Line(14, 10, 17, 13);
                Line(7, 13, 17, 13);
                Line(12, 13, 12, 20);
                break;
            default:
                Line(6, 6, 18, 18);
                Line(18, 6, 6, 18);
                break;
        }
    }
}
