namespace Calrivan.World.Ports;

/// <summary>
/// One clock's spot per walking cow: <see cref="BodyBlock.AddCows"/>'s scratch, kept
/// between exchanges. Indexed parallel to the plan, and reset when a different plan is
/// passed.
/// </summary>
public sealed class CowSpots
{
    private HerdPlan? _plan;
    private long[] _clockMs = Array.Empty<long>();
    private VPoint[] _pos = Array.Empty<VPoint>();

    /// <summary>
    /// No real clock equals this value, so the first request for each cow always samples.
    /// </summary>
    private const long NotSampled = long.MinValue;

    public VPoint At(HerdPlan plan, int cow, long planClockMs)
    {
        // Compared by reference, so any other plan object, even an equal one, discards every
        // cached spot.
        if (!ReferenceEquals(plan, _plan))
        {
            _plan = plan;
            _clockMs = new long[plan.Count];
            _pos = new VPoint[plan.Count];
            Array.Fill(_clockMs, NotSampled);
        }
        // Sampling happens only when the clock changes.
        if (_clockMs[cow] != planClockMs)
        {
            _pos[cow] = plan.Sample(cow, planClockMs).Pos;
            _clockMs[cow] = planClockMs;
        }
        return _pos[cow];
    }
}
