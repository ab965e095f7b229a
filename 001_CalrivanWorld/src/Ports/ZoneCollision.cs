using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// All collision geometry for a zone: the walkable bounds, the cave pockets and the
/// obstacle shapes, in world millimetres.
///
/// Immutable once built. Colliders are bucketed in a uniform grid so that a query
/// only looks at the colliders near the point it asks about.
/// </summary>
public sealed class ZoneCollision
{
    /// <summary>Half the body's footprint, in millimetres.</summary>
    public const int BodyRadiusMm = 350;

    /// <summary>
    /// The uniform-grid cell size, in millimetres. A right answer at any value: a
    /// query only changes speed. 4m is about six bodies across, so a cell holds
    /// a handful of colliders and a one- or two-cell query is the whole cost.
    /// </summary>
    public const int BucketMm = 4096;

    /// <summary>
    /// Contact-resolution passes per step. A push out of one collider can stand
    /// the body against another, so they are iterated.
    /// </summary>
    private const int Passes = 4;

    private readonly ZoneCollider[] _c;

    // Grid geometry and a flat CSR of collider indices per cell. _start has one
    // slot per cell plus a tail so a cell's range is [_start[i], _start[i + 1]).
    private readonly int _minX;
    private readonly int _minY;
    private readonly int _w;
    private readonly int _h;
    private readonly int[] _caveWalk;
    private readonly int[] _start = [];
    private readonly int[] _items = [];

    /// <summary>
    /// Walkability bounds. A body's centre is confined to these, inset from the
    /// raw map bounds by a body radius so the footprint stays on the map; see
    /// <see cref="Confine"/>.
    /// </summary>
    public int WalkMinX { get; }
    public int WalkMinY { get; }
    public int WalkMaxX { get; }
    public int WalkMaxY { get; }

    /// <summary>
    /// The inset applies only where the map has an edge to hold the body inside,
    /// and never so far that a narrow span has nowhere to walk: a span narrower
    /// than a body collapses to its middle.
    /// </summary>
    private static void Inset(int min, int max, out int lo, out int hi)
    {
        // An edge at zero, or at 2_047_999 and beyond, is kept as is; any other edge moves in by a
        // body radius. Example: min 0, max 10_000 gives 0..9_650.
        lo = min > 0 ? min + BodyRadiusMm : 0;
        hi = max < 2_047_999 ? max - BodyRadiusMm : 2_047_999;
        // Example: min 1_000, max 1_500 insets to 1_350..1_150, which collapses to 1_250.
        if (lo > hi) lo = hi = min + (max - min) / 2;
    }

    internal ZoneCollision(ZoneCollider[] colliders, int boundMinX, int boundMinY,
        int boundMaxX, int boundMaxY)
        : this(colliders, boundMinX, boundMinY, boundMaxX, boundMaxY, [])
    { }

