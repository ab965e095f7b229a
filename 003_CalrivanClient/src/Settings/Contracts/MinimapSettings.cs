namespace Calrivan.Client.Settings.Contracts;

/// <summary>Visibility + appearance options for the gameplay minimap
/// (<c>MinimapView</c>).</summary>
/// <param name="Shown">Master on/off switch, default on.</param>
/// <param name="Shape">Square or round.</param>
/// <param name="Corner">Which HUD anchor the map sits in.</param>
/// <param name="Size">Drawn size of the map.</param>
/// <param name="Cells">World cells visible across the map's diameter:
/// <see cref="MinCells"/> (most zoomed in) through <see cref="MaxCells"/>
/// — the minimap's own zoom control.</param>
/// <param name="Monsters">Whether monster concentration shows.</param>
public sealed record MinimapSettings(
    bool Shown, MinimapShape Shape, MinimapCorner Corner, MinimapSize Size, int Cells, bool Monsters)
{
    /// <summary>
    /// The record does not clamp Cells, so whoever builds or loads one keeps it within 2..5.
    /// </summary>
    public const int MinCells = 2;
    public const int MaxCells = 5;

    /// <summary>
    /// Default of 3 cells is one step out from the closest zoom of 2.
    /// </summary>
    public static MinimapSettings Default { get; } =
        new(Shown: true, Shape: MinimapShape.Round, Corner: MinimapCorner.TopRight,
            Size: MinimapSize.Medium, Cells: 3, Monsters: false);
}
