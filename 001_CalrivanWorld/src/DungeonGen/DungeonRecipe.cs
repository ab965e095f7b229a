/*
 * Routes corridors between rectangular rooms on the X–Z plane, all in integer millimetres.
 * HallRouter.Route takes two door sockets on room edges. When the sockets face each other on one
 * line it tries a single straight run; otherwise it pushes each end outward by a stub, runs A*
 * with turn costs over a metre lattice that blocks points near rooms, and keeps only the path's
 * turn points. Build turns those corner points into one box per straight run plus door points, and
 * Clear rejects any hall that crowds a room or itself. GenSides supplies the side offsets and edge
 * lookup that the router and the lattice share.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.DungeonGen;

public static class GenSides
{
    /// <summary>
    /// Unit step per side: East is +x, West −x, South +z, North −z, and any other value gives 0.
    /// </summary>
    public static int Dx(GenSide s) => s == GenSide.East ? 1 : s == GenSide.West ? -1 : 0;
    public static int Dz(GenSide s) => s == GenSide.South ? 1 : s == GenSide.North ? -1 : 0;
    /// <summary>
    /// Relies on the sides taking the values 0 to 3 with opposites two apart, which the lattice
    /// also assumes when it casts 0..3 to GenSide.
    /// </summary>
    public static GenSide Opposite(GenSide s) => (GenSide)(((byte)s + 2) % 4);

    /// <summary>Edge a socket lies on; a corner resolves north, then south, then west, then east.</summary>
    public static GenSide Of(int x, int z, int sizeX, int sizeZ)
    {
        // Only exact edge values count, with coordinates running from 0 to the size; a point
        // strictly inside throws.
        if (z == 0) return GenSide.North;
        if (z == sizeZ) return GenSide.South;
        if (x == 0) return GenSide.West;
        if (x == sizeX) return GenSide.East;
        throw new ArgumentException($"socket ({x}, {z}) is on no edge");
    }
}

/// <summary>One door between two rooms, with its gate rule.</summary>
public sealed record GenDoor(string Name, int A, int B, int X, int Z,
    int WidthMm, GenGate Rule, string[] Links, int Need);

/// <summary>Axis-aligned box in millimetres.</summary>
public readonly record struct GenRect(int MinX, int MinZ, int MaxX, int MaxZ)
{
    public int Width => MaxX - MinX;
    public int Depth => MaxZ - MinZ;
    /// <summary>
    /// True when the boxes overlap once one is grown by gapMm. The comparisons are strict, so at
    /// gap 0 boxes that only share an edge are not near: MaxX 5000 against MinX 5000 is clear at
    /// gap 0 but near at gap 1000.
    /// </summary>
    public bool Near(in GenRect o, int gapMm) =>
        MinX < o.MaxX + gapMm && o.MinX < MaxX + gapMm && MinZ < o.MaxZ + gapMm && o.MinZ < MaxZ + gapMm;

    /// <summary>Walkable band of the given half width along an axis-aligned segment between two mm points.</summary>
    public static GenRect Band(int x0, int z0, int x1, int z1, int halfMm) =>
        x0 == x1 ? new(x0 - halfMm, IntMath.Min(z0, z1), x0 + halfMm, IntMath.Max(z0, z1))
                 : new(IntMath.Min(x0, x1), z0 - halfMm, IntMath.Max(x0, x1), z0 + halfMm);
}

/// <summary>One routed hall in millimetres: its corner points, one box per straight run,
/// door points at both ends and at each turn, and its total length.</summary>
public sealed record GenHall(int[] Corners, GenRect[] Runs, int[] Doors, int LengthMm);

/// <summary>Rooms join through corridors. Routing runs A* over a metre lattice of free
/// points in four directions. Straight length is paid per step; each heading
/// change adds a fixed turn cost.</summary>
public sealed class HallRouter(int widthMm, int clearMm)
{
    private readonly int _halfMm = widthMm / 2;
    private readonly int _clearMm = clearMm;
    /// <summary>
    /// Rounded-up steps from a socket to the search endpoint. Width 2000 and clearance 1000 give
    /// (1000 + 3000 + 999) / 1000 = 4 steps.
    /// </summary>
    private readonly int _stubSteps = (widthMm / 2 + IntMath.Max(clearMm, MinRunMm) + Mm - 1) / Mm; // portal socket → path endpoint
    /// <summary>
    /// MaxExpanded caps dequeues per search, and MarginSteps pads the lattice beyond the rooms and
    /// endpoints.
    /// </summary>
    private const int Mm = 1000, TurnCost = 12, MarginSteps = 24, MaxExpanded = 400_000;
    public const int MinRunMm = 3000;

    public GenHall Route(IReadOnlyList<GenRect> rooms, int from, int fromX, int fromZ, GenSide fromSide,
        int to, int toX, int toZ, GenSide toSide)
    {
        // The lattice works in whole metres, so a socket off the metre grid yields no hall.
        if (fromX % Mm != 0 || fromZ % Mm != 0 || toX % Mm != 0 || toZ % Mm != 0) return null;
        // Facing on one line: a single straight run, no search.
        if (Facing(fromX, fromZ, fromSide, toX, toZ, toSide)
            && Build(rooms, from, to, [fromX, fromZ, toX, toZ]) is { } direct) return direct;
        int[] mm = Search(rooms, fromX / Mm, fromZ / Mm, fromSide, toX / Mm, toZ / Mm, toSide);
        return mm == null ? null : Build(rooms, from, to, mm);
    }

    private static bool Facing(int fx, int fz, GenSide fs, int tx, int tz, GenSide ts)
    {
        // The sides must be opposite, the sockets on one line across their axis, and at least
        // MinRunMm apart along fs. For example, (0,0) East to (5000,0) West gives alongMm 5000 and
        // passes.
        if (ts != GenSides.Opposite(fs)) return false;
        int alongMm = (tx - fx) * GenSides.Dx(fs) + (tz - fz) * GenSides.Dz(fs);
        return (GenSides.Dx(fs) != 0 ? fz == tz : fx == tx) && alongMm >= MinRunMm;
    }

    private int[] Search(IReadOnlyList<GenRect> rooms, int fx, int fz, GenSide fs, int tx, int tz, GenSide ts)
    {
        // The search is seeded with fs as its arrival heading, so its first step cannot turn back
        // toward the room.
        int sx = fx + GenSides.Dx(fs) * _stubSteps, sz = fz + GenSides.Dz(fs) * _stubSteps;
        int gx = tx + GenSides.Dx(ts) * _stubSteps, gz = tz + GenSides.Dz(ts) * _stubSteps;
        // Rooms are grown by half the width plus the clearance, which is the margin a corridor
        // centreline must keep from them.
        var lattice = new Lattice(rooms, _halfMm + _clearMm, sx, sz, gx, gz);
        if (lattice.Blocked(sx, sz) || lattice.Blocked(gx, gz)) return null;
        int[] path = lattice.Path(sx, sz, fs, gx, gz);
        if (path == null) return null;
        // The sockets bracket the lattice path, so the stubs merge into the first and last
        // straight runs.
        var pts = new List<int> { fx, fz };
        pts.AddRange(path);
        pts.Add(tx); pts.Add(tz);
        return Corners(pts);
    }

    /// <summary>
    /// Keeps the endpoints and each point where the direction changes (a non-zero cross product of
    /// the steps in and out), then scales to millimetres. For example, (0,0),(1,0),(2,0),(2,1)
    /// becomes 0,0, 2000,0, 2000,1000.
    /// </summary>
    private static int[] Corners(List<int> pts)
    {
        var corners = new List<int> { pts[0] * Mm, pts[1] * Mm };
        for (int i = 2; i + 2 < pts.Count; i += 2)
        {
            int inX = pts[i] - pts[i - 2], inZ = pts[i + 1] - pts[i - 1];
            int outX = pts[i + 2] - pts[i], outZ = pts[i + 3] - pts[i + 1];
            if (inX * outZ == inZ * outX) continue;
            corners.Add(pts[i] * Mm);
            corners.Add(pts[i + 1] * Mm);
        }
        corners.Add(pts[^2] * Mm);
        corners.Add(pts[^1] * Mm);
        return corners.ToArray();
    }

    private GenHall Build(IReadOnlyList<GenRect> rooms, int from, int to, int[] q)
    {
        // q holds x,z pairs, so n points give n−1 segments and n door points.
        int segs = q.Length / 2 - 1;
        var runs = new GenRect[segs];
        var doors = new int[(segs + 1) * 2];
        int length = 0;
        doors[0] = q[0]; doors[1] = q[1];
        for (int i = 0; i < segs; i++)
        {
            int ax = q[2 * i], az = q[2 * i + 1], bx = q[2 * i + 2], bz = q[2 * i + 3];
            int dx = Sign(bx - ax), dz = Sign(bz - az);
            length += IntMath.Abs(bx - ax) + IntMath.Abs(bz - az);
            // Runs after the first start half a width past their corner, and runs before the last
            // end half a width past theirs. With half 1000 and a +z turn at (5000,0), run 0 ends
            // at x 6000 and run 1 starts at z 1000, meeting edge to edge.
            int rx = i == 0 ? ax : ax + dx * _halfMm, rz = i == 0 ? az : az + dz * _halfMm;
            int rxe = i == segs - 1 ? bx : bx + dx * _halfMm, rze = i == segs - 1 ? bz : bz + dz * _halfMm;
            // Lengths are measured after that trimming. A 2000 mm last leg from such a corner
            // spans only 1000 mm, so the hall is rejected.
            if (IntMath.Abs(rxe - rx) + IntMath.Abs(rze - rz) < MinRunMm) return null;
            runs[i] = GenRect.Band(rx, rz, rxe, rze, _halfMm);
            bool last = i == segs - 1;
            // An interior door sits where the next run begins, half a width from the corner toward
            // the next segment.
            doors[2 * i + 2] = last ? bx : bx + Sign(q[2 * i + 4] - bx) * _halfMm;
            doors[2 * i + 3] = last ? bz : bz + Sign(q[2 * i + 5] - bz) * _halfMm;
        }
        return Clear(rooms, from, to, runs) ? new GenHall(q, runs, doors, length) : null;
    }

    /// <summary>
    /// Only the first run may touch the from room and only the last run the to room (gap 0: edges
    /// meet, no overlap). Every other run–room pair needs the full clearance. Consecutive runs may
    /// touch, while non-adjacent runs must keep the clearance.
    /// </summary>
    private bool Clear(IReadOnlyList<GenRect> rooms, int from, int to, GenRect[] runs)
    {
        for (int i = 0; i < runs.Length; i++)
        {
            for (int r = 0; r < rooms.Count; r++)
                if (runs[i].Near(rooms[r], i == 0 && r == from || i == runs.Length - 1 && r == to ? 0 : _clearMm)) return false;
            for (int j = 0; j < i; j++)
                if (runs[i].Near(runs[j], j == i - 1 ? 0 : _clearMm)) return false;
        }
        return true;
    }

    private static int Sign(int v) => v > 0 ? 1 : v < 0 ? -1 : 0;

    /// <summary>Steps of the corridor's step plane. Cells are corners of steps, not centres.</summary>
    private sealed class Lattice
    {
        private readonly int _x0, _z0, _w, _h;
        private readonly bool[] _blocked;

        public Lattice(IReadOnlyList<GenRect> rooms, int growMm, int sx, int sz, int gx, int gz)
        {
            int ex0 = IntMath.Min(sx, gx), ex1 = IntMath.Max(sx, gx), ez0 = IntMath.Min(sz, gz), ez1 = IntMath.Max(sz, gz);
            foreach (var r in rooms)
            {
                ex0 = IntMath.Min(ex0, r.MinX / Mm); ez0 = IntMath.Min(ez0, r.MinZ / Mm);
                ex1 = IntMath.Max(ex1, r.MaxX / Mm); ez1 = IntMath.Max(ez1, r.MaxZ / Mm);
            }
            // The lattice spans start, goal and every room in metre steps, padded by MarginSteps
            // on each side; the +1 makes the extent inclusive.
            _x0 = ex0 - MarginSteps; _z0 = ez0 - MarginSteps;
            _w = ex1 - ex0 + 2 * MarginSteps + 1; _h = ez1 - ez0 + 2 * MarginSteps + 1;
            _blocked = new bool[_w * _h];
            foreach (var r in rooms) Block(r, growMm);
        }

        /// <summary>Blocks the lattice points strictly inside a box grown by the given margin;
        /// points on the grown edges stay free.</summary>
        private void Block(in GenRect r, int growMm)
        {
            // For example, MinX 2000 and MaxX 6000 grown by 1500 span 500..7500, so points 1
            // through 7 are blocked.
            int x0 = FloorDiv(r.MinX - growMm, Mm) + 1, x1 = CeilDiv(r.MaxX + growMm, Mm) - 1;
            int z0 = FloorDiv(r.MinZ - growMm, Mm) + 1, z1 = CeilDiv(r.MaxZ + growMm, Mm) - 1;
            // The loops clip to the lattice bounds, so a grown box reaching past the padding never
            // indexes out of range.
            for (int z = IntMath.Max(z0, _z0); z <= IntMath.Min(z1, _z0 + _h - 1); z++)
                for (int x = IntMath.Max(x0, _x0); x <= IntMath.Min(x1, _x0 + _w - 1); x++)
                    _blocked[(z - _z0) * _w + (x - _x0)] = true;
        }

        /// <summary>
        /// Points outside the lattice count as blocked, which keeps every neighbour the search
        /// visits in range.
        /// </summary>
        public bool Blocked(int x, int z) =>
            x < _x0 || z < _z0 || x >= _x0 + _w || z >= _z0 + _h || _blocked[(z - _z0) * _w + (x - _x0)];

        /// <summary>State = step corner packed with the heading that arrived there, so a
        /// cell is entered four ways and a turn is charged on the transition, not the step.</summary>
        public int[] Path(int sx, int sz, GenSide start, int gx, int gz)
        {
            // There are four states per point, one per arrival heading. A cost of MaxValue marks a
            // state as unreached, and a state that is its own parent is the root.
            int states = _w * _h * 4;
            var cost = new int[states]; var parent = new int[states];
            Array.Fill(cost, int.MaxValue);
            var open = new PriorityQueue<int, long>();
            int s0 = State(sx, sz, start);
            cost[s0] = 0; parent[s0] = s0;
            open.Enqueue(s0, Key(Guess(sx, sz, gx, gz), s0));
            int expanded = 0;
            // Stale queue entries are expanded again using the state's current cost and count
            // toward the cap. Hitting the cap or emptying the queue returns null.
            while (open.TryDequeue(out int s, out _) && expanded++ < MaxExpanded)
            {
                int o = s / 4, h = (byte)(s % 4), x = o % _w + _x0, z = o / _w + _z0;
                // The goal is accepted on any arrival heading.
                if (x == gx && z == gz) return Unwind(parent, s);
                for (byte d = 0; d < 4; d++)
                {
                    if (d == (h + 2) % 4) continue; // no U-turns
                    int nx = x + GenSides.Dx((GenSide)d), nz = z + GenSides.Dz((GenSide)d);
                    if (Blocked(nx, nz)) continue;
                    // A straight step costs 1 and a turning step 13. The Manhattan guess never
                    // exceeds the true remaining cost, because every step costs at least 1.
                    int n = State(nx, nz, (GenSide)d), c = cost[s] + 1 + (d == h ? 0 : TurnCost);
                    if (c >= cost[n]) continue;
                    cost[n] = c; parent[n] = s;
                    open.Enqueue(n, Key(c + Guess(nx, nz, gx, gz), n));
                }
            }
            return null;
        }

        /// <summary>Estimate first, state second: ties break on the lattice order,
        /// so the search is deterministic.</summary>
        private static long Key(int estimate, int state) => ((long)estimate << 32) | (uint)state;
        private int State(int x, int z, GenSide h) => ((z - _z0) * _w + (x - _x0)) * 4 + (byte)h;
        private static int Guess(int x, int z, int gx, int gz) => IntMath.Abs(gx - x) + IntMath.Abs(gz - z);

        /// <summary>
        /// Walks parents back to the root, adding z before x so that the reversed list reads x,z
        /// pairs from start to goal, both ends included.
        /// </summary>
        private int[] Unwind(int[] parent, int s)
        {
            var rev = new List<int>();
            while (true)
            {
                int o = s / 4;
                rev.Add(o / _w + _z0); rev.Add(o % _w + _x0);
                if (parent[s] == s) break;
                s = parent[s];
            }
            rev.Reverse();
            return rev.ToArray();
        }

        /// <summary>
        /// Floor division for a positive divisor. FloorDiv(−500, 1000) is −1 where C# division
        /// gives 0, and CeilDiv(500, 1000) is 1.
        /// </summary>
        private static int FloorDiv(int a, int b) => a >= 0 ? a / b : -((-a + b - 1) / b);
        private static int CeilDiv(int a, int b) => -FloorDiv(-a, b);
    }
}
