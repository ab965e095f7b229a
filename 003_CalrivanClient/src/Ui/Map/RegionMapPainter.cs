using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Map.Model;

namespace Calrivan.Client.Ui.Map;

/// <summary>
/// Draws what the region layout declares. There is no island table and no per-feature
/// branch. The areas become polygons, the scatters become the detail a cartographer
/// would add by hand, and the outlined block-lots become the map's spine.
///
/// A chapter that wants the next province writes geometry into its file, and the same
/// passes draw it.
/// </summary>
public static class RegionMapPainter
{
    /// <summary>
    /// The land and its detail, Cell-spaced. <paramref name="skip"/> drops the scattered
    /// decor that falls inside it.
    /// </summary>
    public static void Land(CanvasItem c, SheetView v, RegionLayout m, Rect2? skip = null)
    {
        // Sheet scale relative to 40px per cell: at 40px a cell s is 1, at 80px it is 2. Strokes
        // and offsets below are written for s = 1.
        float z = v.PxPerCell, s = z / 40f;
        // Glyphs grow with the sheet they sit on, capped at 1.6 so a close sheet keeps
        // them the size they always were rather than growing without bound.
        float glyph = Mathf.Min(s, 1.6f);
        Color ink = m.Colour("ink"), soft = m.Colour("soft");

        // Fields first, then woodland laid over them.
        Fill(c, v, m, "farm", new Color(m.Colour("farm"), 0.7f));
        // The fields are detail, not land: outlined in one colour for every chapter.
        foreach (float[] f in m.Fields)
        {
            Rect2 r = new(v.ToPx(new Vector2(f[0], f[1])), new Vector2(f[2], f[3]) * z);
            c.DrawRect(r, soft, filled: false, width: 0.9f * s);
            // Two ruled rows: a field reads as crops, not as an empty rectangle.
            c.DrawLine(r.Position + new Vector2(3f, 6f) * s, new Vector2(r.End.X - 3f * s, r.Position.Y + 6f * s), new Color(soft, 0.6f), 0.6f * s);
            c.DrawLine(r.Position + new Vector2(3f, 12f) * s, new Vector2(r.End.X - 3f * s, r.Position.Y + 12f * s), new Color(soft, 0.6f), 0.6f * s);
        }
        // Orchards are scatter: one ring each.
        foreach (Vector2 o in Decor(m, skip, "orchard"))
            c.DrawArc(v.ToPx(o), 3.4f * glyph, 0, Mathf.Tau, 12, ink, 0.9f * glyph);

        Fill(c, v, m, "forest", new Color(m.Colour("forest"), 0.55f));
        Fill(c, v, m, "ridge", new Color(m.Colour("ridge"), 0.55f));

        // The small sierra: rounded ticks, like hills the mapper hatched one at a time.
        foreach (Vector2 h in Decor(m, skip, "hills"))
        {
            Vector2 p = v.ToPx(h);
            c.DrawPolyline(Quad(p + new Vector2(-10f, 3f) * glyph, p + new Vector2(0f, -9f) * glyph, p + new Vector2(10f, 3f) * glyph), soft, 1.4f * glyph);
        }

        Fill(c, v, m, "marsh", new Color(m.Colour("marsh"), 0.8f));
        Fill(c, v, m, "lake", m.Colour("water"));
        MapIcons.Outline(c, Px(v, m.Areas["lake"]), m.Colour("waterInk"), 1.6f * s);

        Color water = m.Colour("water");
        // Every river runs water down its length, with a dot at each point so a channel
        // that bends looks joined. The first one, the lake's outflow, is a little narrower.
        IReadOnlyList<Vector2[]> rivers = m.Rivers;
        for (int i = 0; i < rivers.Count; i++)
        {
            Vector2[] pts = Px(v, rivers[i]);
            // The dot radius is half the line width (9 for 18, 10 for 20), so each joint is filled
            // round and a bend shows no notch.
            c.DrawPolyline(pts, water, (i == 0 ? 18 : 20) * s, true);
            foreach (Vector2 p in pts) c.DrawCircle(p, (i == 0 ? 9 : 10) * s, water);
        }
        // The last river is a wash of dry stone, so the map rules a line along it
        // rather than pretending a crossing swims.
        Dashed(c, Px(v, rivers[^1]), new Color(m.Colour("waterInk"), 0.7f), 1.2f * s, 7f * s, 9f * s);

        // A bank of reeds, not a line: three strokes leaning the way marsh grass does.
        foreach (Vector2 r in Decor(m, skip, "reeds"))
        {
            Vector2 p = v.ToPx(r);
            c.DrawLine(p + new Vector2(-3f, 3f) * glyph, p + new Vector2(-4f, -4f) * glyph, new Color(ink, 0.7f), 1f * glyph);
            c.DrawLine(p + new Vector2(0f, 3f) * glyph, p + new Vector2(0f, -6f) * glyph, new Color(ink, 0.7f), 1f * glyph);
            c.DrawLine(p + new Vector2(3f, 3f) * glyph, p + new Vector2(4f, -3f) * glyph, new Color(ink, 0.7f), 1f * glyph);
        }

        // Round crowns in three radii. Trees off the sheet, past a 20px margin, are
        // skipped but still counted, so each keeps its radius as the sheet scrolls.
        int w = 0;
        Color tree = m.Colour("tree");
        // Grown by 20px so a crown whose centre sits just off the edge still draws the part that
        // shows.
        Rect2 drawn = new Rect2(Vector2.Zero, v.Size).Grow(20f);
        foreach (Vector2 t in Decor(m, skip, "trees"))
        {
            Vector2 p = v.ToPx(t);
            if (!drawn.HasPoint(p)) { w++; continue; }
            c.DrawLine(p + new Vector2(0f, 6f) * glyph, p + new Vector2(0f, 2f) * glyph, ink, 1.1f * glyph);
            // The radius cycles 4.4, 5.0, 5.6 glyph units by count: w 0, 1, 2, 3 gives 4.4, 5.0,
            // 5.6, 4.4. Trees dropped by skip never reach the counter.
            float r = (4.4f + (w++ % 3) * 0.6f) * glyph;
            c.DrawCircle(p + new Vector2(0f, -1f) * glyph, r, tree);
            c.DrawArc(p + new Vector2(0f, -1f) * glyph, r, 0, Mathf.Tau, 14, ink, 1.1f * glyph);
        }
        // Pines: a hard triangle, not a round crown wearing spikes.
        foreach (Vector2 t in Decor(m, skip, "pines"))
        {
            Vector2 p = v.ToPx(t);
            Vector2[] tri = [p + new Vector2(0f, -7f) * glyph, p + new Vector2(4.5f, 4f) * glyph, p + new Vector2(-4.5f, 4f) * glyph];
            c.DrawColoredPolygon(tri, tree);
            MapIcons.Outline(c, tri, ink, 1.1f * glyph);
        }

        // Peaks, drawn as a line the way a hand draws them.
        w = 0;
        foreach (Vector2 h in Decor(m, skip, "peaks"))
        {
            Vector2 p = v.ToPx(h);
            // Peak height above the point cycles 8, 10, 12 glyph units.
            float r = 8 + (w++ % 3) * 2;
            c.DrawPolyline([p + new Vector2(-9f, 5f) * glyph, p + new Vector2(-1f, -r) * glyph, p + new Vector2(9f, 5f) * glyph], ink, 1.4f * glyph);
            c.DrawLine(p + new Vector2(-1f, -r) * glyph, p + new Vector2(2f, 5f) * glyph, new Color(ink, 0.6f), 0.8f * glyph);
        }

        // Roads under the town, with the broken bridge drawn over them.
        foreach (Vector2[] line in m.Roads)
        {
            Vector2[] pts = Px(v, line);
            c.DrawPolyline(pts, m.Colour("road"), 4.5f * s, true);
            c.DrawPolyline(pts, m.Colour("paper"), 2f * s, true);
        }
        // BrokenBridge's last parameter receives the sheet scale s, not pixels per cell. Town
        // takes (s, z) in that order, so inside it s is pixels per cell and z is the scale.
        BrokenBridge(c, v, ink, s);
        Town(c, v, m, z, s);
    }

