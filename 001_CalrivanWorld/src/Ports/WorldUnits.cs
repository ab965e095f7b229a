namespace Calrivan.World.Ports;

/// <summary>
/// The world's units (G151, G153, locked here for the Forest 0 slice; documents 11
/// #8).
/// </summary>
public static partial class WorldUnits
{
    /// <summary>Millimetres per metre.</summary>
    public const int MmPerMetre = 1000;
    /// <summary>Ticks per second (docs §24.1).</summary>
    public const int TicksPerSecond = 50;
    /// <summary>Milliseconds per second.</summary>
    public const int MsPerSecond = 1000;
    /// <summary>Milliseconds per tick: <see cref="MsPerSecond"/> over <see cref="TicksPerSecond"/>.</summary>
    public const int MsPerTick = MsPerSecond / TicksPerSecond;

    /// <summary>Cell side: 64 m = 64 000 mm (G151).</summary>
    public const int CellSizeMm = 64000;

    /// <summary>Cells per axis: 32 (G151).</summary>
    public const int CellsPerSide = 32;

    /// <summary>Total cells: 1 024.</summary>
    public const int CellCount = CellsPerSide * CellsPerSide;

    /// <summary>A cell's address for a world position: `(y / cell) * 32 + (x / cell)` (G153), row-major.</summary>
    public static int CellOf(int x, int y) => (y / CellSizeMm) * CellsPerSide + (x / CellSizeMm);

    /// <summary>A cell's column, 0-31.</summary>
    public static int CellX(int cell) => cell % CellsPerSide;

    /// <summary>A cell's row, 0-31.</summary>
    public static int CellY(int cell) => cell / CellsPerSide;
}
