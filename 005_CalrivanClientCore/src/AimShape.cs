using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>what a move looks like while it is aimed: its kind (none, lane,
/// arc, ring or arrow), the move whose geometry it draws, and a level (a bow
/// shot's kind). <c>Along</c> tells how far along facing a point lies inside
/// the shape, or <c>Missed</c>.</summary>
public readonly record struct AimShape(AimShapeKind Kind, MovesetMove Move, int Level)
{
  /// <summary>the half width of a shape that is not a lane.</summary>
  private const int PathOnlyMm = 0;

  /// <summary>no hit — <c>Along</c>'s answer for a point outside the shape.</summary>
  public const long Missed = -1L;

  /// <summary>the kind a move's geometry derives: a lane move draws `Lane`,
  /// a move whose back arc covers the whole ring (1000 ‰ or more) draws
  /// `Ring`, any other `Arc`.</summary>
  public static AimShape Of(in MovesetMove move, int level) => new(move.IsLane
    ? AimShapeKind.Lane : move.ArcBackPerMille >= 1000
    ? AimShapeKind.Ring : AimShapeKind.Arc, move, level);

  /// <summary>the path a bow's arrow flies: its reach from `BowShots.Range`
  /// over the held draw ticks, first body only, a 60 mm bolt; `Level` carries
  /// `BowShots.Kind`.</summary>
  public static AimShape Shot(CombatTuning tuning, int drawTicks, bool trueShot) => new(
    AimShapeKind.Arrow,
    new MovesetMove("", 0, 0, 0, 0, BowShots.Range(tuning, drawTicks), 0, 0)
      { FirstOnly = true, BoltMm = 60 },
    (int)BowShots.Kind(drawTicks, trueShot));

  /// <summary>the shape's reach: the move's own, plus the 400 mm the shaft
  /// starts ahead of the archer for an arrow.</summary>
  public int ReachMm => Kind == AimShapeKind.Arrow
    ? 400 + Move.ReachMm : Move.ReachMm;

  /// <summary>how far along facing (mm) the point <c>x, y</c> lies when a
  /// body of <c>bodyRadiusMm</c> there is inside the shape, seen from
  /// <c>ax, ay</c> facing <c>fx, fy</c> (per mille); <c>Missed</c> otherwise.
  /// A bolt reads `OnPath`, anything else the move's own
  /// `MovesetDef.InReach`.</summary>
  public long Along(int x, int y, int ax, int ay, int fx, int fy, int bodyRadiusMm)
  {
    if (Kind == AimShapeKind.None) return Missed;
    var move = Move;
    if (move.BoltMm > 0) return OnPath(x - ax, y - ay, fx, fy, bodyRadiusMm);
    // Projects the offset onto facing; facing is per mille, hence /1000. For example, a point 2000
    // mm straight ahead with fx = 1000, fy = 0 gives 2000.
    var along = ((long)(x - ax) * fx + (long)(y - ay) * fy) / 1000;
    // A body that reaches in from behind the attacker gets a negative projection. It counts as 0
    // along, never as Missed.
    return MovesetDef.InReach(ref move, x, y, ax, ay, fx, fy, bodyRadiusMm)
      ? Math.Max(along, 0) : Missed;
  }

  /// <summary>the bolt test: the shaft starts `StartMm` ahead of the archer
  /// and runs to the move's reach; a body whose centre lies within
  /// `ProjectileHit.ReachMm` of it is hit at that travel plus the start.</summary>
  private long OnPath(long dx, long dy, int fx, int fy, int bodyRadiusMm)
  {
    // Measures from the shaft's start, not from the archer. For example, facing (1000, 0) and dx =
    // 1000 gives x0 = 600 for an arrow.
    var x0 = dx - (long)fx * StartMm / 1000;
    var y0 = dy - (long)fy * StartMm / 1000;
    // The clamp picks the closest point on the shaft segment itself, so points beyond its ends are
    // measured to an end.
    var travel = Math.Clamp((x0 * fx + y0 * fy) / 1000, 0, Move.ReachMm);
    var off = x0 - fx * travel / 1000;
    var side = y0 - fy * travel / 1000;
    var reach = ProjectileHit.ReachMm(bodyRadiusMm, Move.BoltMm);
    // Squared distances avoid a square root. Adding StartMm back keeps the answer on the same
    // scale as ReachMm, which adds the same 400.
    return off * off + side * side <= reach * reach ? travel + StartMm : Missed;
  }

  public int HalfWidthMm => Move.IsLane ? Move.HalfWidthMm(0) : PathOnlyMm;
  /// <summary>
  /// This must stay equal to the 400 that ReachMm adds, or the arrow's reported reach and its hit
  /// test disagree.
  /// </summary>
  public int StartMm => Kind == AimShapeKind.Arrow ? 400 : 0;

  public static readonly AimShape None = default;
  /// <summary>the aim marker of a plain sword swing: a 2500 mm arc.</summary>
  public static readonly AimShape Sword = new(AimShapeKind.Arc, new(
    "", 0, 0, 0, 0, 2500, 0, 0), 0);
}

/// <summary>what an aimed move draws: nothing, a lane, an arc, a whole ring, a bow's arrow, a held
/// charge (a dash, with its level), and the figures the view names for shots, traced and followed
/// strikes.</summary>
public enum AimShapeKind : byte { None, Lane, Arc, Ring, Arrow, Dash, Shot, Trace, Followed }
