using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// THE cell helpers - defined once, used by the core and by the client's predicted world.
///
/// A cell indexes a 32 x 32 table by ARITHMETIC, so its range is established once. Every cell
/// reaches here through WorldUnits.
/// </summary>
public static class CellGrid
{
    /// <summary>The side of the cell table.</summary>
    private const int Cells = 32;

    /// <summary>The side of one cell, in mm.</summary>
    private const int CellMm = 64000;

    /// <summary>
    /// The 3x3 around a cell, clipped at the map - in a fixed order, so whoever walks it twice
    /// (a client that predicts a hit, the server that decides one) finds the same answer in the
    /// same sequence. Returns how many cells were written.
    /// </summary>
    public static int Neighbourhood(int cell, Span<int> dest)
    {
        int cx = WorldUnits.CellX(cell);
        int cy = WorldUnits.CellY(cell);
        int n = 0;
        // The walk is row-major, y outer and x inner, and clipped cells are skipped rather than
        // written. A corner cell yields 4, an edge cell 6 and an interior cell 9.
        for (int gy = cy - 1; gy <= cy + 1; gy++)
        {
            if (gy is < 0 or >= Cells)
                continue;
            for (int gx = cx - 1; gx <= cx + 1; gx++)
            {
                if (gx is < 0 or >= Cells)
                    continue;
                // Cell ids are row-major, gy * 32 + gx, so they run from 0 to 1023. dest must hold
                // nine.
                dest[n++] = gy * Cells + gx;
            }
        }
        return n;
    }

    /// <summary>
    /// Gathers the 3x3 around a cell into a caller-owned span, in the fixed row-major order.
    /// </summary>
    public static int GatherInterest(ICellView cells, int cell, Span<int> dest)
    {
        // A neighbourhood is never more than nine cells, so nine stack slots always suffice.
        Span<int> around = stackalloc int[9];
        int neighbourCount = Neighbourhood(cell, around);
        int count = 0;
        for (int i = 0; i < neighbourCount; i++)
        {
            var members = cells.Members(around[i]);
            // Span.CopyTo throws ArgumentException when dest is too short. Size dest with
            // InterestCount for the same cell first.
            members.CopyTo(dest[count..]);
            count += members.Length;
        }
        return count;
    }

    /// <summary>
    /// WHICH cell a body is in - the roll the body carries, and the arithmetic only for a body
    /// the roll has never seen (a fresh one, not yet drawn this tick).
    /// </summary>
    public static int CellOf(ICellView cells, int index, int x, int y)
    {
        int rolled = cells.CellOfIndex(index);
        // A negative roll means the body has no cell yet, so its position decides.
        return rolled >= 0 ? rolled : WorldUnits.CellOf(x, y);
    }

    /// <summary>Every body in the 3x3 around a cell - the roll's. Not ordered. No allocation.</summary>
    public static NearBodies Near(ICellView cells, int cell) => new(cells, cell, players: false);

    /// <summary>The players in the 3 x 3 around a cell.</summary>
    public static NearBodies NearPlayers(ICellView cells, int cell) => new(cells, cell, players: true);

    /// <summary>Every body in the cells a box around a position touches. No allocation.</summary>
    public static NearBodies Around(ICellView cells, int x, int y, int reachMm, bool players = false)
        => new(cells, x, y, reachMm, players);

    /// <summary>
    /// Writes the body's box's cells - the grid CLAMP, fixed order (z outer, x inner). Returns
    /// how many are valid (0..9).
    /// </summary>
    public static int Box(int x, int y, int reachMm, Span<int> dest)
    {
        // Division truncates toward zero, so an edge in (-64000, 0) lands in cell 0. Anything
        // further out is clamped. For example, x = 100000 with reach 30000 covers columns 1 to 2.
        int minCx = IntMath.Clamp((x - reachMm) / CellMm, 0, Cells - 1);
        int maxCx = IntMath.Clamp((x + reachMm) / CellMm, 0, Cells - 1);
        int minCy = IntMath.Clamp((y - reachMm) / CellMm, 0, Cells - 1);
        int maxCy = IntMath.Clamp((y + reachMm) / CellMm, 0, Cells - 1);

        int n = 0;
        // A reach over 64000 mm can span more than three columns or rows. The n < 9 guard then
        // keeps only the first nine cells in row-major order and drops the rest.
        for (int gy = minCy; gy <= maxCy && n < 9; gy++)
        {
            for (int gx = minCx; gx <= maxCx && n < 9; gx++)
                dest[n++] = gy * Cells + gx;
        }
        return n;
    }

