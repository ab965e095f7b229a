using Godot;

namespace Calrivan.Client.Hud;

/// <summary>
/// The brass seat the HUD rings its bars with. Drawn with the same recipe the
/// skin's own widgets use, so the plates read as part of it even where the
/// skin's PNG frames are out of reach.
/// </summary>
public static class HudSocket
{
    public static readonly Color Brass = new(0.788235f, 0.635294f, 0.290196f, 0.85f);
    public static readonly Color Well = new(0.168627f, 0.129412f, 0.101961f, 0.92f);

    static readonly Color Shadow = new(0f, 0f, 0f, 0.35f);
    static readonly Color Iron = new(0.227451f, 0.196078f, 0.172549f, 1f);
    static readonly Color Sheen = new(1f, 0.92549f, 0.784314f, 0.1f);

    const float Ring = 5f;

    /// <summary>A round seat centred on <paramref name="c"/> with overall radius <paramref name="r"/>.</summary>
    public static void Round(CanvasItem canvas, Vector2 c, float r)
    {
        // Layers are painted back to front, so each later disc covers the earlier ones' centre.
        canvas.DrawCircle(c + new Vector2(0f, 1.5f), r, Shadow);
        canvas.DrawCircle(c, r, Brass);
        canvas.DrawCircle(c, r - 1.5f, Iron);
        canvas.DrawCircle(c, r - Ring, Well);
        canvas.DrawArc(c, r - Ring, 0f, Mathf.Tau, 48, Brass, 1f, true);
        // Four brass pins in the recess, on the diagonals.
        for (int i = 0; i < 4; i++)
        {
            // 45°, 135°, 225° and 315°, set at r − 3, the middle of the brass ring.
            float angle = Mathf.Pi / 4f + (Mathf.Pi / 2f) * i;
            canvas.DrawCircle(c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (r - Ring / 2f - 0.5f),
                1.2f, Brass);
        }

        // Degrees converted to radians. Between 180° and 360° the sine is negative, which is the
        // upper arc on screen, so shade and sheen sit along the top.
        canvas.DrawArc(c, r - Ring - 1.5f, 207f * Mathf.Pi / 180f, 333f * Mathf.Pi / 180f, 24, Shadow, 2f, true);
        canvas.DrawArc(c, r - 2f, 216f * Mathf.Pi / 180f, 324f * Mathf.Pi / 180f, 24, Sheen, 1f, true);
    }

    /// <summary>A squared seat filling <paramref name="rect"/>; <paramref name="radius"/> is where its curve ends and a flat edge begins.</summary>
    public static void Square(CanvasItem canvas, Rect2 rect, int radius)
    {
        StyleBoxFlat Box(Color fill, Color border, int width, int rimRadius)
        {
            var box = new StyleBoxFlat { BgColor = fill, BorderColor = border, AntiAliasing = true };
            box.SetBorderWidthAll(width);
            box.SetCornerRadiusAll(rimRadius);
            return box;
        }

        canvas.DrawStyleBox(Box(Shadow, Shadow, 0, radius), new Rect2(rect.Position + new Vector2(0f, 1.5f), rect.Size));
        canvas.DrawStyleBox(Box(Iron, Brass, 1, radius), rect);
        // The inner radius drops by Ring so the inset curve stays concentric with the outer one.
        canvas.DrawStyleBox(Box(Well, Brass, 1, radius - (int)Ring), rect.Grow(-Ring));
    }
}