    /// <summary>
    /// The scatter of one kind, minus whatever falls inside <paramref name="skip"/>.
    /// </summary>
    static IEnumerable<Vector2> Decor(RegionLayout m, Rect2? skip, string name)
    {
        foreach (Vector2 c in m.Scatter[name])
            if (skip is { } r && r.HasPoint(c)) continue;
            else yield return c;
    }

    /// Four plank ends over the gap and the two jagged strokes that say it is broken.
    private static void BrokenBridge(CanvasItem c, SheetView v, Color ink, float z)
    {
        // Fixed cell coordinates, not read from the layout. Rails run at y 9.7 and 10.3, and the
        // planks stop at x 15.25 and resume at 15.65, leaving a 0.4-cell gap.
        foreach (var ((x0, z0), (x1, z1)) in new[] { ((15f, 9.7f), (15.25f, 9.7f)), ((15f, 10.3f), (15.25f, 10.3f)), ((15.65f, 9.7f), (15.95f, 9.7f)), ((15.65f, 10.3f), (15.95f, 10.3f)) })
            c.DrawLine(v.ToPx(new Vector2(x0, z0)), v.ToPx(new Vector2(x1, z1)), ink, 2.2f * z);
        // Each jagged stroke hangs from a broken plank end on the upper rail, one on each side of
        // the gap.
        Vector2 a = v.ToPx(new Vector2(15.25f, 9.7f));
        c.DrawPolyline([a, a + new Vector2(3f, 4f) * z, a + new Vector2(1f, 8f) * z, a + new Vector2(4f, 13f) * z], ink, 1.4f * z);
        Vector2 b = v.ToPx(new Vector2(15.65f, 9.7f));
        c.DrawPolyline([b, b + new Vector2(-3f, 5f) * z, b + new Vector2(-1f, 8f) * z, b + new Vector2(-3f, 12f) * z], ink, 1.4f * z);
    }

