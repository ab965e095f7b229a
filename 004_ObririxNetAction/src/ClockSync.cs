using System;

namespace Obririx.Net.Action;

/// Every window and rate has a default.
public sealed record ClockSyncSettings
{
    /// How many offset and round-trip samples are kept.
    public int OffsetWindow { get; init; } = 32;
    /// <summary>
    /// How many round-trip samples `RttMs` takes its minimum over.
    /// </summary>
    public int RttWindow { get; init; } = 16;

    /// A correction larger than this snaps instead of slewing; a slew moves
    /// `Offset` by one per `SlewPerMs` ms of frame time.
    public int SnapMs { get; init; } = 200;
    /// <summary>
    /// Example: a 16 ms frame with the default 10 gives a step of 16 / 10 + 1 = 2.
    /// </summary>
    public int SlewPerMs { get; init; } = 10;

    /// Ping RTTs above this are implausible and clamped.
    public int MaxRttMs { get; init; } = 5000;

    /// The interpolation clock sits this far behind the newest arrival, so an
    /// entity interpolates between two snapshots rather than edging past the
    /// newest until the next one lands.
    public int InterpolationDelayMs { get; init; } = 100;

    internal void Validate()
    {
        if (OffsetWindow < 1) throw new ArgumentOutOfRangeException(nameof(OffsetWindow));
        if (RttWindow < 1) throw new ArgumentOutOfRangeException(nameof(RttWindow));
        if (SlewPerMs < 1) throw new ArgumentOutOfRangeException(nameof(SlewPerMs));
        if (SnapMs < 0 || MaxRttMs < 0 || InterpolationDelayMs < 0) throw new ArgumentOutOfRangeException(nameof(SnapMs));
    }
}

/// Aligns the client clock to the server clock from offset and round-trip
/// samples. Add a sample as each one arrives and call `Slew()` every frame to
/// move `Offset` toward the estimate.
public sealed class ClockSync
{
    private readonly ClockSyncSettings _settings;
    private readonly long[] _offsets;
    private readonly int[] _rtt;
    private int _offsetCount;
    /// <summary>
    /// Both windows are rings. The next index wraps at the window length and the count stops there,
    /// so slots 0 to count-1 are always the written ones.
    /// </summary>
    private int _offsetNext;

    private int _rttCount;
    private int _rttNext;

    public ClockSync(ClockSyncSettings? settings = null)
    {
        _settings = settings ?? new ClockSyncSettings();
        _settings.Validate();

        _offsets = new long[_settings.OffsetWindow];
        _rtt = new int[_settings.RttWindow];
    }

    public ClockSyncSettings Settings => _settings;

    public long Offset { get; private set; }

    public bool Ready { get; private set; }

    public void AddOffsetSample(long sample)
    {
        _offsets[_offsetNext] = sample;
        _offsetNext = (_offsetNext + 1) % _offsets.Length;
        if (_offsetCount < _offsets.Length) _offsetCount++;

        // The first sample after construction or a reset is taken as is, so `Offset` doesn't creep
        // toward it from zero.
        if (!Ready)
        {
            Offset = sample;
            Ready = true;
        }
    }

    /// Largest offset sample in the window — what `Slew` approaches.
    public long OffsetTarget
    {
        get
        {
            // Stays long.MinValue with no samples. `Slew` only reads this once `Ready` is set, and
            // only a sample sets it.
            long best = long.MinValue;
            for (int i = 0; i < _offsetCount; i++)
            {
                if (_offsets[i] > best) best = _offsets[i];
            }
            return best;
        }
    }

    /// Call each frame. Too large a correction jumps; a smaller one moves
    /// `Offset` toward the target by at most `dtMs / SlewPerMs + 1`.
    public void Slew(long dtMs)
    {
        // Nothing sampled since construction or `ResetOffset`.
        if (!Ready) return;

        long target = OffsetTarget;
        long gap = target - Offset;
        // Only a gap strictly past `SnapMs`, in either direction, snaps. A gap of exactly `SnapMs`
        // still slews.
        if (gap > _settings.SnapMs || gap < -_settings.SnapMs)
        {
            Offset = target;
            return;
        }

        // +1 so a nonzero gap always makes *some* progress — integer division
        // would otherwise strand gaps under SlewPerMs below the threshold
        // forever.
        long step = dtMs / _settings.SlewPerMs + 1;
        // Clamped to plus or minus the step, so the move never overshoots the target. With a step
        // of 2, a gap of 5 moves 2 and a gap of 1 moves 1.
        Offset += gap > step ? step : gap < -step ? -step : gap;
    }

    /// Forget the offset samples, for when what is already in the window no
    /// longer matches the sample source. The next sample sets `Offset`
    /// directly.
    public void ResetOffset()
    {
        _offsetCount = 0;
        _offsetNext = 0;
        Ready = false;
    }

    /// The clock's own offset drops out of a round trip, so RTT needs none.
    public void AddRttSample(long rttMs)
    {
        // Clamped into 0..MaxRttMs, which also keeps the cast to int lossless.
        if (rttMs < 0) rttMs = 0;
        if (rttMs > _settings.MaxRttMs) rttMs = _settings.MaxRttMs;
        _rtt[_rttNext] = (int)rttMs;
        _rttNext = (_rttNext + 1) % _rtt.Length;
        if (_rttCount < _rtt.Length) _rttCount++;
    }

    public int RttMs
    {
        get
        {
            // Zero before any round-trip sample.
            if (_rttCount == 0) return 0;
            // The smallest sample in the window, so one delayed round trip doesn't raise the
            // estimate.
            int min = int.MaxValue;
            for (int i = 0; i < _rttCount; i++)
            {
                if (_rtt[i] < min) min = _rtt[i];
            }
            return min;
        }
    }

    /// The local time shifted by `Offset`. `RenderTime` gives the clock
    /// entities should be sampled at.
    public long ArrivalClock(long nowMs) => nowMs + Offset;

    /// `InterpolationDelayMs` behind the arrival clock.
    public long RenderTime(long nowMs) => ArrivalClock(nowMs) - _settings.InterpolationDelayMs;

    /// The server's clock now, estimated as half a round trip past the
    /// arrival clock.
    public long ServerTimeEstimate(long nowMs) => ArrivalClock(nowMs) + RttMs / 2;
}
