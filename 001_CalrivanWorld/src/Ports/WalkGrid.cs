using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// THE CHUNK COLLISION GRID - one definition. A static walk grid in 500mm cells; a cell is
/// solid when it stands outside the zone's walk area, inside a collider's body, or inside the
/// safe area.
///
/// TWO OPERATIONS WITH TWO ANSWERS, kept distinct BY NAME: <see cref="Blocked"/> is the POINT
/// rule at a cell centre; <see cref="Clear"/> walks EVERY CELL the straight path TOUCHES.
///
/// The chunk is the lazy, chunked EVALUATION: built on the first query that crosses it, once,
/// then immutable - a region no query crosses is never built.
/// </summary>
public sealed class WalkGrid(ZoneCollision zone, SafeArea safe)
{
    /// <summary>One cell, in mm.</summary>
    public const int CellMm = 500;

    /// <summary>The side of one chunk in cells. 128 cells of 500 mm cover 64 m.</summary>
    public const int ChunkCells = 128;

    /// <summary>The side of the full addressable grid in cells - the chunk table's domain, never the map's.</summary>
    public const int Side = ChunksPerSide * ChunkCells;

    /// <summary>The shift from a cell to its chunk - 128 cells per chunk.</summary>
    private const int ChunkShift = 7;

    /// <summary>The mask for one cell's offset within its chunk - 128 cells per chunk.</summary>
    private const int ChunkMask = ChunkCells - 1;

    /// <summary>The side of the chunk table, in chunks.</summary>
    private const int ChunksPerSide = 32;

    /// <summary>The 64-bit words one chunk row holds: one bit per cell, so the chunk packs
    /// flat at 2 KiB.</summary>
    private const int WordsPerRow = ChunkCells / 64;

    /// <summary>The built chunks. Built lazily on the first query that crosses one: a region
    /// no query crosses never builds.</summary>
    private readonly ulong[]?[] _chunks = new ulong[ChunksPerSide * ChunksPerSide][];

    private readonly ZoneCollision _zone = zone;
    private readonly SafeArea _safe = safe;

    /// <summary>How many chunks have been built so far.</summary>
    public int ChunksBuilt { get; private set; }

    /// <summary>The cell holding a coordinate.</summary>
    public static int CellOf(int mm) => mm / CellMm;

    /// <summary>The centre of a cell.</summary>
    public static int CentreMm(int cell) => cell * CellMm + CellMm / 2;

    /// <summary>
    /// Whether a cell blocks the walk. A cell outside the grid's ADDRESSABLE domain (<see cref="Side"/>)
    /// is BLOCKED - the fail-closed answer. Otherwise the cell's chunk is FOUND: when none exists
    /// the query BUILDS it (the lazy build), and the cell's bit answers.
    /// </summary>
    public bool Blocked(int gx, int gy)
    {
        // Past this guard gx and gy are non-negative and below 4096, so the shift and mask below
        // are plain division and remainder by 128.
        if (gx < 0 || gx >= Side || gy < 0 || gy >= Side) return true;            // the fail-closed: outside the ADDRESSABLE domain -> BLOCKED
        int cx = gx >> ChunkShift, ly = gy & ChunkMask;
        int i = (gy >> ChunkShift) * ChunksPerSide + cx;
        // Build stores the chunk it makes, so only the first query into a region pays for it.
        ulong[] rows = _chunks[i] ?? Build(cx, gy >> ChunkShift);              // FOUND else BUILD
        int lx = gx & ChunkMask;
        // Each row holds two words: lx >> 6 picks the word and lx & 63 the bit. For lx = 70 and ly
        // = 3 that is word 7, bit 6.
        return ((rows[ly * WordsPerRow + (lx >> 6)] >> (lx & 63)) & 1UL) != 0;
    }

    /// <summary>
    /// BUILDS one chunk - its cell table, computed ONCE: cells whose centre stands outside the
    /// zone where the chunk leaves the walk bounds, cells whose centre a nearby collider's body
    /// overlaps, and cells inside the safe area. Called ONLY from <see cref="Blocked"/>'s miss.
    /// </summary>
    private ulong[] Build(int cx, int cy)
    {
        // 128 rows of two ulongs make 256 words, or 2 KiB per chunk.
        var bits = new ulong[WordsPerRow * ChunkCells];
        int gx0 = cx * ChunkCells, gy0 = cy * ChunkCells;
        int chunkX0 = gx0 * CellMm, chunkY0 = gy0 * CellMm;
        // The bounds are inclusive, so a chunk spans X0 to X0 + 63999.
        int chunkX1 = chunkX0 + CellMm * ChunkCells - 1, chunkY1 = chunkY0 + CellMm * ChunkCells - 1;
        // The per-cell Inside test runs only when the chunk reaches past the walk bounds. A chunk
        // wholly inside skips all 16384 centre tests.
        if (chunkX0 < _zone.WalkMinX || chunkX1 > _zone.WalkMaxX || chunkY0 < _zone.WalkMinY || chunkY1 > _zone.WalkMaxY)
            for (int ly = 0; ly < ChunkCells; ly++)
                for (int lx = 0; lx < ChunkCells; lx++)
                    if (!_zone.Inside(CentreMm(gx0 + lx), CentreMm(gy0 + ly))) Set(bits, lx, ly);
        // The scratch buffers are sized from the zone's count on the first build and reused by
        // every later one.
        _near ??= new int[_zone.Count];
        _mark ??= new bool[_zone.Count];
        int near = _zone.CollidersNear(chunkX0, chunkY0, chunkX1, chunkY1, _near, _mark);
        for (int k = 0; k < near; k++)
        {
            int b = _near[k];                                              // the colliders near the chunk
            _zone.BodyBounds(b, out int loX, out int loY, out int hiX, out int hiY);
            // The collider's bounds are clipped to the chunk, turned into local cells and clamped
            // to 0 to 127. Only those cells' centres are tested for overlap.
            int lx0 = IntMath.Max(0, CellOf(IntMath.Max(loX, chunkX0)) - gx0), lx1 = IntMath.Min(ChunkMask, CellOf(IntMath.Min(hiX, chunkX1)) - gx0);
            int ly0 = IntMath.Max(0, CellOf(IntMath.Max(loY, chunkY0)) - gy0), ly1 = IntMath.Min(ChunkMask, CellOf(IntMath.Min(hiY, chunkY1)) - gy0);
            for (int ly = ly0; ly <= ly1; ly++)                            // FIXED ASCENDING ladder
                for (int lx = lx0; lx <= lx1; lx++)
                    if (_zone.BodyOverlaps(b, CentreMm(gx0 + lx), CentreMm(gy0 + ly))) Set(bits, lx, ly);
        }
        if (!_safe.IsEmpty && _safe.TouchesBox(chunkX0, chunkY0, chunkX1, chunkY1))   // the safe area touches the chunk
        {
            // Each of the 128 rows is handled by TownRow at that row's centre y. The loop variable
            // is passed as the row index.
            for (int lx = 0; lx < ChunkCells; lx++) TownRow(bits, gx0, lx, CentreMm(gy0 + lx));  // per ROW of cells
        }
        // The chunk is stored only after all three passes have marked it.
        _chunks[cy * ChunksPerSide + cx] = bits;
        ChunksBuilt++;
        return bits;
    }