    private static void Town(CanvasItem c, SheetView v, RegionLayout m, float s, float z)
    {
        Color ink = m.Colour("ink"), soul = m.Colour("town");
        Vector2[] town = Px(v, m.Areas["town"]);
        c.DrawColoredPolygon(town, soul);
        MapIcons.Outline(c, town, ink, 4f * z);
        foreach (Vector2 t in m.Towers)
        {
            c.DrawCircle(v.ToPx(t), 6f * z, soul);
            c.DrawArc(v.ToPx(t), 6f * z, 0, Mathf.Tau, 16, ink, 2.2f * z);
        }
        // The block-lots from the layout, each turned by its own angle: an outlined plot
        // with a thin roof tint, not a roofed fill, so the streets between them stay clear.
        Color housed = new Color(m.Colour("roof"), 0.6f);
        foreach (float[] b in m.Blocks)
        {
            Vector2 o = v.ToPx(new Vector2(b[0], b[1]));
            float a = Mathf.DegToRad(b[4]);
            // A block is [x, y, width, height, degrees] in cells. The plot is built at the origin
            // in pixels and turned about its own first corner. At 90 degrees the width runs down
            // +y.
            Vector2[] plot = { Vector2.Zero, new Vector2(b[2] * s, 0f), new Vector2(b[2] * s, b[3] * s), new Vector2(0f, b[3] * s) };
            for (int i = 0; i < 4; i++) plot[i] = o + plot[i].Rotated(a);
            c.DrawColoredPolygon(plot, housed);
            MapIcons.Outline(c, plot, ink, 0.7f * z);
        }
    }

    /// <summary>
    /// The authored zone map's own furniture over <see cref="Land"/>: paths, walls, water
    /// and building footprints, where <c>RegionZone.From</c> put them. Below 150px a cell
    /// this pass draws nothing. Every line is `(kind, width-m, points)`: the kind decides
    /// the paint, the width is ground, so a wall is the width it is built.
    /// </summary>
    public static void ZoneMarks(CanvasItem c, SheetView v, RegionLayout m, RegionZone zone)
    {
        float z = v.PxPerCell;
        // Below 150px per cell the marks would crowd the sheet, so the whole pass returns before
        // touching the zone.
        if (z < 150f) return;
        Color ink = m.Colour("ink"), roof = m.Colour("roof");
        foreach (var (kind, width, pts) in zone.Lines)
        {
            Vector2[] p = Px(v, pts);
            switch (kind)
            {
                case MapLineKind.Path:
                    // Widths are floored at 2px for paths and walls and at 3px for water, so a
                    // thin line never vanishes at the lowest drawn zoom.
                    c.DrawPolyline(p, new Color(m.Colour("road"), 0.55f), Mathf.Max(2f, width * z), true);
                    break;
                case MapLineKind.Wall:
                    c.DrawPolyline(p, ink, Mathf.Max(2f, width * z));
                    break;
                // Water is the lake's blue, inked the way the sheet's own water is.
                case MapLineKind.Water:
                    c.DrawPolyline(p, m.Colour("water"), Mathf.Max(3f, width * z), true);
                    // The ink edge is a fixed 1px and does not grow with the cell.
                    c.DrawPolyline(p, new Color(m.Colour("waterInk"), 0.5f), 1f, true);
                    break;
                default:
                    c.DrawPolyline(p, new Color(ink, 0.6f), 1.2f);
                    break;
            }
        }
        foreach (Vector2[] b in zone.Buildings)
        {
            Vector2[] pts = Px(v, b);
            c.DrawColoredPolygon(pts, new Color(roof, 0.85f));
            MapIcons.Outline(c, pts, ink, 1.2f);
        }
    }

