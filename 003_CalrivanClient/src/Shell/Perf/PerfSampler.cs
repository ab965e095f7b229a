using System;
using System.Collections.Generic;

namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// The average and the worst inside one window — the pair every number on the overlay is reported as.
/// <para>An average alone hides the spike; a worst alone reacts to one unrelated hitch. Both together
/// are the minimum honest report of a stream that is almost all small values and a few large ones.</para>
/// </summary>
public readonly record struct PerfSummary(int Count, double Mean, double Worst);

/// <summary>
/// Every value recorded within the last <c>windowSeconds</c>, summarised on demand — the #1163
/// <c>StatsWindow</c> convention, kept beside the class that uses it instead of shared with the devtool
/// summariser it was adapted from (symbol cohesion).
/// </summary>
public sealed class PerfWindow
{
    private readonly double _windowSeconds;
    private readonly Queue<(double Time, double Value)> _samples = new();

    public PerfWindow(double windowSeconds) => _windowSeconds = windowSeconds;

    public void Add(double timeSeconds, double value)
    {
        _samples.Enqueue((timeSeconds, value));
        // Trimming on every add keeps the queue bounded by the window, not by the run length.
        DropOlderThan(timeSeconds - _windowSeconds);
    }

    public int Held => _samples.Count;

    public PerfSummary Summary(double nowSeconds)
    {
        // Trimming against now means a stream that has stopped reads as empty once its window
        // passes.
        DropOlderThan(nowSeconds - _windowSeconds);

        // The default has Count, Mean and Worst all at 0.
        if (_samples.Count == 0)
            return default;

        double total = 0;
        // Starting at MinValue keeps a window of negative values correct; it is never returned,
        // since Count is above zero here.
        double worst = double.MinValue;

        foreach ((double _, double value) in _samples)
        {
            total += value;
            worst = Math.Max(worst, value);
        }

        return new PerfSummary(_samples.Count, total / _samples.Count, worst);
    }

    private void DropOlderThan(double oldestKept)
    {
        // Only the head is checked, so times must be added in non-decreasing order. Strict < keeps
        // a sample exactly one window old: with a 1.0 s window at 5.0, a sample at 4.0 stays.
        while (_samples.Count > 0 && _samples.Peek().Time < oldestKept)
            _samples.Dequeue();
    }
}
