using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A bounded grid search for ONE monster this tick, and the corners it found, all integer.
///
/// The window is a FIXED <see cref="WindowCells"/>-square around the monster and its goal, so the
/// work is bounded no matter how big the level is: a monster asks "how do I turn the corner I am
/// walking into", never "how do I cross the map". When the goal cannot be reached within the
/// window or the expansion budget, the search heads for the cell closest to it.
///
/// The per-search state is STAMPED rather than cleared, so a search that walks six cells clears
/// six cells of state and not the whole window.</summary>
public sealed class PathSearch
{
    public const int MaxWaypoints = 8;
    public const int MaxExpansions = 1000;
    public const int WindowCells = 192;
    /// <summary>Cells of slack kept around the two endpoints so a route has room to go round.</summary>
    private const int MarginCells = 32;
    public const int StraightCost = 10;
    public const int DiagonalCost = 14;
    private const int SnapRings = 2;

    /// <summary>
    /// Heap key layout: bits 0-20 hold the window index, bits 21-41 hold h, and bits 42 and up hold
    /// g + h. Ordering is by total cost, then by smaller h (nearer the goal), then by lower index.
    /// A 192 × 192 window is 36864 cells, well under 2^21.
    /// </summary>
    private const int KeyIndexBits = 21;
    private const long KeyIndexMask = (1L << KeyIndexBits) - 1;
    private const int NoParent = -1;
    /// <summary>How much the distance still left to the goal weighs against the distance walked
    /// when picking the nearest cell to fall back on if the goal is not reached.</summary>
    private const int ClosestWeight = 4;

    private readonly int[] _g = new int[WindowCells * WindowCells];
    private readonly int[] _parent = new int[WindowCells * WindowCells];
    private readonly int[] _seen = new int[WindowCells * WindowCells];
    private readonly int[] _closed = new int[WindowCells * WindowCells];
    /// <summary>
    /// Each expansion pushes at most 8 neighbours, so the budget caps pushes at 1 + 8 × 1000. That
    /// is under the 8008 slots here.
    /// </summary>
    private readonly long[] _heap = new long[8 * MaxExpansions + 8];
    private readonly int[] _chain = new int[WindowCells * WindowCells];
    /// <summary>
    /// A cell's entry in _g, _parent, _seen or _closed counts only when its stamp equals _stamp.
    /// The arrays start at zero and the first search uses stamp 1, so untouched cells are never
    /// taken as current.
    /// </summary>
    private int _stamp;
    private int _heapCount;
    private int _ox;
    private int _oy;

    /// <summary>How many cells the last <see cref="Find"/> took off the heap, kept so a test can
    /// assert the bound rather than trust it.</summary>
    public int LastExpanded { get; private set; }

    /// <summary>Writes up to <see cref="MaxWaypoints"/> corners to <paramref name="xy"/> as
    /// millimetre pairs, goal-most last, and says how the walk ended. Returns the count written.
    ///
    /// A blocked goal is not unreachable: the monster goes as close to it as the cells it can
    /// stand in allow.</summary>
    public int Find(WalkGrid grid, int sx, int sy, int gx, int gy,
        Span<int> xy, out PathEnd end)
    {
        end = PathEnd.Closest;
        LastExpanded = 0;
        if (!Snap(grid, WalkGrid.CellOf(sx), WalkGrid.CellOf(sy), out var scx, out var scy))
            return 0;
        // If no free cell lies within two rings of the goal, goalFree is false. The search can
        // then never report Goal and falls back to the closest cell.
        var goalFree = Snap(grid, WalkGrid.CellOf(gx), WalkGrid.CellOf(gy), out var gcx, out var gcy);
        Window(scx, scy, gcx, gcy);
        var best = Search(grid, Local(scx, scy), gcx, gcy, goalFree, out var reached);
        var count = Corners(best);
        end = reached ? PathEnd.Goal : PathEnd.Closest;
        // int.MinValue marks that the goal was not reached, so Pull keeps the last cell centre.
        return Pull(grid, sx, sy, count, reached ? gx : int.MinValue, gy, xy, ref end);
    }

    /// <summary>The cell itself if it can be stood in, else the first free cell within two
    /// rings, so a monster that is a few mm inside a wall is not thereby lost.</summary>
    private static bool Snap(WalkGrid grid, int cx, int cy, out int fx, out int fy)
    {
        fx = cx;
        fy = cy;
        if (!grid.Blocked(cx, cy)) return true;
        for (int ring = 1; ring <= SnapRings; ring++)
        {
            for (int dy = -ring; dy <= ring; dy++)
                for (int dx = -ring; dx <= ring; dx++)
                {
                    // Only cells on this ring's border are tried, since the inner rings were
                    // already checked. The fixed dy-then-dx scan always picks the same cell.
                    if (IntMath.Abs(dx) != ring && IntMath.Abs(dy) != ring) continue;
                    if (grid.Blocked(cx + dx, cy + dy)) continue;
                    fx = cx + dx;
                    fy = cy + dy;
                    return true;
                }
        }
        return false;
    }