    /// <summary>The sheet's names, localized and upper-cased, laid along the range where a
    /// label is rotated, with a level line under those that carry one, and the town's own
    /// name when the layout has the place.</summary>
    public static void Labels(CanvasItem c, SheetView v, RegionLayout m, Font font, ILocalizer localizer)
    {
        // Clamped so text stays legible: at 20px per cell the 0.5 becomes 0.9, and at 80px the 2
        // becomes 1.6, making the names 24 and 18 px at most.
        float s = Mathf.Clamp(v.PxPerCell / 40f, 0.9f, 1.6f);
        Color ink = new(m.Colour("ink"), 0.8f);
        foreach (MapLabel label in m.Labels)
        {
            Vector2 at = v.ToPx(label.Cell);
            int size = Mathf.RoundToInt((label.Small ? 11 : 15) * s);
            // Without a localizer, or without an entry, the label's own key is drawn.
            string key = localizer?.Get(label.Key) ?? label.Key;
            string text = key.ToUpperInvariant();
            float width = font.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X;
            if (label.Rotated)
            {
                // Along the range, reading bottom-to-top the way a map key does.
                c.DrawSetTransform(at, -Mathf.Pi / 2f, Vector2.One);
                // With the transform rotated about the label cell, a -width/2 on x centres the
                // text along the rotated axis.
                c.DrawString(font, new Vector2(-width / 2f, 0f), text, modulate: ink, fontSize: size);
                // Reset before the next label, or every later draw would inherit the rotation.
                c.DrawSetTransform(Vector2.Zero);
            }
            else
            {
                c.DrawString(font, at + new Vector2(-width / 2f, 0f), text, modulate: ink, fontSize: size);
                // Below the name: the level, or the range of levels, it leads to. A label
                // with no levels says nothing.
                if (label.Levels is { } levels && localizer != null)
                {
                    // Equal bounds print one level; unequal ones print the range.
                    string depth = levels.X == levels.Y
                        ? localizer.Get("ui.map.level", levels.X)
                        : localizer.Get("ui.map.levels", levels.X, levels.Y);
                    int nudge = Mathf.RoundToInt(10f * s);
                    // Measured at the size it is drawn at, or the centring would be off.
                    float dwidth = font.GetStringSize(depth, HorizontalAlignment.Left, -1f, nudge).X;
                    c.DrawString(font, at + new Vector2(-dwidth / 2f, 14f * s), depth, modulate: new Color(ink, 0.7f), fontSize: nudge);
                }
            }
        }
        // Millbridge — the authored block the player stands in.
        if (m.Place("millbridge") is null) return;
        int main = Mathf.RoundToInt(14f * s);
        float tw = font.GetStringSize("MILLBRIDGE", HorizontalAlignment.Left, -1f, main).X;
        c.DrawString(font, v.ToPx(new Vector2(12.2f, 9.85f)) + new Vector2(-tw / 2f, 0f), "MILLBRIDGE", modulate: m.Colour("ink"), fontSize: main);
    }

