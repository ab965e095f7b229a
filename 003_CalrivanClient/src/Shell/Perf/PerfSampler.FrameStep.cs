namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// Feeds one frame sample and one prediction-step sample at a time to
/// their own rolling window and combines the summaries into the
/// reading the overlay shows.
/// </summary>
public sealed class PerfSampler
{
    /// <summary>
    /// Fixed window of one second.
    /// </summary>
    public const double WindowSeconds = 1.0;

    /// <summary>
    /// Both windows share one span, so frame and step counts always cover the same second.
    /// </summary>
    private readonly PerfWindow _frames = new(WindowSeconds);
    private readonly PerfWindow _steps = new(WindowSeconds);

    /// <summary>
    /// One render frame, its delta and the caller's clock. The delta is
    /// delivered in seconds and stored in milliseconds.
    /// </summary>
    public void Frame(double nowSeconds, double deltaSeconds) =>
        _frames.Add(nowSeconds, deltaSeconds * 1000.0);

    /// <summary>
    /// One prediction step and its measured milliseconds, on the same
    /// clock as the frame sample.
    /// </summary>
    public void Step(double nowSeconds, double milliseconds) =>
        _steps.Add(nowSeconds, milliseconds);

    /// <summary>
    /// Both summaries at the caller's clock.
    /// </summary>
    public PerfTiming Timing(double nowSeconds)
    {
        // Both summaries are read at the same clock so they describe one window ending now.
        PerfSummary frame = _frames.Summary(nowSeconds);
        PerfSummary step = _steps.Summary(nowSeconds);

        // TicksPerSecond takes the raw step count, which is a per-second rate only while
        // WindowSeconds is 1.0; frames divide explicitly, so 144 frames give 144.0 FPS.
        return new PerfTiming(
            FramesPerSecond: frame.Count / WindowSeconds,
            FrameMeanMs: frame.Mean,
            FrameWorstMs: frame.Worst,
            TicksPerSecond: step.Count,
            StepMeanMs: step.Mean,
            StepWorstMs: step.Worst);
    }
}
