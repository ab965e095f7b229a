using System;
using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Lists;

/// <summary>
/// Pure keyboard-focus rules for one focusable list surface.
///
/// Arrow moves follow <i>visual</i> neighbours in the grid, which a mirrored or
/// column-first layout does not share with reading order: treating ← as
/// "<c>Index - 1</c>" would cross to another row or column. Next and Previous step in
/// reading order.
/// </summary>
public static class ListFocus
{
    /// <summary>
    /// Destination for one focus gesture, or <c>null</c> to do nothing.
    ///
    /// Up, Down, Left and Right move to the visual neighbour inside the grid;
    /// <see cref="FocusMove.Next"/> and <see cref="FocusMove.Previous"/> move one entry
    /// in reading order.
    ///
    /// An index outside this list, or a move that would leave it → null: the switcher
    /// must never steal focus from a surface the player is typing in or using.
    /// </summary>
    /// <param name="shape">The surface's current grid shape.</param>
    /// <param name="index">The logical index that currently holds focus.</param>
    /// <param name="move">The focus move to apply.</param>
    public static int? Target(GridShape shape, int index, FocusMove move)
    {
        // This also protects CellOf, which throws for an index outside the list.
        if (!IsEntry(shape, index))
        {
            return null;
        }

        // For Next and Previous this yields -1 and is replaced on the next line.
        var target = VisualNeighbour(shape, index, move);
        if (IsReadingOrderMove(move))
        {
            // No wrap: Next from the last entry gives Count, which fails the check below and
            // returns null.
            target = index + ReadingStep(move);
        }

        // IndexAt returns -1 for an empty trailing cell or a cell outside the grid, so such moves
        // return null.
        return IsEntry(shape, target) ? target : null;
    }

    private static bool IsEntry(GridShape shape, int index) =>
        index >= 0 && index < shape.Count;

    private static bool IsReadingOrderMove(FocusMove move) =>
        move is FocusMove.Next or FocusMove.Previous;

    private static int ReadingStep(FocusMove move) =>
        move == FocusMove.Next ? 1 : -1;

    private static int VisualNeighbour(GridShape shape, int index, FocusMove move)
    {
        if (IsReadingOrderMove(move))
        {
            return -1;
        }

        // A valid index is guaranteed by the IsEntry check in Target.
        var (row, column) = shape.CellOf(index);
        var (rowStep, columnStep) = Step(move);
        return shape.IndexAt(row + rowStep, column + columnStep);
    }

    /// <summary>
    /// Where focus lands after the keyboard scrolled to a new offset, given where it stood.
    ///
    /// Focus keeps its column and moves into the nearest row between
    /// <paramref name="firstRow"/> and <paramref name="lastRow"/>. When that cell is empty
    /// it takes the nearest entry to the left in that row, then to the right; with none at
    /// all it stays where it was.
    /// </summary>
    public static int Clamp(GridShape shape, int index, int firstRow, int lastRow)
    {
        // CellOf throws for an index outside the list. Math.Clamp throws when firstRow exceeds
        // lastRow.
        var (row, column) = shape.CellOf(index);
        var clamped = Math.Clamp(row, firstRow, lastRow);

        // The focused column first, then every column to its left, then to its right.
        for (var descend = column; descend >= 0; descend--)
        {
            // IndexAt returns -1 both for empty cells and for a clamped row outside the grid.
            var target = shape.IndexAt(clamped, descend);
            if (target >= 0)
            {
                return target;
            }
        }

        for (var slide = column + 1; slide < shape.Columns; slide++)
        {
            var target = shape.IndexAt(clamped, slide);
            if (target >= 0)
            {
                return target;
            }
        }

        // Reached only when the clamped row has no entry in any column.
        return index;
    }

    private static (int Row, int Column) Step(FocusMove move) =>
        move switch
        {
            FocusMove.Up => (-1, 0),
            FocusMove.Down => (1, 0),
            FocusMove.Left => (0, -1),
            FocusMove.Right => (0, 1),
            _ => throw new ArgumentOutOfRangeException(nameof(move)),
        };

    /// <summary>
    /// The gesture → move assignments, in one place so the script that answers the
    /// input map and anything documenting it read the same table.
    /// </summary>
    /// <remarks>
    /// The names are the standard Godot UI actions.
    /// </remarks>
    public static readonly IReadOnlyList<(string Action, FocusMove Move)> Actions =
    [
        ("ui_up", FocusMove.Up),
        ("ui_down", FocusMove.Down),
        ("ui_left", FocusMove.Left),
        ("ui_right", FocusMove.Right),
        ("ui_focus_next", FocusMove.Next),
        ("ui_focus_prev", FocusMove.Previous),
    ];
}