    /// <summary>The chrome: a double border, a compass, a scale bar. The border follows
    /// the sheet's size and the scale bar its cell, so a second chapter gets its own frame
    /// for free.</summary>
    public static void Frame(CanvasItem c, SheetView v, RegionLayout m, Font font)
    {
        float z = v.PxPerCell;
        Color ink = m.Colour("ink");
        // The inner border sits 4px outside the sheet at 40px per cell and scales with it. Its
        // stroke widths stay fixed.
        Vector2 a = v.ToPx(Vector2.Zero) - Vector2.One * 4f * z / 40f, b = v.ToPx(m.SizeCells) + Vector2.One * 4f * z / 40f;
        c.DrawRect(new Rect2(a, b - a), ink, filled: false, width: 2.5f);
        c.DrawRect(new Rect2(a, b - a).Grow(6f * z / 40f), ink, filled: false, width: 1f);

        // The compass rose, in the bottom-right corner of the screen.
        Vector2 size = v.Size, n = new(size.X - 40f, size.Y - 40f);
        c.DrawCircle(n, 22f, m.Colour("paper"));
        c.DrawArc(n, 22f, 0, Mathf.Tau, 32, ink, 1.4f);
        c.DrawColoredPolygon([n + new Vector2(0f, -18f), n + new Vector2(5f, 0f), n + new Vector2(0f, 18f), n + new Vector2(-5f, 0f)], m.Colour("paper2"));
        c.DrawColoredPolygon([n + new Vector2(0f, -18f), n + new Vector2(5f, 0f), n + new Vector2(-5f, 0f)], ink);
        c.DrawString(font, n + new Vector2(-4f, -27f), "N", modulate: ink, fontSize: 12);

        // The scale bar: 64 m doubled until it spans at least 70px (up to 1024 m), so the
        // bar speaks real distance whatever the sheet size or cell.
        float length = 64f;
        while (length / m.CellMetres * z < 70f && length < 1024f) length *= 2f;
        float px = length / m.CellMetres * z;
        Vector2 o = new(18f, size.Y - 18f);
        // The left half is solid ink, and the right half is paper with an ink outline.
        c.DrawRect(new Rect2(o, new Vector2(px / 2f, 5f)), ink);
        c.DrawRect(new Rect2(o + new Vector2(px / 2f, 0f), new Vector2(px / 2f, 5f)), m.Colour("paper"));
        c.DrawRect(new Rect2(o + new Vector2(px / 2f, 0f), new Vector2(px / 2f, 5f)), ink, filled: false, width: 1f);
        c.DrawString(font, o + new Vector2(0f, -4f), "0", modulate: ink, fontSize: 10);
        string lengthText = $"{length:0} m";
        float tw = font.GetStringSize(lengthText, HorizontalAlignment.Left, -1f, 10).X;
        // The length is centred on the bar's far end.
        c.DrawString(font, o + new Vector2(px - tw / 2f, -4f), lengthText, modulate: ink, fontSize: 10);
    }

    private static void Fill(CanvasItem c, SheetView v, RegionLayout m, string area, Color colour)
    {
        // Degenerate polygons would flood the render server with errors for nothing.
        Vector2[] p = Px(v, m.Areas[area]);
        // A polygon that fails to triangulate, such as one with fewer than three points, is simply
        // left undrawn.
        if (Geometry2D.TriangulatePolygon(p).Length > 0) c.DrawColoredPolygon(p, colour);
    }

    private static Vector2[] Px(SheetView v, IReadOnlyList<Vector2> cells)
    {
        // Points keep their order, and an empty list gives an empty array.
        Vector2[] pts = new Vector2[cells.Count];
        for (int i = 0; i < pts.Length; i++) pts[i] = v.ToPx(cells[i]);
        return pts;
    }

    /// A quadratic Bezier sampled in eight steps, so a hill reads as a curve.
    private static Vector2[] Quad(Vector2 a, Vector2 ctrl, Vector2 b)
    {
        const int steps = 8;
        Vector2[] pts = new Vector2[steps + 1];
        for (int i = 0; i <= steps; i++)
        {
            float t = i / (float)steps;
            // Runs from a at t = 0 to b at t = 1 through nine points, pulled toward ctrl without
            // passing through it.
            pts[i] = (1 - t) * (1 - t) * a + 2 * (1 - t) * t * ctrl + t * t * b;
        }
        return pts;
    }

    /// Dashes walked by hand, continuous across vertices — the draw server has no
    /// dash-by-length primitive, and this path is used exactly once.
    private static void Dashed(CanvasItem c, Vector2[] pts, Color colour, float width, float dash, float gap)
    {
        // Phase carries across vertices, so a dash cut by a bend finishes on the next segment.
        float phase = 0f;
        bool on = true;
        for (int i = 1; i < pts.Length; i++)
        {
            Vector2 a = pts[i - 1], run = pts[i] - a;
            float len = run.Length(), at = 0f;
            // Zero-length segments are skipped, so dir never divides by zero.
            if (len <= 0f) continue;
            Vector2 dir = run / len;
            while (at < len)
            {
                // Example with dash 7 and gap 9 on a 10-long segment: a dash covers 0 to 7, then 3
                // of the gap follows, and the next segment starts with the remaining 6.
                float step = Mathf.Min((on ? dash : gap) - phase, len - at);
                if (on) c.DrawLine(a + dir * at, a + dir * (at + step), colour, width);
                at += step;
                phase += step;
                if (phase >= (on ? dash : gap)) { phase = 0f; on = !on; }
            }
        }
    }
}
