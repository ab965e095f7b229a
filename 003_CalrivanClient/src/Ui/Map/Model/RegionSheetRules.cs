using System;

namespace Calrivan.Client.Ui.Map.Model;

/// <summary>A rectangle in cells, as the region sheets describe their area.</summary>
public readonly record struct CellRect(float X, float Y, float W, float H)
{
    /// <summary>The rectangle's right edge (<c>x + w</c>).</summary>
    public float Right => X + W;
    /// <summary>The rectangle's bottom edge (<c>y + h</c>).</summary>
    public float Bottom => Y + H;
    /// <summary>Whether <paramref name="inner"/> lies wholly inside this rectangle, edges included.</summary>
    public bool Contains(CellRect inner) =>
        inner.X >= X && inner.Y >= Y && inner.Right <= Right && inner.Bottom <= Bottom;
}

/// <summary>
/// The free look's bake area, pure arithmetic over the view in cells, sized to one tile of at most
/// 4095 texels a side.
/// </summary>
public static class RegionSheetRules
{
    /// <summary>The share of the view's size framed past each edge, where the tile has room.</summary>
    public const float ApronShare = 0.5f;

    /// <summary>The bake area in cells around a view: the view grown by <see cref="ApronShare"/> on each
    /// side, as far as the tile's capacity and the <paramref name="lo"/>..<paramref name="hi"/> range
    /// allow.</summary>
    public static CellRect Area(float viewX, float viewY, float viewCells, float lo, float hi, float texelsPerCell)
    {
        // This is the tile's capacity in cells. The 0.001 floor keeps it finite when texelsPerCell
        // is zero or negative.
        var capM = 4095f / MathF.Max(texelsPerCell, 0.001f);
        // The apron is half the view, cut so that the view plus two aprons fits the tile, and
        // never negative. For example, a 10-cell view at 100 texels/cell has a capacity of 40.95,
        // so the apron is 5 and the area 20 cells.
        var apron = MathF.Max(0f, MathF.Min(viewCells * ApronShare, (capM - viewCells) / 2f));
        var (minX, maxX) = Span(viewX, viewCells, apron, lo, hi);
        var (minY, maxY) = Span(viewY, viewCells, apron, lo, hi);
        return new CellRect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>The texel scale to request: the tile's share of the bake area, never more than the
    /// screen's.</summary>
    public static float TexelsPerCell(CellRect area, float screenPxPerCell) =>
        MathF.Min(screenPxPerCell, 4095f / MathF.Max(MathF.Max(area.W, area.H), 0.001f));

    /// <summary>The texture's pixel size, at least one pixel a side.</summary>
    public static (int Width, int Height) TextureSize(CellRect area, float texelsPerCell)
    {
        // At least one pixel a side keeps a zero-sized area from giving an empty texture.
        var w = Math.Max(1, (int)MathF.Ceiling(area.W * texelsPerCell));
        var h = Math.Max(1, (int)MathF.Ceiling(area.H * texelsPerCell));
        return (w, h);
    }

    private static (float Min, float Max) Span(float at, float length, float apron, float lo, float hi)
    {
        // lo and hi trim only the apron. The span always includes at..at + length, even if that
        // passes the range.
        var min = MathF.Min(at, MathF.Max(lo, at - apron));
        var max = MathF.Max(at + length, MathF.Min(hi, at + length + apron));
        return (min, max);
    }

}
