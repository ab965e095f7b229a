/*
 * Draws a fixed anvil outline as a gold-filled polygon with a dark edge, in a 16-by-16 control
 * that lets mouse input pass through.
 */
using Godot;

namespace Calrivan.Client.Ui.Vendor;

public partial class AnvilGlyph : Control
{
    private static readonly Vector2[] Shape =
    [
        new Vector2(3, 9), new Vector2(16, 9), new Vector2(21, 6), new Vector2(21, 11), new Vector2(16, 11),
        new Vector2(14, 14), new Vector2(14, 18), new Vector2(7, 18), new Vector2(7, 14), new Vector2(4, 12),
    ];

    public AnvilGlyph()
    {
        Name = "Anvil";
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = new Vector2(16, 16);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public override void _Draw()
    {
        var points = new Vector2[Shape.Length];
        for (int i = 0; i < Shape.Length; i++)
        {
            // Scaling by two thirds maps the farthest points, x 21 and y 18, to 14 and 12, inside
            // the 16-pixel minimum size.
            points[i] = Shape[i] * (10f / 15f);
        }
        DrawColoredPolygon(points, new Color(0.965f, 0.76f, 0.165f));
        var ring = new Vector2[points.Length + 1];
        points.CopyTo(ring, 0);
        // Repeating the first point closes the outline.
        ring[^1] = points[0];
        DrawPolyline(ring, new Color(0.165f, 0.114f, 0.047f), 1f, true);
    }
}