    /// <summary>One cell row of the town's standing rule: a cell's centre x is inside the town
    /// interval iff the row's sorted crossings hold an ODD count at or to its right.</summary>
    private void TownRow(ulong[] bits, int gx0, int ly, int y)
    {
        Span<int> xs = stackalloc int[256];
        int n = _safe.Crossings(y, xs);
        if (n == 0) return;
        // Sorting lets the scan below advance k monotonically, since cell centres rise left to
        // right.
        MemoryExtensions.Sort(xs[..n]);
        int k = 0;
        for (int lx = 0; lx < ChunkCells; lx++)
        {
            int px = CentreMm(gx0 + lx);
            while (k < n && xs[k] < px) k++;
            // Subtraction binds before the &, so this tests the parity of n - k. With crossings
            // 1000 and 5000, centre 3250 has one crossing to its right and is inside, while centre
            // 5250 has none and is outside.
            if ((n - k & 1) == 1) Set(bits, lx, ly);                      // ODD right of the centre - INSIDE
        }
    }

    /// <summary>Marks one cell blocked.</summary>
    private static void Set(ulong[] bits, int lx, int ly) => bits[ly * WordsPerRow + (lx >> 6)] |= 1UL << (lx & 63);

    private int[] _near = null!;
    private bool[] _mark = null!;

    /// <summary>
    /// Exact straight-path truth over EDGE-CROSSINGS: from start to end it walks the grid cells
    /// the segment actually passes through, in order - stepping cell to cell across the edge
    /// whose crossing comes first, or across a corner where two edges cross at once (then both
    /// side cells must be open). CLEAR is TOUCHES: a cell the segment merely CLIPS blocks all
    /// the same. The start and target cells are not checked.
    /// </summary>
    public bool Clear(int x0, int y0, int x1, int y1)
    {
        // Division truncates toward zero, so coordinates in (-500, 0) fall in cell 0, not -1.
        int ax = CellOf(x0), ay = CellOf(y0);
        int bx = CellOf(x1), by = CellOf(y1);
        long dx = (long)x1 - x0, dy = (long)y1 - y0;
        int stepX = dx > 0 ? 1 : dx < 0 ? -1 : 0, stepY = dy > 0 ? 1 : dy < 0 ? -1 : 0;
        long absDx = IntMath.Abs(dx), absDy = IntMath.Abs(dy);
        // Start and target in the same cell give zero steps, so the path is clear with no cell
        // checked.
        int steps = IntMath.Abs(bx - ax) + IntMath.Abs(by - ay);
        for (int i = 0; i < steps; i++)                                    // the Manhattan bound, EXACT: each step moves one cell on one axis
        {
            // Crossings compared by cross-multiplication: the nextX edge falls at parameter
            // (nextX*CellMm - x0)/dx, the nextY edge at (nextY*CellMm - y0)/dy - cross-multiplying
            // by the two ABSOLUTE run lengths compares the parameters for both orientations.
            long nextX = stepX == 0 ? long.MaxValue : IntMath.Abs((long)(stepX > 0 ? (ax + 1) * CellMm : ax * CellMm) - x0) * absDy;
            long nextY = stepY == 0 ? long.MaxValue : IntMath.Abs((long)(stepY > 0 ? (ay + 1) * CellMm : ay * CellMm) - y0) * absDx;
            // The edge crossed first wins. An exact tie is a corner and takes the last branch.
            if (nextX < nextY) ax += stepX;
            else if (nextY < nextX) ay += stepY;
            else
            {                                                              // a corner: either side cell blocked closes it
                // A diagonal squeeze between two blocked side cells fails even when the diagonal
                // cell itself is open.
                if (Blocked(ax + stepX, ay) || Blocked(ax, ay + stepY)) return false;
                ax += stepX; ay += stepY;
                // A corner moves on both axes, so it spends two steps of the Manhattan bound.
                i++;
            }
            // The move comes before any check, so the start cell is never tested, and this exit
            // keeps the target cell untested as well.
            if (ax == bx && ay == by) break;                               // the target cell is NOT checked
            if (Blocked(ax, ay)) return false;                             // an interior cell blocks the path
        }
        return true;
    }
}