    /// <summary>A window of <see cref="WindowCells"/>, centred on the box of the two endpoints
    /// if it can hold both with a margin to spare, and on the start if it cannot.</summary>
    private void Window(int scx, int scy, int gcx, int gcy)
    {
        _ox = Origin(scx, gcx);
        _oy = Origin(scy, gcy);
    }

    private static int Origin(int s, int g)
    {
        var lo = IntMath.Min(s, g) - MarginCells;
        var hi = IntMath.Max(s, g) + MarginCells;
        // Example: s = 10 and g = 50 give lo = -22 and hi = 82, a span of 105. The origin is -22 -
        // 43 = -65, so the window runs from -65 to 126 around both ends. When the span exceeds 192
        // cells, the start is centred and the goal may fall outside.
        return hi - lo + 1 <= WindowCells
            ? lo - (WindowCells - (hi - lo + 1)) / 2
            : s - WindowCells / 2;
    }

    private int Local(int cx, int cy) => (cy - _oy) * WindowCells + (cx - _ox);
    /// <summary>
    /// The uint cast turns a negative offset into a large value, so one comparison checks both
    /// bounds.
    /// </summary>
    private bool InWindow(int cx, int cy) => (uint)(cx - _ox) < WindowCells && (uint)(cy - _oy) < WindowCells;

    private static int Octile(int dx, int dy)
    {
        dx = IntMath.Abs(dx);
        dy = IntMath.Abs(dy);
        var min = IntMath.Min(dx, dy);
        // Example: dx = 5 and dy = 3 give 10 × 8 - 6 × 3 = 62, which is 3 diagonals (42) plus 2
        // straights (20).
        return StraightCost * (dx + dy) + (DiagonalCost - 2 * StraightCost) * min;
    }

    /// <summary>A* with octile distance, expanding until the goal comes off the heap or the budget
    /// is spent. Returns the goal cell if it was reached, else the expanded cell with the lowest
    /// weighted remaining distance plus cost so far; ties go to the lowest index, so the same
    /// level gives the same answer on any machine. <paramref name="found"/> says whether that
    /// cell is the goal rather than merely the nearest the budget reached.</summary>
    private int Search(WalkGrid grid, int start, int gcx, int gcy, bool goalFree, out bool found)
    {
        found = false;
        _stamp++;
        _heapCount = 0;
        // A goal outside the window gets no local index, so it can never be found and the search
        // settles for the closest cell.
        var goalLocal = goalFree && InWindow(gcx, gcy) ? Local(gcx, gcy) : -1;
        Open(start, 0, NoParent, gcx, gcy);
        int best = start, bestH = int.MaxValue;
        while (_heapCount > 0 && LastExpanded < MaxExpansions)
        {
            var local = (int)(Pop() & KeyIndexMask);
            // A cell may be pushed again when a cheaper g is found. Its older, costlier copies are
            // skipped here.
            if (_closed[local] == _stamp) continue;
            _closed[local] = _stamp;
            LastExpanded++;
            var cx = _ox + local % WindowCells;
            var cy = _oy + local / WindowCells;
            var h = ClosestWeight * Octile(gcx - cx, gcy - cy) + _g[local];
            if (h < bestH || (h == bestH && local < best))
            {
                bestH = h;
                best = local;
            }
            if (local == goalLocal)
            {
                found = true;
                best = local;
                break;
            }
            Expand(grid, local, cx, cy, gcx, gcy);
        }
        return best;
    }

    /// <summary>The four straight steps, then the four diagonals; a diagonal is open only when
    /// both straight steps beside it are.</summary>
    private static readonly int[] NeighbourX = [1, 0, -1, 0, 1, -1, -1, 1];
    private static readonly int[] NeighbourY = [0, 1, 0, -1, 1, 1, -1, -1];
    private static readonly int[] DiagonalSides = [0, 1, 2, 1, 2, 3, 0, 3];

