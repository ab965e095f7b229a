using System.Collections.Generic;
using Godot;
using Calrivan.Client.Ui.Map.Model;

namespace Calrivan.Client.Ui.Map;

/// <summary>
/// The marker icons, drawn the way the designer mocks draw them: a flat shape, the
/// gold or terracotta the mock uses, and a 1.5-2.5px border in the ink colour. The
/// 24-unit canvas the mocks draw on scales to the caller's size, so one icon serves
/// a pin on the minimap and a pin on the big map. All drawing happens inside the
/// caller's tree to its _Draw; nothing here keeps the CanvasItem.
/// </summary>
public static class MapIcons
{
    /// <summary>The mocks' --gold; the pin fill and the player colour.</summary>
    public static readonly Color Gold = new("#ffd36b");
    /// <summary>The mocks' --ink, the pin border and the glyph strokes.</summary>
    public static readonly Color DarkInk = new("#2a1d0c");
    /// <summary>The mocks' --cream, the backing behind a mate initial.</summary>
    public static readonly Color Cream = new("#fff8e8");
    /// <summary>The ring colour of a rested hearth: the mock's --bad.</summary>
    public static readonly Color Rested = new("#c9412f");
    /// <summary>Mates get a deliberately different colour family.</summary>
    public static readonly Color[] MateColours =
        [new("#3f7fae"), new("#2f9478"), new("#a0603a"), new("#7a5aa6")];

    /// <param name="rested">A hearth carrying its dashed ring.</param>
    /// <param name="dim">A faded map: the icon drawn faint.</param>
    public static void Draw(CanvasItem c, string kind, Vector2 at, float k,
        RegionLayout map, bool rested = false, bool dim = false)
    {
        // Map icons take ink from the layout's palette. Player and Mate use the fixed DarkInk.
        var ink = map.Colour("ink");
        // Colour times colour multiplies per channel. White leaves a colour unchanged; dim scales
        // only its alpha, to 0.45.
        var mod = dim ? new Color(1, 1, 1, 0.45f) : Colors.White;
        // An unknown kind draws nothing.
        switch (kind)
        {
            case "hearth":
                // The ring is drawn first so the glyph sits over it. Its radius of 15 units clears
                // the glyph's reach of about 12.
                if (rested) DashedCircle(c, at, 15 * k, Rested, 2.4f * k);
                // The crossed sticks, in ink.
                c.DrawLine(at + new Vector2(-9, 8) * k, at + new Vector2(9, 3) * k, ink * mod, 3.2f * k);
                c.DrawLine(at + new Vector2(-9, 3) * k, at + new Vector2(9, 8) * k, ink * mod, 3.2f * k);
                // The flame is the mock's --terra, an orange apart from the gold.
                var flame = Shape(at, k, (0, -12), (5, -7), (7, -1), (5, 4), (0, 6), (-5, 4), (-7, -1), (-3, -5), (-1, -9));
                c.DrawColoredPolygon(flame, new Color("#e3743a") * mod);
                Outline(c, flame, ink * mod, 1.6f * k);
                // Drawn after the outline, so the gold core stays unstroked on top.
                c.DrawColoredPolygon(Shape(at, k, (0, -3), (2.5f, 1), (1, 4.5f), (-1.5f, 3.5f), (-1.5f, 0.5f)), Gold * mod);
                break;
            case "village":
                var body = Shape(at, k, (-10, 9), (-10, -1), (0, -10), (10, -1), (10, 9));
                c.DrawColoredPolygon(body, map.Colour("town") * mod);
                Outline(c, body, ink * mod, 2 * k);
                // The roof is an open line drawn over the body. At ±12 it overhangs the ±10 walls
                // by 2 units each side.
                c.DrawPolyline(Shape(at, k, (-12, 0), (0, -11), (12, 0)), map.Colour("roof") * mod, 3.5f * k);
                c.DrawRect(new Rect2(at + new Vector2(-3, 2) * k, new Vector2(6, 7) * k), ink * mod);
                break;
            case "dungeon":
                Door(c, at, k, ink, mod);
                break;
            case "mine":
                // The cave is scaled by 1.15, but the door's offset uses plain k. At k = 2 the
                // door sits 18 px right and down, drawn at scale 1.
                Cave(c, at, k * 1.15f, ink, mod);
                // Plus a small door: the way down is this shaft's own.
                Door(c, at + new Vector2(9, 9) * k, k * 0.5f, ink, mod);
                break;
            case "cave":
                Cave(c, at, k, ink, mod);
                break;
            case "boss":
                c.DrawCircle(at, 10 * k, new Color("#6f7f45") * mod);
                c.DrawArc(at, 10 * k, 0, Mathf.Tau, 24, ink * mod, 2 * k);
                // The horns curve outward and up, mirrored left and right.
                foreach (var (from, to) in new[] { ((-6, -6), (-11, -14)), ((-8, -10), (-13, -9)),
                                                   ((6, -6), (11, -14)), ((8, -10), (13, -9)) })
                    c.DrawLine(at + V(from) * k, at + V(to) * k, ink * mod, 2.4f * k);
                c.DrawCircle(at + new Vector2(-3.5f, -1) * k, 2 * k, Gold * mod);
                c.DrawCircle(at + new Vector2(3.5f, -1) * k, 2 * k, Gold * mod);
                c.DrawLine(at + new Vector2(-4, 5) * k, at + new Vector2(4, 5) * k, ink * mod, 2 * k);
                break;
        }
    }

