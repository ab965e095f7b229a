using System;

namespace Calrivan.Client.Ui.Map.Model;

/// <summary>
/// HUD minimap geometry — diameter per size class, zoom clamps, view bounds,
/// octagon choice, rim-pin clamp, and rounded display metres.
/// </summary>
public static class MinimapRules
{
    /// <summary>Ground metres per view cell above ground.</summary>
    public const float CellM = 64f;
    /// <summary>Ground metres per view cell underground.</summary>
    public const float DungeonCellM = 16f;

    /// <summary>The share of the view kept clear at its edge.</summary>
    public const float EdgeShare = 0.1f;
    /// <summary>
    /// Rim pins sit at 86% of the minimap's radius.
    /// </summary>
    public const float PinRadiusShare = 0.86f;
    public const int MinCells = 2;
    public const int MaxCells = 5;

    /// <summary>
    /// Size 1, and any other unknown size, gives 190 px.
    /// </summary>
    public static float Diameter(int size) => size switch
    {
        0 => 150f,
        2 => 240f,
        _ => 190f,
    };

    public static int Zoom(int cells, int step) => Math.Clamp(cells + step, MinCells, MaxCells);

    public static float ViewM(int cells, bool underground = false) =>
        Math.Clamp(cells, MinCells, MaxCells) * (underground ? DungeonCellM : CellM);

    /// <summary>
    /// Whether an offset lies inside the view, less its edge share — a circle when round,
    /// a square otherwise.
    /// </summary>
    public static bool InView(MapVec offset, int cells, bool round, bool underground = false)
    {
        // For example, 3 cells above ground is a 192 m view. Half of that is 96 m, and after the
        // 10% edge 86.4 m remains.
        var half = ViewM(cells, underground) / 2f * (1f - EdgeShare);
        return round
            ? offset.Length < half
            : MathF.Max(MathF.Abs(offset.X), MathF.Abs(offset.Y)) < half;
    }

    /// <summary>Clamps an off-view offset to the pin ring at the minimap's rim.</summary>
    public static MapVec RimPin(MapVec offset, float diameterPx, bool round)
    {
        var r = diameterPx / 2f * PinRadiusShare;
        var d = offset.Length;
        // A near-zero offset has no direction, so the pin goes to the centre instead of dividing
        // by zero.
        if (d < 0.0001f) return default;
        var ux = offset.X / d;
        var uy = offset.Y / d;
        if (round) return new MapVec(ux * r, uy * r);
        // The larger component is stretched to r, which puts the pin on a square of half-side r.
        // The diagonal (0.707, 0.707) lands on the corner (r, r).
        var scale = r / MathF.Max(MathF.Abs(ux), MathF.Abs(uy));
        return new MapVec(ux * scale, uy * scale);
    }

    /// <summary>Ground metres → pixels, <see cref="ViewM"/> metres across the whole diameter.</summary>
    public static MapVec ToPixels(MapVec offset, int cells, float diameterPx, bool underground = false)
    {
        // For example, a 190 px minimap over a 192 m view gives about 0.99 px per metre.
        var scale = diameterPx / ViewM(cells, underground);
        return new MapVec(offset.X * scale, offset.Y * scale);
    }

    /// <summary>The offset's distance, rounded to the nearest 10 metres.</summary>
    public static int RoundedMetres(MapVec offset) =>
        (int)MathF.Round(offset.Length / 10f) * 10;
}
