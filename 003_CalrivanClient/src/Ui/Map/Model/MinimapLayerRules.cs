using System;

namespace Calrivan.Client.Ui.Map.Model;

/// <summary>
/// The minimap layer's whole-zone bitmap — pure arithmetic over <see cref="MapFeatures"/>. One
/// covering rectangle spans every drawn point, one texel is about one screen pixel where that allows,
/// and the bitmap never passes <see cref="MaxTexturePx"/> a side.
/// </summary>
public static class MinimapLayerRules
{
    /// <summary>The largest texture side, in texels.</summary>
    public const int MaxTexturePx = 4096;
    /// <summary>Texels of margin each side of the covering rectangle.</summary>
    public const int PadPx = 16;
    /// <summary>The share by which the scale must move before the bitmap is baked again.</summary>
    public const float RebakeShare = 0.01f;

    /// <summary>The rectangle covering every shape point, line point (grown by the line's width) and
    /// marker; default when the map is empty.</summary>
    public static MapBox Bounds(MapFeatures f)
    {
        // The bounds start inverted, so the first point sets both sides. If no point is added, min
        // stays above max and the default box is returned.
        var (minX, minY) = (float.MaxValue, float.MaxValue);
        var (maxX, maxY) = (float.MinValue, float.MinValue);
        void Add(MapVec p, float growM)
        {
            minX = MathF.Min(minX, p.X - growM); minY = MathF.Min(minY, p.Y - growM);
            maxX = MathF.Max(maxX, p.X + growM); maxY = MathF.Max(maxY, p.Y + growM);
        }
        foreach (var s in f.Shapes)
            foreach (var p in s.Points) Add(p, 0f);
        foreach (var l in f.Lines)
            foreach (var p in l.Points) Add(p, l.WidthM);
        foreach (var m in f.Markers) Add(m.At, 0f);
        return minX > maxX ? default : new MapBox(new MapVec(minX, minY), new MapVec(maxX, maxY));
    }

    /// <summary>One texel per screen pixel, capped so the larger side plus its margins stays under
    /// <see cref="MaxTexturePx"/>.</summary>
    public static float TexelsPerM(MapBox box, float screenPxPerM)
    {
        // The 1 m floor keeps the division finite for an empty or single-point box.
        var larger = MathF.Max(MathF.Max(box.WidthM, box.HeightM), 1f);
        // The cap is 4096 − 32 − 1 = 4063 texels. A 2000 m side gets 2.0315 texels/m, and
        // Ceiling(4063) + 32 = 4095, so the spare texel absorbs rounding up.
        return MathF.Min(screenPxPerM, (MaxTexturePx - 2 * PadPx - 1) / larger);
    }

    /// <summary>The texture's pixel size — the rectangle, ceiled, plus one <see cref="PadPx"/> margin
    /// each side.</summary>
    public static (int Width, int Height) TextureSize(MapBox box, float texelsPerM) => (
        (int)MathF.Ceiling(box.WidthM * texelsPerM) + 2 * PadPx,
        (int)MathF.Ceiling(box.HeightM * texelsPerM) + 2 * PadPx);

    /// <summary>Whether the screen scale has moved more than <see cref="RebakeShare"/> of the baked
    /// scale.</summary>
    public static bool ScaleChanged(float bakedPxPerM, float screenPxPerM) =>
        MathF.Abs(bakedPxPerM - screenPxPerM) > bakedPxPerM * RebakeShare;
}
