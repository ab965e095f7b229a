using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// Integer centripetal Catmull–Rom geometry: evaluate a point path
/// CPU-side. Depends on nothing but `IntGeometry.ISqrt`.
/// </summary>
public static class CatmullRom
{
  /// <summary>
  /// one point on the segment `P1`→`P2` for `num`/`den` of its travel:
  /// CENTRIPETAL — knots spaced `sqrt(chord length)` in parameter (α = 1/2:
  /// no self-intersections and no cusps). A ZERO spacing between `P1` and
  /// `P2` — a repeated knot, standing still — or no `den` is `P1` itself,
  /// nothing to divide by.
  /// </summary>
  public static void At(int x0, int y0, int x1, int y1, int x2, int y2,
                        int x3, int y3, long num, long den, out int x, out int y)
  {
    var c0 = Knot(x1 - x0, y1 - y0);
    var c1 = Knot(x2 - x1, y2 - y1);
    var c2 = Knot(x3 - x2, y3 - y2);
    // c1 is zero only when P1 equals P2. Going on would divide by t2 - t1 = 0 in Eval.
    if (c1 == 0 || den <= 0) { x = x1; y = y1; return; }
    var t0 = (long)0;
    // The knots are scaled by den so that t = t1 + c1*num is exact. With num clamped to [0, den],
    // t always lands in [t1, t2].
    var t1 = c0 * den;
    var t2 = t1 + c1 * den;
    var t3 = t2 + c2 * den;
    var t = t1 + c1 * Math.Clamp(num, 0, den);
    // Coordinates are taken relative to P1, so P1's value is 0 and the products stay smaller.
    x = x1 + Eval(x0 - x1, 0, x2 - x1, x3 - x1, t0, t1, t2, t3, t);
    y = y1 + Eval(y0 - y1, 0, y2 - y1, y3 - y1, t0, t1, t2, t3, t);
  }

  /// <summary>the cubic through four (knot, value) pairs by repeated linear
  /// interpolation; `t` lies within [t1, t2], so nothing is extrapolated.</summary>
  private static int Eval(long p0, long p1, long p2, long p3,
                          long t0, long t1, long t2, long t3, long t)
  {
    // A repeated end point (c0 or c2 is zero) gives equal knots. The neighbour's value stands in
    // instead of dividing by zero; t2 - t0 and t3 - t1 stay positive because c1 > 0.
    var a = t1 == t0 ? p1 : ((t1 - t) * p0 + (t - t0) * p1) / (t1 - t0);
    var b = ((t2 - t) * p1 + (t - t1) * p2) / (t2 - t1);
    var c = t3 == t2 ? p2 : ((t3 - t) * p2 + (t - t2) * p3) / (t3 - t2);
    var q0 = ((t2 - t) * a + (t - t0) * b) / (t2 - t0);
    var q1 = ((t3 - t) * b + (t - t1) * c) / (t3 - t1);
    return (int)(((t2 - t) * q0 + (t - t1) * q1) / (t2 - t1));
  }

  /// <summary>one knot's parameter spacing: the square root of the chord's own
  /// length (scaled by 16 for precision), so α = 1/2 — the centripetal rung,
  /// between uniform and chordal.</summary>
  private static long Knot(long dx, long dy)
  {
    var chord = IntGeometry.ISqrt(dx * dx + dy * dy);
    // sqrt(chord × 256) = 16·sqrt(chord). For example, a 100 mm chord spaces the knots 160 apart.
    return IntGeometry.ISqrt(chord * 256);
  }
}
