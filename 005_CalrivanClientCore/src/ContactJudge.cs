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
}