    /// <summary>Counts the bodies in the 3x3 around a cell - the interest budget. No allocation.</summary>
    public static int InterestCount(ICellView cells, int cell)
    {
        Span<int> around = stackalloc int[9];
        int neighbourCount = Neighbourhood(cell, around);
        int n = 0;
        for (int i = 0; i < neighbourCount; i++)
            n += cells.Members(around[i]).Length;
        return n;
    }
}

/// <summary>
/// A cell walk that owns no buffer and touches nothing twice: the up to nine cells are resolved
/// once (by <see cref="CellGrid.Neighbourhood"/> or <see cref="CellGrid.Box"/>), and each is
/// enumerated only when the walk reaches it.
///
/// REPLAY NOTE: iterating ONE cell's table is no ordering constraint at all - the walk takes
/// each cell as a unit. A stamp that early-outs holds only the enumerator.
/// </summary>
public ref struct NearBodies
{
    private readonly ICellView _cells;
    private readonly bool _players;

    /// <summary>
    /// Nine ints held inline let Neighbourhood and Box write straight into the struct, with no heap
    /// buffer.
    /// </summary>
    [System.Runtime.CompilerServices.InlineArray(9)]
    private struct Block9 { private int _e; }

    private Block9 _block;
    private readonly int _count;

    private int _k;
    private ReadOnlySpan<int> _members;
    private int _m;

    internal NearBodies(ICellView cells, int cell, bool players)
    {
        _cells = cells;
        _players = players;
        _count = CellGrid.Neighbourhood(cell, _block);
        // The empty span and both cursors at -1 make the first MoveNext load cell 0. A walk over
        // zero cells ends at once.
        _k = -1;
        _members = [];
        _m = -1;
    }

    internal NearBodies(ICellView cells, int x, int y, int reachMm, bool players)
    {
        _cells = cells;
        _players = players;
        _count = CellGrid.Box(x, y, reachMm, _block);
        _k = -1;
        _members = [];
        _m = -1;
    }

    /// <summary>Enable this instance to be used in a enumerator context</summary>
    /// <returns>Itself</returns>
    public readonly NearBodies GetEnumerator() => this;

    /// <summary>The body the enumerator is at</summary>
    public readonly int Current => _members[_m];

#pragma warning disable CA1822 // Convention: ALWAYS non-static
    /// <summary>Move to the next index in the enumeration</summary>
    /// <returns>True if parked at a body, false if at end</returns>
    public bool MoveNext()
    {
        // The loop skips empty cells. Once all the cells are spent, every further call returns
        // false.
        while (++_m >= _members.Length)
        {
            if (++_k >= _count) return false;
            // The players flag picks the cell's player list over its full member list, fixed at
            // construction.
            _members = _players ? _cells.Players(_block[_k]) : _cells.Members(_block[_k]);
            _m = -1;
        }
        return true;
    }
#pragma warning restore CA1822
}

/// <summary>Body-to-body range, 64-bit - the one place "within" is computed.</summary>
public static class BodyRange
{
    /// <summary>The 2D distance squared between two bodies.</summary>
    public static long DistSq(this IBodyView bodies, int a, int b)
        => IntGeometry.DistSq(bodies.X[a], bodies.Y[a], bodies.X[b], bodies.Y[b]);

    /// <summary>Whether two bodies are within a threshold (distance).</summary>
    public static bool Within(this IBodyView bodies, int a, int b, int mm)
        => DistSq(bodies, a, b) <= (long)mm * mm;

    /// <summary>Whether the body is within a threshold (distance) of a fixed position.</summary>
    public static bool Within(this IBodyView bodies, int a, int x, int y, int mm)
        => IntGeometry.DistSq(bodies.X[a], bodies.Y[a], x, y) <= (long)mm * mm;
}
