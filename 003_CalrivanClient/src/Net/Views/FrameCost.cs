using System;
using System.Globalization;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// A frame-hitch's cost split (spec 2026-07-21): the frame's time next to the measured
/// causes — new shader pipelines, GC collections and pause, the stream engine's time and
/// process() time. Still-unexplained milliseconds stay "no single cause", never a phantom
/// suspect.
/// </summary>
public readonly record struct FrameCost(
    double FrameMs,
    double ProcessMs,
    int Pipelines,
    int GcCollections,
    int Gc2,
    double GcPauseMs,
    double StreamMs,
    bool Hitstop);

/// <summary>
/// The hitch's CAUSE FOLD (spec 2026-07-21), pure: one verdict per frame; it picks the log
/// line's <c>cause=</c>. Order matters: new shader pipelines are the definite cause; then a
/// GC pause, then the stream engine, then process(), each when it owns enough of the frame;
/// then the honest catch-all.</summary>
public static class FrameHitch
{
    public const double HitchMs = 100d;
    public const string Shader = "shader";
    public const string Gc = "gc";
    public const string Stream = "stream";
    public const string Process = "process";
    public const string Other = "other";

    /// <summary>The fraction of the frame an explainer must own to be named.</summary>
    private const double CauseShare = 0.4;

    /// <summary>
    /// A frame of exactly 100 ms counts as a hitch. Tag itself does not check this threshold.
    /// </summary>
    public static bool IsHitch(in FrameCost c)
    {
        return (c.FrameMs >= HitchMs);
    }

    /// <summary>The frame's classification. A frame whose milliseconds no measured cause owns
    /// files as other.</summary>
    public static string Tag(in FrameCost c)
    {
        // Any new pipeline wins, whatever share of the frame it took.
        if ((c.Pipelines > 0))
        {
            return Shader;
        }

        // Each cause needs 40% of the frame, and earlier checks win. For example, in a 150 ms
        // frame, a 70 ms GC pause is tagged "gc" even if the stream engine took 80 ms.
        if ((c.GcPauseMs >= (CauseShare * c.FrameMs)))
        {
            return Gc;
        }

        if ((c.StreamMs >= (CauseShare * c.FrameMs)))
        {
            return Stream;
        }

        if ((c.ProcessMs >= (CauseShare * c.FrameMs)))
        {
            return Process;
        }

        // No measured cause reached its share, so none is named.
        return Other;
    }

    /// <summary>The log line's printable form, carrying the measured causes.</summary>
    public static string Line(in FrameCost c) =>
        string.Create(CultureInfo.InvariantCulture,
                      $"HITCH ms={c.FrameMs:0} cause={Tag(c)} pipelines={c.Pipelines} gc={c.GcCollections} gc2={c.Gc2} gc_pause_ms={c.GcPauseMs:0.0} stream_ms={c.StreamMs:0.0} process_ms={c.ProcessMs:0.0} hitstop={(c.Hitstop ? 1 : 0)}");
}