    /// <summary>
    /// The player: a gold arrow turned to where you face, inside a pulsing ring.
    /// pulse is 0..1 through one cycle.
    /// </summary>
    public static void Player(CanvasItem c, Vector2 at, float degrees, float k, float pulse)
    {
        // Over one cycle the ring grows from 8 to 18 units and fades from 0.9 to 0 alpha. At pulse
        // 0.5 and k = 1 the radius is 13 and the alpha 0.45.
        c.DrawArc(at, (8 + 10 * pulse) * k, 0, Mathf.Tau, 32, new Color(Gold, 0.9f * (1 - pulse)), 2.5f * k);
        // At 0 degrees the tip points up. Because screen y points down, 90 degrees points right.
        var a = Mathf.DegToRad(degrees);
        var arrow = new[] { new Vector2(0, -13), new Vector2(9, 10), new Vector2(0, 5), new Vector2(-9, 10) };
        // Each point is rotated about the origin before it is scaled and moved, so the arrow turns
        // about its own centre.
        for (var i = 0; i < arrow.Length; i++) arrow[i] = at + arrow[i].Rotated(a) * k;
        // The player always draws at full colour and has no dim form.
        c.DrawColoredPolygon(arrow, Gold);
        Outline(c, arrow, DarkInk, 2.4f * k);
    }

    /// <summary>
    /// One mate: a coloured circle carrying its first initial, and its name above
    /// when label is set.
    /// </summary>
    public static void Mate(CanvasItem c, Vector2 at, string name, Color colour, float k,
        Font font, Color ink, bool label)
    {
        // Three discs: an ink rim 0.8 units wide, a cream ring 2.1 units wide, then the mate
        // colour.
        c.DrawCircle(at, 11.5f * k, DarkInk);
        c.DrawCircle(at, 10.7f * k, Cream);
        c.DrawCircle(at, 8.6f * k, colour);
        var letter = name.Length > 0 ? name[..1].ToUpperInvariant() : "?";
        // At k = 1 the font size is 12.
        var size = Mathf.RoundToInt(12f * k);
        var glyph = font.GetStringSize(letter, HorizontalAlignment.Left, -1, size).X;
        // DrawString places text by its baseline. Shifting by half the measured width centres the
        // letter, and 4.4 units down puts it mid-disc.
        c.DrawString(font, at + new Vector2(-glyph / 2, 4.4f * k), letter,
            HorizontalAlignment.Left, -1, size, Colors.White);
        if (!label) return;
        // The name sits above its icon, ink over a pale outline.
        var w = font.GetStringSize(name, HorizontalAlignment.Left, -1, size).X;
        // The outline goes first so the ink text lies over it. Its width of 4 is fixed in pixels
        // and does not scale with k.
        c.DrawStringOutline(font, at + new Vector2(-w / 2, -15 * k), name,
            HorizontalAlignment.Left, -1, size, 4, new Color(0.92f, 0.85f, 0.7f, 0.85f));
        c.DrawString(font, at + new Vector2(-w / 2, -15 * k), name,
            HorizontalAlignment.Left, -1, size, ink);
    }