    private void Expand(WalkGrid grid, int at, int cx, int cy, int gcx, int gcy)
    {
        Span<bool> orthogonalOpen = stackalloc bool[4];
        for (int n = 0; n < NeighbourX.Length; n++)
        {
            var nx = cx + NeighbourX[n];
            var ny = cy + NeighbourY[n];
            if (n < 4)
                orthogonalOpen[n] = InWindow(nx, ny) && !grid.Blocked(nx, ny);
            var open = n < 4
                ? orthogonalOpen[n]
                : orthogonalOpen[DiagonalSides[2 * (n - 4)]] && orthogonalOpen[DiagonalSides[2 * (n - 4) + 1]]
                  && InWindow(nx, ny) && !grid.Blocked(nx, ny);
            if (!open) continue;
            var to = Local(nx, ny);
            if (_closed[to] == _stamp) continue;
            var g = _g[at] + (n < 4 ? StraightCost : DiagonalCost);
            // A cell is opened again only for a strictly cheaper g.
            if (_seen[to] == _stamp && _g[to] <= g) continue;
            Open(to, g, at, gcx, gcy);
        }
    }

    private void Open(int at, int g, int parent, int gcx, int gcy)
    {
        _seen[at] = _stamp;
        _g[at] = g;
        _parent[at] = parent;
        var h = Octile(gcx - (_ox + at % WindowCells), gcy - (_oy + at / WindowCells));
        Push(((long)(g + h) << 42) | ((long)h << KeyIndexBits) | (uint)at);
    }

    private void Push(long key)
    {
        if (_heapCount == _heap.Length) return;
        var i = _heapCount++;
        while (i > 0)
        {
            var parent = (i - 1) >> 1;
            if (_heap[parent] <= key) break;
            _heap[i] = _heap[parent];
            i = parent;
        }
        _heap[i] = key;
    }

    private long Pop()
    {
        var top = _heap[0];
        var last = _heap[--_heapCount];
        int i = 0;
        while (true)
        {
            var child = 2 * i + 1;
            if (child >= _heapCount) break;
            if (child + 1 < _heapCount && _heap[child + 1] < _heap[child]) child++;
            if (_heap[child] >= last) break;
            _heap[i] = _heap[child];
            i = child;
        }
        // When the last element was popped, the heap is empty and there is nothing to re-place.
        if (_heapCount > 0) _heap[i] = last;
        return top;
    }

    /// <summary>The corners of the path to <paramref name="end"/>, end first: both ends and every
    /// cell where the step direction changes, so a straight corridor of any length is two
    /// entries.</summary>
    private int Corners(int end)
    {
        int n = 0, prev = -1;
        for (int at = end; at != -1; at = _parent[at])
        {
            var before = _parent[at];
            // An equal index step on both sides means the same direction. A step of +1 is +x, and
            // a step of +WindowCells is +y.
            if (prev != -1 && before != -1 && before - at == at - prev)
            {
                prev = at;
                continue; // a cell inside a straight segment; not a corner
            }
            _chain[n++] = at;
            prev = at;
        }
        return n;
    }

    /// <summary>The corners, pulled tight: from each point the monster walks straight for the
    /// FURTHEST following corner that still has a clear line from it. Writes cell centres, at
    /// most <see cref="MaxWaypoints"/>; if corners remain, <paramref name="end"/> becomes
    /// <c>More</c>, and when the goal was reached its exact millimetres replace the last point
    /// if they can be seen from the point before.</summary>
    private int Pull(WalkGrid grid, int sx, int sy, int n, int goalX, int goalY, Span<int> xy, ref PathEnd end)
    {
        // The chain is end first, so _chain[n - 1] is the start cell. It is skipped because the
        // monster walks from its exact millimetres.
        int written = 0, fromX = sx, fromY = sy, i = n - 2;
        while (i >= 0 && written < MaxWaypoints)
        {
            var far = i;
            // When even the next corner has no clear line, as for a start snapped out of a wall,
            // the monster walks to that corner anyway.
            if (grid.Clear(fromX, fromY, CentreX(_chain[i]), CentreY(_chain[i])))
                while (far > 0 && grid.Clear(fromX, fromY,
                           CentreX(_chain[far - 1]), CentreY(_chain[far - 1])))
                    far--;
            fromX = CentreX(_chain[far]);
            fromY = CentreY(_chain[far]);
            xy[2 * written] = fromX;
            xy[2 * written + 1] = fromY;
            written++;
            i = far - 1;
        }
        if (i >= 0) end = PathEnd.More;
        else if (goalX != int.MinValue && written > 0)
        {
            // This is the point before the last one written, or the start when only one point was
            // written.
            var before = written >= 2 ? written - 2 : -1;
            var bx = before >= 0 ? xy[2 * before] : sx;
            var by = before >= 0 ? xy[2 * before + 1] : sy;
            if (grid.Clear(bx, by, goalX, goalY))
            {
                xy[2 * (written - 1)] = goalX;
                xy[2 * (written - 1) + 1] = goalY;
            }
        }
        return written;
    }

    private int CentreX(int local) => WalkGrid.CentreMm(_ox + local % WindowCells);
    private int CentreY(int local) => WalkGrid.CentreMm(_oy + local / WindowCells);
}
