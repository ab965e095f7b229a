using System;

namespace Calrivan.Client.UiShell.Lists;

/// <summary>
/// The shape of a list laid out as a grid: its size, how many cells hold entries, and
/// the corner and direction entries fill from.
/// </summary>
public readonly record struct GridShape(
    int Columns, int Rows, int Count, bool StartHorizontal, bool StartRight, bool StartBottom)
{
    /// <summary>The shape holding <paramref name="count"/> entries in at least one column.</summary>
    public static GridShape For(int columns, int count, bool startHorizontal, bool startRight, bool startBottom)
    {
        // A zero or negative column count is treated as one column.
        var safeColumns = Math.Max(1, columns);
        // Ceiling division: 7 entries in 3 columns need 3 rows; 0 entries give 0 rows.
        var rows = (count + safeColumns - 1) / safeColumns;
        return new GridShape(safeColumns, rows, count, startHorizontal, startRight, startBottom);
    }

    /// <summary>The entry index shown at a visual cell, or -1 when the cell holds none.</summary>
    public int IndexAt(int row, int column)
    {
        if (!IsInsideGrid(row, column))
        {
            return -1;
        }

        // The visual cell is mirrored back to the logical cell first. CellOf applies the same
        // mirror last, so the two stay inverses.
        var logicalRow = Mirror(StartBottom, row, Rows);
        var logicalColumn = Mirror(StartRight, column, Columns);
        // The default is column-major: with 3 rows, logical cell (1, 2) holds 2 × 3 + 1 = 7.
        var index = (logicalColumn * Rows) + logicalRow;
        if (StartHorizontal)
        {
            // Row-major: with 4 columns, logical cell (1, 2) holds 1 × 4 + 2 = 6.
            index = (logicalRow * Columns) + logicalColumn;
        }

        // The last partial row or column has cells past Count, which read as empty.
        return index >= Count ? -1 : index;
    }

    private bool IsInsideGrid(int row, int column)
    {
        var rowInside = row >= 0 && row < Rows;
        var columnInside = column >= 0 && column < Columns;
        return rowInside & columnInside;
    }

    /// <summary>The visual cell that shows <paramref name="index"/>.</summary>
    public (int Row, int Column) CellOf(int index)
    {
        if (index < 0 || index >= Count)
        {
            // Out-of-range indexes are refused before the division, so an empty grid never divides
            // by its zero Rows.
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        var row = index % Rows;
        var column = index / Rows;
        if (StartHorizontal)
        {
            row = index / Columns;
            column = index % Columns;
        }

        return (Mirror(StartBottom, row, Rows), Mirror(StartRight, column, Columns));
    }

    /// <summary>
    /// With length 4, position 0 maps to 3 and 3 maps to 0. The mapping is its own inverse.
    /// </summary>
    private static int Mirror(bool fromFarEnd, int position, int length) =>
        fromFarEnd ? length - 1 - position : position;
}
