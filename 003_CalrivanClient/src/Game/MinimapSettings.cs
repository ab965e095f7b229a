namespace Calrivan.Client.Game;

/// <summary>
/// Settings for the in-run minimap HUD (debt.md #104) - whether it shows at all, its shape, the screen
/// corner it anchors to, its zoom (surroundings shown), and whether enemies are drawn. The minimap is
/// presentation only, so these drive the client's own read-model rendering (see
/// <c>MinimapViewModel.RenderFor</c>), never the simulation.
/// </summary>
public sealed record MinimapSettings
{
    /// <summary>
    /// Cells 3 gives a 7x7 map: 3 cells each way plus the player's own cell. That sits inside the
    /// 2..5 range.
    /// </summary>
    public static MinimapSettings Default { get; } = new(
        Shown: true,
        Shape: MinimapShape.Round,
        Corner: MinimapCorner.TopRight,
        Size: MinimapSize.Medium,
        Cells: 3,
        Monsters: false);

    /// <summary>Fewest cells of surroundings shown (2 cells each way of the player = a 5x5).</summary>
    public const int MinCells = 2;

    /// <summary>Most cells of surroundings shown (5 cells each way of the player = an 11x11).</summary>
    public const int MaxCells = 5;

    /// <summary>
    /// Every member is a value type, so the generated record equality compares each setting by
    /// value.
    /// </summary>
    public MinimapSettings(
        bool Shown,
        MinimapShape Shape,
        MinimapCorner Corner,
        MinimapSize Size,
        int Cells,
        bool Monsters)
    {
        this.Shown = Shown;
        this.Shape = Shape;
        this.Corner = Corner;
        this.Size = Size;
        // Cells is stored as given. Callers keep it within MinCells..MaxCells, which spans a 5x5
        // up to an 11x11 map.
        this.Cells = Cells;
        this.Monsters = Monsters;
    }

    /// <summary>Whether the minimap renders at all.</summary>
    public bool Shown { get; init; }

    /// <summary>The minimap's outline shape.</summary>
    public MinimapShape Shape { get; init; }

    /// <summary>Which screen corner the minimap anchors to.</summary>
    public MinimapCorner Corner { get; init; }

    /// <summary>How large the minimap draws (presentation only).</summary>
    public MinimapSize Size { get; init; }

    /// <summary>How many cells of surroundings to show around the player (a (2n+1)x(2n+1) map; default 3 = a 7x7).</summary>
    public int Cells { get; init; }

    /// <summary>Whether enemies are drawn on the minimap.</summary>
    public bool Monsters { get; init; }

    /// <summary>
    /// The out parameters follow the constructor's order, so positional patterns line up with
    /// new(...).
    /// </summary>
    public void Deconstruct(
        out bool Shown,
        out MinimapShape Shape,
        out MinimapCorner Corner,
        out MinimapSize Size,
        out int Cells,
        out bool Monsters)
    {
        Shown = this.Shown;
        Shape = this.Shape;
        Corner = this.Corner;
        Size = this.Size;
        Cells = this.Cells;
        Monsters = this.Monsters;
    }
}
