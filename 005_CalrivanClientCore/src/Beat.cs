using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// One seeded occurrence of a cosmetic behaviour: when it starts, its
/// index on the seed's timeline and its own roll.
/// </summary>
public readonly record struct Beat(long StartMs, long Index, uint Roll);

/// <summary>
/// The one seed → occurrence routine the client decorates with. An
/// occurrence is a Beat: a seeded point on the gap grid
/// `k*mean + Roll(seed, salt, k) % (spread + 1)` (shifted by the key's
/// own offset) and a roll salted per key. One seed, one answer, every
/// renderer.
/// </summary>
public static class Cosmetic
{
  /// <summary>The per-occurrence roll: the seed mixed with a per-behaviour
  /// `salt` and the occurrence `index`. Deterministic, so a pool's pick for
  /// one beat is sticky; the high half of the index (`index >> 32`) is folded
  /// in too, so two indices with equal low 32 bits can differ.</summary>
  public static uint Roll(uint seed, uint salt, long index = 0)
  {
    var x = Hash(seed ^ 0x9e3779b9);
    x = Hash(x + salt * 0x85ebca6b);
    // The cast keeps only the low 32 bits of index, so the high half is added separately.
    return Hash(x + (uint)index * 0x6d2b79f5u + (uint)(index >> 32));
  }

  /// <summary>Map a roll onto a non-negative index below `range` (an event
  /// pool's pick). A range of 0 or 1 picks index 0.</summary>
  public static int Pick(uint roll, int range) =>
    range <= 1 ? 0 : (int)(roll % (uint)range);

  /// <summary>The seeded phase offset: a roll salted per behaviour mod
  /// `rangeMs`, so two behaviours read with one seed wear different phase
  /// offsets. A range of 1 or less gives 0.</summary>
  public static long Offset(uint seed, uint salt, long rangeMs) =>
    rangeMs <= 1 ? 0 : (long)(Roll(seed, salt) %
      (ulong)rangeMs);

  /// <summary>The seeded phase: the clock, shifted by the per-behaviour
  /// offset, wrapped into the period with a floored modulo, so it never
  /// goes negative.</summary>
  public static long Phase(uint seed, uint salt, long clockMs, long periodMs) =>
    FloorMod(clockMs + Offset(seed, salt,
    periodMs), periodMs);

  /// <summary>The latest occurrence at or before `clockMs`: the gap points
  /// sit at `k*mean + Roll(seed, salt, k) % (spread + 1)`, shifted by the
  /// key's own offset, where mean and spread come from the gap bounds.
  /// `clockMs` may be any point, negative too. A zero spread means every gap
  /// is exactly `mean` wide.</summary>
  public static Beat Latest(uint seed, uint salt, long clockMs, int gapMinMs,
      int gapMaxMs)
  {
    var mean = ((long)gapMinMs + gapMaxMs) / 2;
    var spread = ((long)gapMaxMs - gapMinMs) / 2;
    // Gap bounds whose sum is 1 or less would leave no positive divisor for FloorDiv.
    if (mean <= 0) mean = 1;
    // Time is shifted into the key's own grid. `clockMs - t` maps the found start back onto the
    // caller's clock.
    var t = clockMs - Offset(seed, salt, mean);
    var k = FloorDiv(t, mean);
    // For example, gaps of 1000–3000 ms give mean 2000 and spread 1000, so gap k starts somewhere
    // in [2000k, 2000k + 1000].
    var start = Start(seed, salt, k, mean, spread);
    // A start jittered past t belongs to the future, so the previous gap is taken. One step
    // suffices while spread ≤ mean (gapMinMs ≥ 0).
    if (start > t) { k--; start = Start(seed, salt, k, mean, spread); }
    // The salt is xored so the beat's own roll differs from the roll that jittered its start.
    return new(start + (clockMs - t), k, Roll(seed, salt ^ 0x27d4eb2f, k));
  }

  /// <summary>gap start `k`: the canonical `Latest` point.</summary>
  private static long Start(uint seed, uint salt, long k, long mean,
      long spread) => k * mean + (spread <= 0 ? 0 : (long)(Roll(seed, salt, k) %
      (ulong)(spread + 1)));

  /// <summary>Floor division and modulo for a positive `b` — C#'s `/` and `%`
  /// truncate toward zero.</summary>
  public static long FloorDiv(long a, long b) => a >= 0 ? a / b :
    -((-a + b - 1) / b);

  /// <summary>
  /// For example, FloorDiv(-1, 1000) = -1 and FloorMod(-1, 1000) = 999, where C#'s % gives -1.
  /// </summary>
  public static long FloorMod(long a, long b) => a - FloorDiv(a, b) * b;

  /// <summary>a stateless 32-bit integer mix.</summary>
  public static uint Hash(uint x)
  {
    x ^= x >> 16; x *= 0x7feb352d; x ^= x >> 15;
    x *= 0x846ca68b; x ^= x >> 16;
    return x;
  }
}
