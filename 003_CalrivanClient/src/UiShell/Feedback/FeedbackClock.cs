namespace Calrivan.Client.UiShell.Feedback;

/// <summary>Game-time clock for the feedback surface, which freezes under pause (spec §3.24).</summary>
public sealed class FeedbackClock
{
    /// <summary>Accumulated non-paused frame time (seconds).</summary>
    public double Now { get; private set; }

    /// <summary>Advance the clock by a real frame delta (seconds). Non-positive deltas are ignored.</summary>
    public void Advance(double delta)
    {
        // Zero and negative deltas are dropped, so Now never decreases and starts at zero.
        if (delta > 0)
        {
            Now += delta;
        }
    }
}
