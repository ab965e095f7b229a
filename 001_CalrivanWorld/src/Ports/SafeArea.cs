using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A safe area — a polygon of 3 to 256 points, stored as x,y pairs, with its bounding box.
/// An empty area contains nothing.
/// </summary>
public sealed class SafeArea
{
    public const int MaxPoints = 256;

    private readonly int[] _xy;
    private readonly int _minX;
    private readonly int _minY;
    private readonly int _maxX;
    private readonly int _maxY;

    private SafeArea(int[] xy)
    {
        _xy = xy;
        // The bounds start inverted so the first point sets each one. The empty area keeps this
        // inverted box, but every test checks the length first.
        _minX = _minY = int.MaxValue;
        _maxX = _maxY = int.MinValue;
        for (var i = 0; i < xy.Length; i += 2)
        {
            _minX = IntMath.Min(_minX, xy[i]);
            _maxX = IntMath.Max(_maxX, xy[i]);
            _minY = IntMath.Min(_minY, xy[i + 1]);
            _maxY = IntMath.Max(_maxY, xy[i + 1]);
        }
    }

    public static SafeArea Of(ReadOnlySpan<int> xy)
    {
        if (xy.Length == 0) return None;
        if (xy.Length % 2 != 0 || xy.Length < 6 || xy.Length > MaxPoints * 2)
            throw new ArgumentOutOfRangeException(nameof(xy), "a safe polygon needs 3 to 256 points");
        return new SafeArea(xy.ToArray());
    }

    public bool IsEmpty => _xy.Length == 0;

    public ReadOnlySpan<int> Points => _xy;

    /// <summary>Whether a point lies inside the polygon, by an even-odd ray cast.</summary>
    public bool Contains(int x, int y)
    {
        // The bounding box turns away outside points without walking the edges.
        if (_xy.Length == 0 || x < _minX || x > _maxX || y < _minY || y > _maxY) return false;
        var inside = false;
        var n = _xy.Length;
        for (int i = 0, j = n - 2; i < n; j = i, i += 2)
        {
            // Coordinates widen to long so the products below cannot overflow int.
            long xi = _xy[i], yi = _xy[i + 1];
            long xj = _xy[j], yj = _xy[j + 1];
            // Only edges that straddle the row count. A vertex lying on the row is treated as
            // below it, so it is counted once.
            if (yi > y == yj > y) continue;
            var lhs = (x - xi) * (yj - yi);
            var rhs = (y - yi) * (xj - xi);
            // This compares products instead of dividing, so the comparison must flip with the
            // edge's direction.
            if (yj > yi ? lhs < rhs : lhs > rhs) inside = !inside;
        }
        return inside;
    }

    /// <summary>Where the polygon's edges cross a row; writes the x of each and returns how many.</summary>
    public int Crossings(int y, Span<int> xs)
    {
        if (_xy.Length == 0 || y < _minY || y > _maxY) return 0;
        var n = _xy.Length;
        var count = 0;
        for (int i = 0, j = n - 2; i < n; j = i, i += 2)
        {
            long xi = _xy[i], yi = _xy[i + 1];
            long xj = _xy[j], yj = _xy[j + 1];
            if (yi > y == yj > y) continue;
            // The straddle test keeps yj from equalling yi. The division truncates toward zero,
            // and xs needs one slot per point.
            xs[count++] = (int)(xi + (y - yi) * (xj - xi) / (yj - yi));
        }
        return count;
    }

    /// <summary>
    /// Only the bounding box is tested, so a box in a concave gap still counts as touching.
    /// </summary>
    public bool TouchesBox(int minX, int minY, int maxX, int maxY) =>
        _xy.Length != 0 && minX <= _maxX && maxX >= _minX && minY <= _maxY && maxY >= _minY;

    /// <summary>Whether a circle touches the area — its centre, then eight points on its rim and eight halfway out.</summary>
    public bool TouchesCircle(int x, int y, int r)
    {
        if (IsEmpty) return false;
        if (Contains(x, y)) return true;
        // Sixteen sample points plus the centre are tried, so contact that falls only between them
        // is not found.
        for (byte octant = 0; octant < 8; octant++)
        {
            IntGeometry.OctantVector(octant, out int dx, out int dy);
            // The octant vector is read in thousandths of r; dividing by 2000 gives half the
            // radius.
            if (Contains(x + (int)((long)dx * r / 1000), y + (int)((long)dy * r / 1000))) return true;
            if (Contains(x + (int)((long)dx * r / 2000), y + (int)((long)dy * r / 2000))) return true;
        }
        return false;
    }

    public static readonly SafeArea None = new(Array.Empty<int>());
}