    internal ZoneCollision(ZoneCollider[] colliders,
        int boundMinX, int boundMinY, int boundMaxX, int boundMaxY, ZoneCave[] caves)
    {
        _c = colliders;
        Inset(boundMinX, boundMaxX, out int lo, out int hi);
        WalkMinX = lo;
        WalkMaxX = hi;
        Inset(boundMinY, boundMaxY, out lo, out hi);
        WalkMinY = lo;
        WalkMaxY = hi;
        _caveWalk = new int[4 * caves.Length];
        for (int i = 0; i < caves.Length; i++)
        {
            Inset(caves[i].MinX, caves[i].MaxX, out _caveWalk[4 * i], out _caveWalk[4 * i + 2]);
            Inset(caves[i].MinY, caves[i].MaxY, out _caveWalk[4 * i + 1], out _caveWalk[4 * i + 3]);
        }

        // With no colliders the grid stays empty; every query checks the collider count before it
        // reads _start.
        if (colliders.Length == 0)
            return;

        // The grid origin is the low corner of all colliders' bounds grown by a body radius, so
        // every collider's cells index from zero.
        int minX0 = int.MaxValue, minY0 = int.MaxValue, maxX0 = int.MinValue, maxY0 = int.MinValue;
        foreach (var c in colliders)
        {
            c.Bounds(BodyRadiusMm, out int cMinX, out int cMinY, out int cMaxX, out int cMaxY);
            minX0 = IntMath.Min(minX0, cMinX);
            minY0 = IntMath.Min(minY0, cMinY);
            maxX0 = IntMath.Max(maxX0, cMaxX);
            maxY0 = IntMath.Max(maxY0, cMaxY);
        }

        _minX = minX0;
        _minY = minY0;
        // The +1 gives the maximum its own cell: a span of exactly 4096 needs two cells, a span of
        // 4095 needs one.
        _w = (maxX0 - minX0) / BucketMm + 1;
        _h = (maxY0 - minY0) / BucketMm + 1;
        var start = new int[_w * _h + 1];

        // Counting sort into CSR: count each cell (held one slot past its own, so
        // the prefix sum leaves _start[i] at the cell's first entry), then fill.
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < colliders.Length; i++)
            {
                colliders[i].Bounds(BodyRadiusMm,
                    out int minX, out int minY, out int maxX, out int maxY);
                // A collider is listed in every cell its grown bounds touch, so one index can
                // appear in several cells.
                int cy0 = (minY - _minY) / BucketMm, cy1 = (maxY - _minY) / BucketMm;
                int cx0 = (minX - _minX) / BucketMm, cx1 = (maxX - _minX) / BucketMm;
                for (int cy = cy0; cy <= cy1; cy++)
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    int cell = cy * _w + cx;
                    if (pass == 0) start[cell + 1]++;
                    else _items[start[cell]++] = i;
                }
            }
            if (pass == 0)
            {
                for (int i = 0; i < _w * _h; i++) start[i + 1] += start[i];
                // This copy is taken before the fill, because the fill advances each start[cell]
                // to the end of that cell.
                _start = (int[])start.Clone();
                _items = new int[start[_w * _h]];
            }
        }
    }

    /// <summary>The number of colliders.</summary>
    public int Count => _c.Length;

    /// <summary>
    /// True if the point is on walkable ground: inside the walk bounds or inside
    /// a cave's pocket.
    /// </summary>
    public bool Inside(int x, int y)
    {
        if (x >= WalkMinX && x <= WalkMaxX && y >= WalkMinY && y <= WalkMaxY) return true;
        for (int i = 0; i < _caveWalk.Length; i += 4)
            if (x >= _caveWalk[i] && x <= _caveWalk[i + 2]
                && y >= _caveWalk[i + 1] && y <= _caveWalk[i + 3]) return true;
        return false;
    }

    /// <summary>
    /// Moves a centre onto walkable ground, in millimetres: the walkable rectangle
    /// or the nearest cave pocket. Returns true if it changed anything, i.e. the
    /// move had been through a boundary.
    /// </summary>
    public bool Confine(ref int x, ref int y)
    {
        int cx = IntMath.Clamp(x, WalkMinX, WalkMaxX);
        int cy = IntMath.Clamp(y, WalkMinY, WalkMaxY);
        // A cave's own pocket is walkable ground too: the clamp above would
        // otherwise drag a body wandering a cave back out to the overworld edge,
        // so the nearest point on any walkable area wins.
        if (_caveWalk.Length > 0 && (cx != x || cy != y))
        {
            // Distances are squared in long, because a span of two million millimetres squared
            // does not fit in int.
            long best = Sq(cx - x, cy - y);
            // The loop stops early once a pocket contains the point. Only a strictly nearer pocket
            // wins, so the overworld clamp keeps ties.
            for (int i = 0; i < _caveWalk.Length && best != 0; i += 4)
            {
                int bx = IntMath.Clamp(x, _caveWalk[i], _caveWalk[i + 2]);
                int by = IntMath.Clamp(y, _caveWalk[i + 1], _caveWalk[i + 3]);
                long d = Sq(bx - x, by - y);
                if (d >= best) continue;
                best = d; cx = bx; cy = by;
            }
        }

        bool moved = cx != x || cy != y;
        x = cx;
        y = cy;
        return moved;
    }

    private static long Sq(long dx, long dy) => dx * dx + dy * dy;

    /// <summary>
    /// Pushes a centre out of every collider it stands in, by no more than the
    /// clearance it needs there. Returns true if the centre moved, which is how a
    /// move learns it ran into something.
    ///
    /// A push out of one collider can stand the body against another, so the
    /// colliders of the centre's cell are tried again. The loop stops the pass it
    /// comes clear on, and after <see cref="Passes"/> rounds at most.
    /// </summary>
    public bool Resolve(ref int x, ref int y)
    {
        if (_c.Length == 0) return false;
        bool any = false;

        for (int pass = 0; pass < Passes; pass++)
        {
            // The sign is checked before dividing. Integer division truncates toward zero, so a
            // point just left of or below the grid would otherwise land in cell 0.
            int cx = x - _minX, cy = y - _minY;
            if (cx < 0 || cy < 0) return any;
            cx /= BucketMm;
            cy /= BucketMm;
            if (cx >= _w || cy >= _h) return any;

            // The cell is found again on each pass, since a push can carry the centre into another
            // cell. Only this cell's colliders are tried.
            int first = _start[cy * _w + cx], last = _start[cy * _w + cx + 1];
            bool clear = true;
            for (int k = first; k < last; k++)
                clear &= !PushOut(_c[_items[k]], ref x, ref y);
            if (clear) break;
            // After the last pass the centre may still overlap; it is left where it stands, and
            // true is returned.
            any = true;
        }

        return any;
    }

    /// <summary>
    /// True if a body centred at x,y overlaps any collider beyond a tolerance:
    /// the push out of it would move the centre by more than `slackMm`. Every
    /// collider is checked, not only those of the centre's grid cell.
    /// </summary>
    public bool Overlaps(int x, int y, int slackMm = 0)
    {
        foreach (var c in _c)
        {
            int nx = x, ny = y;
            if (!PushOut(in c, ref nx, ref ny)) continue;
            long dx = nx - x, dy = ny - y;
            // The comparison is squared in long. A slack of zero counts any push as an overlap.
            if (dx * dx + dy * dy > (long)slackMm * slackMm) return true;
        }

        return false;
    }

    /// <summary>
    /// Collider indices whose cells overlap the query box, with each index once.
    /// The caller owns and reuses <paramref name="mark"/> (one flag per collider),
    /// which is left all clear. Allocation-free.
    /// </summary>
    internal int CollidersNear(int minX, int minY, int maxX, int maxY, int[] into, bool[] mark)
    {
        // A box wholly past the grid's high side clamps to an empty range, so it also yields zero.
        // `into` needs room for Count indices, and mark must be all clear on entry.
        if (_c.Length == 0 || maxX < _minX || maxY < _minY) return 0;
        int cx0 = IntMath.Max(0, (minX - _minX) / BucketMm);
        int cy0 = IntMath.Max(0, (minY - _minY) / BucketMm);
        int cx1 = IntMath.Min(_w - 1, (maxX - _minX) / BucketMm);
        int cy1 = IntMath.Min(_h - 1, (maxY - _minY) / BucketMm);

        int n = 0;
        for (int cy = cy0; cy <= cy1; cy++)
        for (int cx = cx0; cx <= cx1; cx++)
        {
            int cell = cy * _w + cx, first = _start[cell], last = _start[cell + 1];
            for (int k = first; k < last; k++)
            {
                int i = _items[k];
                if (mark[i]) continue;
                mark[i] = true;
                into[n++] = i;
            }
        }

        // Only the flags this call set are cleared, so the cost stays at the number found.
        for (int i = 0; i < n; i++) mark[into[i]] = false;
        return n;
    }

    /// <summary>The world bounds of a collider, inflated by a body radius.</summary>
    internal void BodyBounds(int collider, out int minX, out int minY, out int maxX, out int maxY)
        => _c[collider].Bounds(BodyRadiusMm, out minX, out minY, out maxX, out maxY);

    /// <summary>True if a body centred at x,y overlaps the collider, by the same shape test Resolve uses.</summary>
    internal bool BodyOverlaps(int collider, int x, int y)
        => PushOut(_c[collider], ref x, ref y);

    /// <summary>
    /// True if an arrow at this spot is stopped, and the surface that stops it:
    /// a body centred here would overlap a collider of the spot's grid cell by
    /// more than `slackMm`.
    ///
    /// Low colliders are skipped: arrows pass over them.
    /// </summary>
    public bool BlocksArrow(int x, int y, int slackMm, out SurfaceMaterial material)
    {
        // The material means something only when the method returns true; otherwise it holds
        // Stone.
        material = SurfaceMaterial.Stone;
        if (_c.Length == 0) return false;

        int cx = x - _minX, cy = y - _minY;
        if (cx < 0 || cy < 0) return false;
        cx /= BucketMm;
        cy /= BucketMm;
        if (cx >= _w || cy >= _h) return false;

        int first = _start[cy * _w + cx], last = _start[cy * _w + cx + 1];
        for (int k = first; k < last; k++)
        {
            ref var c = ref _c[_items[k]];
            if (c.Low) continue;
            int nx = x, ny = y;
            if (!PushOut(c, ref nx, ref ny)) continue;
            long dx = nx - x, dy = ny - y;
            if (dx * dx + dy * dy <= (long)slackMm * slackMm) continue;
            material = c.Material;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Moves a centre just out of a collider if it would otherwise overlap it.
    /// "Just out" is no farther than the clearance the body needs there: the sum
    /// of the two radii for a circle, or the wall's half-thickness for a segment,
    /// which is what carries a body up to a wall's two faces and no further.
    /// </summary>
    /// <returns>True if the shape overlapped and the centre was moved.</returns>
    private static bool PushOut(in ZoneCollider c, ref int x, ref int y)
    {
        switch (c.Kind)
        {
            case ColliderKind.Circle:
                // Centres that coincide are pushed along +X.
                return PushFrom(c.X, c.Y, c.R + BodyRadiusMm, 1, 0, ref x, ref y);

            case ColliderKind.Segment:
            {
                // Carry along the wall's own normal: closest point on the segment,
                // then out to the free side. A spot exactly on the line has no
                // direction of its own, and is taken along the segment's normal.
                long ax = c.X1 - c.X, ay = c.Y1 - c.Y;
                long apx = x - c.X, apy = y - c.Y;
                long len2 = ax * ax + ay * ay;
                // t is the point's projection onto the segment, scaled by len2 and clamped to the
                // two ends. A zero-length segment acts as a circle at its start.
                long t = len2 == 0 ? 0 : IntMath.Clamp(apx * ax + apy * ay, 0L, len2);
                int qx = c.X, qy = c.Y;
                if (len2 != 0)
                {
                    qx += (int)(ax * t / len2);
                    qy += (int)(ay * t / len2);
                }
                // (-ay, ax) is the left normal of the direction from X,Y to X1,Y1. Example: for a
                // segment from (0,0) to (1000,0), the point (500,100) projects to q = (500,0) and
                // is pushed to y = R + 350.
                return PushFrom(qx, qy, c.R + BodyRadiusMm, (int)-ay, (int)ax, ref x, ref y);
            }

            default:
                return PushBox(in c, ref x, ref y);
        }
    }

    /// <summary>
    /// Pushes x,y out to distance r from the surface point q if it is nearer: along
    /// the line from q to the body when there is one, else along the preferred fx,fy.
    /// </summary>
    private static bool PushFrom(int qx, int qy, int r, int fx, int fy, ref int x, ref int y)
    {
        long pushX = x - qx, pushY = y - qy;
        long d2 = pushX * pushX + pushY * pushY;
        // A centre exactly r away counts as clear.
        if (d2 >= (long)r * r) return false;

        if (d2 == 0) { pushX = fx; pushY = fy; if (pushX == 0 && pushY == 0) pushX = 1; }

        long d = IntGeometry.ISqrt(pushX * pushX + pushY * pushY);
        // Rounding away from zero keeps the moved point from falling short of r through
        // truncation. Example: q = (0,0), r = 1000, body at (300,400): d = 500, so the result is
        // (600,800).
        x = qx + (int)CeilAway(pushX * r, d);
        y = qy + (int)CeilAway(pushY * r, d);
        return true;
    }

    /// <summary>Divides, rounding the quotient away from zero.</summary>
    private static long CeilAway(long num, long den) => num >= 0 ? (num + den - 1) / den : -((-num + den - 1) / den);

    /// <summary>
    /// Pushes out of an oriented box grown by a body radius. The centre is rotated
    /// into the box's own frame; outside the box it is carried a body radius out
    /// from the box's nearest point, inside it out through the face crossed least.
    /// </summary>
    private static bool PushBox(in ZoneCollider c, ref int x, ref int y)
    {
        long dx = x - c.X, dy = y - c.Y;
        // Cos and Sin are read as fractions of 65536, and adding 32768 before the shift rounds to
        // the nearest unit. This rotates the offset into the box frame; the last two lines rotate
        // it back.
        long lx = (dx * c.Cos + dy * c.Sin + 32768) >> 16;
        long ly = (-dx * c.Sin + dy * c.Cos + 32768) >> 16;

        long hx = c.HalfX, hy = c.HalfY;
        // This is a quick square test against the box grown by a body radius. A centre exactly on
        // a grown face is clear.
        if (!(lx < hx + BodyRadiusMm && lx > -hx - BodyRadiusMm && ly < hy + BodyRadiusMm && ly > -hy - BodyRadiusMm))
            return false;

        long qx = IntMath.Clamp(lx, -hx, hx), qy = IntMath.Clamp(ly, -hy, hy);
        long nx, ny;
        if (qx != lx || qy != ly)
        {
            // Outside the box: out from its nearest point, to a body radius.
            long ex = lx - qx, ey = ly - qy, dd2 = ex * ex + ey * ey;
            // Past a corner the grown shape is rounded: a centre inside the square test but a
            // radius or more from the corner is clear.
            if (dd2 >= (long)BodyRadiusMm * BodyRadiusMm) return false;
            long dd = IntGeometry.ISqrt(dd2);
            if (dd == 0) dd = 1;
            nx = qx + CeilAway(ex * BodyRadiusMm, dd);
            ny = qy + CeilAway(ey * BodyRadiusMm, dd);
        }
        else
        {
            // Inside the box: out through the face crossed least.
            long sxl = hx - IntMath.Abs(lx), syl = hy - IntMath.Abs(ly);
            (nx, ny) = (lx, ly);
            // The nearer face is crossed. On a tie the push goes along X, and a centre on an axis
            // goes to the positive face.
            if (sxl > syl) ny = ly >= 0 ? hy + BodyRadiusMm : -hy - BodyRadiusMm;
            else nx = lx >= 0 ? hx + BodyRadiusMm : -hx - BodyRadiusMm;
        }

        x = c.X + (int)((nx * c.Cos - ny * c.Sin + 32768) >> 16);
        y = c.Y + (int)((nx * c.Sin + ny * c.Cos + 32768) >> 16);
        return true;
    }
}
