namespace Obririx.Net;

using System;

/// <summary>
/// A uniform grid over a map, for the question a server asks once per client per snapshot: which entities could this client see?
/// Built once per tick — inserting everything, then <see cref="Build"/>ing a compact index — and queried many times, each query being a handful of slices rather than a walk over the world.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately dumb: no layering, no occluders, no priority blocks.
/// </para>
/// </remarks>
public sealed class InterestGrid {

    /// <summary>
    /// Prefix sums over cells, one longer than the cell count: cell c's entities are
    /// _sorted[_start[c].._start[c+1]].
    /// </summary>
    private readonly int[] _start;
    /// <summary>
    /// Per-cell write cursors used only while placing, so _start stays intact for queries.
    /// </summary>
    private readonly int[] _fill;
    private uint[] _ids = new uint[256];
    // Each entity's cell, computed once when it is added rather than at every Build and again per query.
    private int[] _cellOf = new int[256];
    private uint[] _sorted = new uint[256];
    private int _count;
    private bool _built;

    /// <summary>
    /// <paramref name="cellSize"/> in whatever unit the coordinates are — far units for the trace — sized to one query's radius.
    /// <paramref name="radius"/> is how many cells either side of an entity's own are searched.
    /// </summary>
    public InterestGrid(int cellSize, int columns, int rows, int radius) {
        if (cellSize < 1) throw new ArgumentOutOfRangeException(nameof(cellSize));
        // 2^24 cells is far past any map this is sized for, and keeps the start table where a plain multiply cannot overflow and the per cell counts fit the 32 bit arithmetic the rest of this is written in.
        if (columns < 1 || rows < 1 || (long)columns * rows > (1 << 24)) throw new ArgumentOutOfRangeException(nameof(columns), "1 to 2^24 cells");
        if (radius < 0) throw new ArgumentOutOfRangeException(nameof(radius));
        CellSize = cellSize;
        Columns = columns;
        Rows = rows;
        Radius = radius;
        // The extra entry is the end of the last cell.
        _start = new int[columns * rows + 1];
        _fill = new int[columns * rows];
    }

    public int CellSize { get; }
    public int Columns { get; }
    public int Rows { get; }
    public int Radius { get; }

    /// <summary>The number of cells, which is the first dimension of the slices handed out.</summary>
    public int CellCount => Columns * Rows;

    /// <summary>How many entities are in the grid.</summary>
    public int Count => _count;

    /// <summary>The cell a coordinate falls in, clamped: an entity outside the map belongs to the border rather than to nothing, so a fly-through stays visible instead of vanishing.</summary>
    public int CellOf(long x, long y) {
        long cx = Math.Clamp(FloorDiv(x, CellSize), 0, Columns - 1);
        long cy = Math.Clamp(FloorDiv(y, CellSize), 0, Rows - 1);
        return (int)(cy * Columns + cx);
    }

    // Floor division: C# division rounds toward zero, which would put negative coordinates in the wrong cell.
    private static long FloorDiv(long v, int d) {
        long q = v / d;
        // C# gives -1 / 10 = 0, but the floor is -1. Exact multiples need no adjustment: -10 / 10
        // = -1.
        return v % d == 0 || v >= 0 ? q : q - 1;
    }

    /// <summary>Empty the grid for the next tick. Capacity is kept.</summary>
    public void Clear() {
        _count = 0;
        _built = false;
    }

    public void Add(uint id, long x, long y) {
        if (_count == _ids.Length) {
            // Both arrays grow together, so an index into one is valid in the other. Capacity
            // starts at 256, so doubling never starts from zero.
            Array.Resize(ref _ids, _count * 2);
            Array.Resize(ref _cellOf, _count * 2);
        }
        _ids[_count] = id;
        _cellOf[_count] = CellOf(x, y);
        _count++;
        _built = false;
    }

    /// <summary>Sort the entities into their cells. Call once after the last <see cref="Add"/> and before querying.</summary>
    public void Build() {
        // counting sort: one pass to count, a prefix sum for where each cell begins, one pass to place
        Array.Clear(_start);
        // Counts go one slot ahead, so after the prefix sum _start[c] is where cell c begins.
        // Counts of 2 and 3 for cells 0 and 1 give 0, 2, 5.
        for (int i = 0; i < _count; i++) _start[_cellOf[i] + 1]++;
        for (int c = 0; c < CellCount; c++) _start[c + 1] += _start[c];

        if (_sorted.Length < _count) _sorted = new uint[_ids.Length];
        _start.AsSpan(0, CellCount).CopyTo(_fill);
        // Placing in add order keeps each cell stable, which is the order InCell promises.
        for (int i = 0; i < _count; i++) _sorted[_fill[_cellOf[i]]++] = _ids[i];

        _built = true;
    }

    /// <summary>The entities in one cell, in the order they were added. Index by <see cref="CellOf"/>, or by a row and column if that is what the caller holds.</summary>
    public ReadOnlySpan<uint> InCell(int cell) {
        if (!_built) throw new InvalidOperationException("Build the grid before reading it");
        return _sorted.AsSpan(_start[cell], _start[cell + 1] - _start[cell]);
    }

    /// <summary>How many entities a <see cref="Gather(int, Span{uint})"/> of the same cell would return — for sizing a buffer without taking the trouble to fill one.</summary>
    public int CountAround(int cell) {
        if (!_built) throw new InvalidOperationException("Build the grid before reading it");
        Bounds(cell, out int x0, out int x1, out int y0, out int y1);
        int n = 0;
        // Cells in one row have consecutive indices, so x0 to x1 is one run. For the last column,
        // x1 + 1 is the next row's start or the end entry.
        for (int y = y0; y <= y1; y++) n += _start[y * Columns + x1 + 1] - _start[y * Columns + x0];
        return n;
    }

    /// <summary>
    /// Write the entities in the block of cells around <paramref name="cell"/>, sorted by id — the canonical order a client decodes against — into <paramref name="dest"/>, returning how many were written.
    /// </summary>
    public int Gather(int cell, Span<uint> dest) {
        if (!_built) throw new InvalidOperationException("Build the grid before reading it");
        Bounds(cell, out int x0, out int x1, out int y0, out int y1);

        // each row of the block is contiguous in the sorted table; the block itself is a handful of such runs, so sorting at the end restores the id order
        int n = 0;
        for (int y = y0; y <= y1; y++) {
            int from = _start[y * Columns + x0], to = _start[y * Columns + x1 + 1];
            // dest must hold at least CountAround(cell) ids, or the copy throws.
            _sorted.AsSpan(from, to - from).CopyTo(dest[n..]);
            n += to - from;
        }
        dest[..n].Sort();
        return n;
    }

    /// <summary>Convenience for a caller holding a position rather than a cell.</summary>
    public int Gather(long x, long y, Span<uint> dest) => Gather(CellOf(x, y), dest);

    private void Bounds(int cell, out int x0, out int x1, out int y0, out int y1) {
        // The unsigned cast rejects negative cells in the same comparison.
        if ((uint)cell >= (uint)CellCount) throw new ArgumentOutOfRangeException(nameof(cell));
        int col = cell % Columns, row = cell / Columns;
        x0 = Math.Max(0, col - Radius);
        x1 = Math.Min(Columns - 1, col + Radius);
        y0 = Math.Max(0, row - Radius);
        y1 = Math.Min(Rows - 1, row + Radius);
    }
}
