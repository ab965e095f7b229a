using System;
using TrendDirection = Calrivan.Client.UiShell.Contracts.TrendDirection;
using TrendTone = Calrivan.Client.UiShell.Contracts.TrendTone;
using TrendOptions = Calrivan.Client.UiShell.Contracts.TrendOptions;

namespace Calrivan.Client.UiShell.Contracts;

public sealed class TrendTracker
{
    public TrendOptions Options { get; }

    /// <summary>Absolute week of the currently sampled value.</summary>
    public long? SampledWeek { get; private set; }

    /// <summary>Value from the sampled absolute week.</summary>
    public long? SampledValue { get; private set; }

    /// <summary>
    /// Value from the immediately previous consecutive week. Null is an
    /// explicit "no comparison" state, not zero or an inferred direction.
    /// </summary>
    public long? ValueWeekAgo { get; private set; }

    public TrendDirection Direction { get; private set; }

    public bool HasPreviousWeek => ValueWeekAgo.HasValue;

    public TrendTone Tone
    {
        get
        {
            if (Direction == TrendDirection.Flat)
            {
                return TrendTone.Normal;
            }
            // Up is good when UpIsGood is set, and Down is good when it is not.
            var directionIsGood = (Direction == TrendDirection.Up) == Options.UpIsGood;
            return directionIsGood ? TrendTone.Good : TrendTone.Bad;
        }
    }

    public TrendTracker(TrendOptions? options = null)
    {
        Options = options ?? new TrendOptions();
        if (!Options.IsValid) throw new ArgumentOutOfRangeException(nameof(options));
    }

    /// <summary>
    /// Samples one absolute week. Sampling the current week again only refreshes
    /// the direction. A forward step immediately after the previous sampled week
    /// updates the comparison pair; every other input (late replay, reset, or
    /// skipped week) clears it, so a null comparison can never wait for old context.
    /// </summary>
    public bool Sample(long absoluteWeek, long value)
    {
        if (absoluteWeek < 0) throw new ArgumentOutOfRangeException(nameof(absoluteWeek));
        if (SampledWeek == absoluteWeek)
        {
            Direction = ValueWeekAgo is null ? TrendDirection.Flat : Compare(value, ValueWeekAgo.Value);
            return false;
        }

        // Only the week exactly one after the sampled week keeps a comparison. Gaps, earlier weeks
        // and the first sample clear it.
        var hasPreviousWeek = SampledWeek is long sampled &&
            absoluteWeek > sampled && absoluteWeek - sampled == 1;
        ValueWeekAgo = hasPreviousWeek ? SampledValue : null;
        // SampledValue is set whenever SampledWeek is, so it is non-null here.
        Direction = hasPreviousWeek ? Compare(value, SampledValue!.Value) : TrendDirection.Flat;
        SampledWeek = absoluteWeek;
        SampledValue = value;
        return true;
    }

    public void Reset()
    {
        SampledWeek = null;
        SampledValue = null;
        ValueWeekAgo = null;
        Direction = TrendDirection.Flat;
    }

    private TrendDirection Compare(long value, long previous)
    {
        // Widen to Int128: the difference of two longs, negating long.MinValue and the times-1000
        // products can all overflow long.
        var delta = (Int128)value - previous;
        var absoluteDelta = delta < 0 ? -delta : delta;
        var previousMagnitude = previous < 0 ? -(Int128)previous : (Int128)previous;
        // Both bands are inclusive. Example: previous 200 at 50 permille gives a band of 10, so a
        // delta of 10 is flat and 11 is not.
        if (absoluteDelta <= Options.AbsoluteDeadBand ||
            absoluteDelta * 1000 <= previousMagnitude * Options.RelativeDeadBandPermille)
        {
            return TrendDirection.Flat;
        }
        return delta > 0 ? TrendDirection.Up : TrendDirection.Down;
    }
}
