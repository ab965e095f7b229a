using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// Blends the day clock's light steps into day, golden and night weights
/// for the renderer: one cycle of the clock is split into 1000 steps, and
/// the weights are the linear blend of the step under the clock and the
/// next one. The sim stays oblivious.
/// </summary>
public static class DayLook
{
  /// <summary>The weights partition to this exact total.</summary>
  public const int WeightTotal = 1_000_000;

  /// <summary>Steps in one cycle, and the scale of one step's weights.</summary>
  public const int PartsPerPermille = 1_000;

  /// <summary>The blend of the step under the clock with the next one (the
  /// last step blends into the first), weighted by how far the clock is
  /// through its step. No cycle reads step 320 alone.</summary>
  public static (int Light, int Building, int Props) Weights(
      long dayClockMs, int cycleMs)
  {
    // A non-positive cycle would divide by zero, so step 320 is read at full weight instead.
    if (cycleMs <= 0) return Scaled(DayClock.Light(320), PartsPerPermille);
    var phase = dayClockMs % cycleMs;
    // C#'s % keeps the dividend's sign, so a negative clock is shifted back into [0, cycleMs).
    if (phase < 0) phase += cycleMs;
    // For example, a 60000 ms cycle at phase 30030 gives scaled 500500, so elapsed = 500 and rest
    // = 500: half of step 500 and half of step 501.
    var scaled = phase * (long)WeightTotal / cycleMs;
    // phase < cycleMs, so phase × 1e6 fits a long — no overflow.
    var elapsed = (int)(scaled / PartsPerPermille);
    var rest = (int)(scaled % PartsPerPermille);
    var here = Scaled(
      DayClock.Light(elapsed), PartsPerPermille - rest);
    var next = Scaled(
      DayClock.Light((elapsed + 1) % PartsPerPermille), rest);
    return (here.Item1 + next.Item1, here.Item2 + next.Item2,
        here.Item3 + next.Item3);
  }

  private static (int, int, int) Scaled(DayLight l, int by) =>
    (l.Day * by, l.Golden * by, l.Night * by);
}
