using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// Judges one swept contact — a melee move or a sword hit — against the
/// drawn bodies through the one shared sweep; `struck` is caller-owned
/// scratch for the struck tiles.
/// </summary>
public static partial class ContactJudge
{
  /// <summary>the sentinel for no contact.</summary>
  public const int None = -1;

  /// <summary>One tick's melee contact of `move` from `ax, ay` facing
  /// `fx, fy`. A bolt move (`BoltMm` above 0) is not judged here and
  /// answers 0.</summary>
  public static int Landing(in MovesetMove move, int count,
      ReadOnlySpan<DrawnBody> samples, int ax, int ay, int fx, int fy,
      Span<int> struck) =>
    move.BoltMm <= 0
      ? Swept<MeleeStrike>(new MeleeStrike(
          move, ax, ay, fx, fy), count, samples, struck)
      : 0;

  /// <summary>One tick's contact of a sword hit from `ax, ay` facing
  /// `fx, fy`.</summary>
  public static int Sword(int hit, int count,
      ReadOnlySpan<DrawnBody> samples, int ax, int ay, int fx, int fy,
      Span<int> struck) =>
    Swept<SwordStrike>(new SwordStrike(
        hit, ax, ay, fx, fy), count, samples, struck);

  /// <summary>the sweep: `samples` holds `count` bodies, each a run of
  /// equal length (its swept positions); a body is struck when `reach`
  /// takes any one of them. Writes the struck bodies' indices into
  /// `struck` and answers how many.</summary>
  private static int Swept<TReach>(TReach reach, int count,
      ReadOnlySpan<DrawnBody> samples, Span<int> struck)
      where TReach : struct, IReachTest
  {
    if (count <= 0) return 0;
    int per = samples.Length / count, n = 0;
    for (int b = 0; b < count && n < struck.Length; b++)
      foreach (var s in samples.Slice(b * per, per))
        if (reach.Reaches(s.X, s.Y)) { struck[n++] = b; break; }
    return n;
  }

  /// <summary>the first drawn body a bolt's step from `x, y` along
  /// `dx, dy` meets, by the server's own path test (a body's radius plus
  /// the bolt's and the inflation), skipping the body `pierced` names;
  /// a first-only bolt never meets a body behind the step's start.
  /// Answers its index, or `None`.</summary>
  public static int FirstOnPath(ReadOnlySpan<DrawnBody> drawn, int x, int y,
      int dx, int dy, uint pierced, int boltMm, bool firstOnly) =>
    FirstOnPath(drawn, x, y, dx, dy, pierced, boltMm, firstOnly, -1, out _);

  /// <summary>the same, met only past `after` along the step; `at` is
  /// where along it the body is met, in the path test's units.</summary>
  public static int FirstOnPath(ReadOnlySpan<DrawnBody> drawn, int x, int y,
      int dx, int dy, uint pierced, int boltMm, bool firstOnly, long after,
      out long at)
  {
    long len2 = (long)dx * dx + (long)dy * dy;
    int best = None;
    at = long.MaxValue;
    for (int i = 0; i < drawn.Length; i++)
    {
      var b = drawn[i];
      long ox = b.X - x, oy = b.Y - y;
      if (b.Id == pierced || (firstOnly && ox * dx + oy * dy < 0)) continue;
      if (!ProjectileHit.OnPath(ox, oy, dx, dy, len2,
          ProjectileHit.ReachMm(b.RadiusMm, boltMm), out long t)
          || t <= after) continue;
      // Equal distances keep the earlier body.
      if (t < at) { best = i; at = t; }
    }
    return best;
  }
}
