using System;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Lists;

/// <summary>
/// Everything a list runtime must never re-derive privately, as pure functions: column
/// count, cell width, content height, visible rows and the scroll offsets that keep a
/// row whole. Offsets are in scroller coordinates.
///
/// <see cref="ListCellMetrics.FillWidth"/> lets the caller grow a grid cell to the share
/// the column count divides out — without it a table leaves a gutter between its columns
/// and a trailing strip it can never use.
/// </summary>
/// <remarks>
/// The epsilon absorbs binary drift in quantities like 3 × 32.0 + 8, which can land a
/// float step off the integer it should name.
/// </remarks>
public static class ListGeometry
{
    private const double Epsilon = 1e-4;

    /// <summary>The column count: one for a list, the authored count for fixed columns,
    /// derived from the row count for fixed rows, otherwise as many as the viewport
    /// width allows.</summary>
    public static int Columns(
        bool grid, GridConstraint constraint, int constraintCount, int count, float width,
        ListCellMetrics cell)
    {
        if (!grid)
        {
            return 1;
        }

        // A zero or negative authored count is treated as 1.
        var fixedColumns = Math.Max(1, constraintCount);
        // With FixedRows the authored count is a row count: 10 entries in 3 rows take 4 columns.
        return constraint switch
        {
            GridConstraint.FixedColumns => fixedColumns,
            GridConstraint.FixedRows => Math.Max(1, (count + fixedColumns - 1) / fixedColumns),
            _ => FlexibleColumns(width, cell),
        };
    }

    /// <summary>
    /// How many whole cells the viewport holds, at least one. The epsilon keeps a width
    /// that lands a float breath under a cell boundary from losing a column.
    /// </summary>
    private static int FlexibleColumns(float width, ListCellMetrics cell)
    {
        // One spacing is added back because n cells need only n − 1 gaps. Width 200, padding 8,
        // cell 40, spacing 8 gives 192 / 48 = 4 columns, and 4 × 40 + 3 × 8 = 184 fills the inside
        // exactly.
        var available = width - cell.Padding.X * 2 + cell.Spacing + Epsilon;
        return Math.Max(1, (int)Math.Floor(available / (cell.CellWidth + cell.Spacing)));
    }

    /// <summary>The column width budget the grid is built against.</summary>
    /// <remarks>
    /// A list takes the whole width inside its padding. In a grid an authored cell width
    /// is a lower bound, not a fixed size: with <see cref="ListCellMetrics.FillWidth"/>
    /// the grid grows each cell to the share its column count divides out, never below
    /// the authored width.
    /// </remarks>
    public static float CellWidth(bool grid, int columns, float width, ListCellMetrics cell)
    {
        if (!grid)
        {
            // A list has a single column, so only the side padding is taken off.
            return width - (cell.Padding.X * 2f);
        }

        if (!cell.FillWidth)
        {
            return cell.CellWidth;
        }

        // With the figures above, (200 − 16 − 3 × 8) / 4 = 40. The result is floored to a whole
        // unit, so the cells never sum wider than the inside. Columns always returns at least 1,
        // so there is no division by zero.
        var fitted = MathF.Floor((width - (cell.Padding.X * 2f) - (cell.Spacing * (columns - 1))) / columns);
        return Math.Max(cell.CellWidth, fitted);
    }

    /// <summary>
    /// The scroller's total height for <paramref name="rows"/> rows: top and bottom
    /// padding, rows separated by one spacing.
    /// </summary>
    public static float ContentHeight(int rows, ListCellMetrics cell) =>
        (cell.Padding.Y * 2f) + Math.Max(0f, (rows * Pitch(cell)) - cell.Spacing);

    /// <summary>Rows the viewport touches, a partial one included; at least one.</summary>
    public static int VisibleRows(float height, ListCellMetrics cell) =>
        Math.Max(1, (int)Math.Ceiling((height - (cell.Padding.Y * 2) + cell.Spacing + Epsilon) / Pitch(cell)));

    /// <summary>Paging anchor: the row at the top of the viewport for
    /// <paramref name="offset"/>, floored at pitch boundaries.</summary>
    public static int FirstRow(double offset, ListCellMetrics cell) =>
        Math.Max(0, (int)Math.Floor(offset / Pitch(cell)));

    /// <summary>Distance of <paramref name="row"/> from the first row:
    /// <paramref name="row"/> full pitches.</summary>
    public static double RowOffset(int row, ListCellMetrics cell) => row * (double)Pitch(cell);

    /// <summary>
    /// The offset that makes <paramref name="row"/> wholly visible, given the offset it is
    /// at now: up to its top edge when it lies above, down to its bottom edge when it
    /// lies below, otherwise unchanged.
    /// </summary>
    public static double EnsureRowVisible(double offset, int row, double viewport, ListCellMetrics cell)
    {
        // Offsets here include the top padding; RowOffset alone does not.
        var top = cell.Padding.Y + RowOffset(row, cell);
        var bottom = top + cell.RowHeight;

        // A row above the viewport is aligned to its top. A row taller than the viewport is also
        // aligned to its top.
        if (top < offset)
        {
            return top;
        }

        // A row below the viewport is aligned to its bottom edge, scrolling no further than
        // needed.
        return bottom > offset + viewport ? bottom - viewport : offset;
    }

    /// <summary>
    /// The inclusive range of rows wholly inside the viewport at <paramref name="offset"/>.
    /// When no whole row fits (a viewport shorter than a row) the row at the top of the
    /// viewport stands in as both ends of the range.
    /// </summary>
    public static (int First, int Last) WhollyVisibleRows(
        double offset, double viewport, int rows, ListCellMetrics cell)
    {
        var pitch = Pitch(cell);
        // The first row whose top is at or below the offset. The epsilon keeps a row exactly at
        // the edge inside.
        var first = (int)Math.Ceiling((offset - cell.Padding.Y - Epsilon) / pitch);
        // The last row whose bottom fits. With padding 0, row 30, spacing 10, offset 20 and
        // viewport 100, rows 1 to 2 are whole: 40–70 and 80–110.
        var last = (int)Math.Floor((offset + viewport - cell.Padding.Y - cell.RowHeight + Epsilon) / pitch);
        // With no rows this is 0, so the clamps below stay valid.
        var final = Math.Max(0, rows - 1);

        first = Math.Clamp(first, 0, final);
        last = Math.Clamp(last, 0, final);
        var window = Math.Clamp(FirstRow(offset, cell), 0, final);
        if (last < first)
        {
            return (window, window);
        }

        return (first, last);
    }

    /// <summary>
    /// Row height plus one spacing, the distance from one row's top to the next.
    /// </summary>
    private static float Pitch(ListCellMetrics cell) => cell.RowHeight + cell.Spacing;
}
