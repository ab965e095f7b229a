namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// One render frame's FPS plus mean and worst frame milliseconds, paired
/// with how many prediction steps ran over the same window and their mean
/// and worst milliseconds.
/// </summary>
public readonly record struct PerfTiming(
    double FramesPerSecond,
    double FrameMeanMs,
    double FrameWorstMs,
    int TicksPerSecond,
    double StepMeanMs,
    double StepWorstMs);