    // The mock's dungeon-door glyph: a wooden door in a grey stone arch, with a gold
    // sign above it and a gold handle.
    static void Door(CanvasItem c, Vector2 at, float k, Color ink, Color mod)
    {
        var pts = new List<Vector2> { at + new Vector2(-9, 11) * k };
        // Eleven points sweep a half circle of radius 9. x runs from -9 to 9 and the top reaches y
        // = -11, between the two bottom corners at y = 11.
        for (var i = 0; i <= 10; i++)
        {
            var t = Mathf.Pi * i / 10;
            pts.Add(at + (new Vector2(-9, -2) + new Vector2(9 - 9 * Mathf.Cos(t), -9 * Mathf.Sin(t))) * k);
        }
        pts.Add(at + new Vector2(9, 11) * k);
        var wood = pts.ToArray();
        c.DrawColoredPolygon(wood, new Color("#3a2a1c") * mod);
        // The arch has radius 12 around the door's 9. It stays an open line, so its foot is not
        // closed.
        var arch = new List<Vector2> { at + new Vector2(-12, 12) * k };
        for (var i = 0; i <= 12; i++)
        {
            var t = Mathf.Pi * i / 12;
            arch.Add(at + (new Vector2(-12, -2) + new Vector2(12 - 12 * Mathf.Cos(t), -12 * Mathf.Sin(t))) * k);
        }
        arch.Add(at + new Vector2(12, 12) * k);
        c.DrawPolyline(arch.ToArray(), new Color("#9a8e78") * mod, 4 * k);
        // The same line again, thinner and in ink, over the grey stone stroke.
        c.DrawPolyline(arch.ToArray(), ink * mod, 1.4f * k);
        c.DrawLine(at + new Vector2(-9, 4) * k, at + new Vector2(9, 4) * k, new Color("#6a4a2c") * mod, 1.5f * k);
        c.DrawLine(at + new Vector2(0, -6) * k, at + new Vector2(0, 11) * k, new Color("#6a4a2c") * mod, 1.5f * k);
        c.DrawRect(new Rect2(at + new Vector2(-2.6f, -15.5f) * k, new Vector2(5.2f, 6) * k), new Color("#c9a24a") * mod);
        c.DrawCircle(at + new Vector2(4, 5) * k, 1.6f * k, new Color("#e6c157") * mod);
    }

    // The mock's mine/cave glyph: a rock opening over a black hole.
    static void Cave(CanvasItem c, Vector2 at, float k, Color ink, Color mod)
    {
        var rim = Arc(at, k, 14, 10, 21);
        c.DrawColoredPolygon(rim, new Color("#a99c84") * mod);
        Outline(c, rim, ink * mod, 2 * k);
        c.DrawColoredPolygon(Arc(at, k, 8, 7, 14), new Color("#1d1712") * mod);
    }

    /// <summary>
    /// Returns n + 1 points on a half ellipse from (-w, 10) to (w, 10), topping out at y = 10 - (h
    /// + 11). The rim (w 14, h 10) tops at -11, the hole (w 8, h 7) at -8. The polygon closes
    /// itself along y = 10.
    /// </summary>
    static Vector2[] Arc(Vector2 at, float k, float w, float h, int n)
    {
        var pts = new Vector2[n + 1];
        for (var i = 0; i <= n; i++)
        {
            var t = Mathf.Pi * i / n;
            pts[i] = at + new Vector2(-w * Mathf.Cos(t), 10 - (h + 11) * Mathf.Sin(t)) * k;
        }
        return pts;
    }

    /// <summary>The mock's dashed ring: an arc per dash.</summary>
    public static void DashedCircle(CanvasItem c, Vector2 at, float r, Color colour, float width)
    {
        // Each of the 14 dashes fills 60% of its slot and leaves a 40% gap. Each dash is drawn as
        // four segments.
        const int dashes = 14;
        for (var i = 0; i < dashes; i++)
        {
            var start = Mathf.Tau * i / dashes;
            c.DrawArc(at, r, start, start + Mathf.Tau / dashes * 0.6f, 4, colour, width);
        }
    }

    /// <summary>A polygon stroked along its own outline, closing the loop.</summary>
    public static void Outline(CanvasItem c, Vector2[] pts, Color colour, float width)
    {
        // The first point is repeated to close the loop. pts must not be empty, or pts[0] throws.
        var ring = new Vector2[pts.Length + 1];
        pts.CopyTo(ring, 0);
        ring[^1] = pts[0];
        c.DrawPolyline(ring, colour, width);
    }

    static Vector2 V((int x, int y) p) => new(p.x, p.y);

    // The shapes above are authored on a 24-unit design canvas, centred on at;
    // k is the on-screen pixels per design unit.
    static Vector2[] Shape(Vector2 at, float k, params (float x, float y)[] pts)
    {
        var list = new Vector2[pts.Length];
        for (var i = 0; i < pts.Length; i++) list[i] = at + new Vector2(pts[i].x, pts[i].y) * k;
        return list;
    }
}
