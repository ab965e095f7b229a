using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// Composes the overlay's labels from the per-domain snapshots, so the
/// formatting is testable apart from the panel that draws it. Formatted
/// under the invariant culture.
///
/// Megabyte figures use binary MiB-labelled units.
/// </summary>
public static class PerfReadout
{
    /// <summary>
    /// Binary unit of 1,048,576 bytes, so 536,870,912 bytes print as 512.0 MiB.
    /// </summary>
    private const double BytesPerMebibyte = 1024.0 * 1024.0;

    /// <summary>
    /// The in-game labels, in display order.
    /// </summary>
    public static IReadOnlyList<string> Lines(
        PerfTiming timing, PerfWorld world, PerfRender render) =>
        new[]
        {
            Invariant($"FPS {timing.FramesPerSecond:0.0}  frame {timing.FrameMeanMs:0.0} ms (worst {timing.FrameWorstMs:0.0})"),
            Invariant($"net {timing.TicksPerSecond} updates/s  update {timing.StepMeanMs:0.00} ms (worst {timing.StepWorstMs:0.00})"),
            Invariant($"session {world.Session}  server tick {world.Tick}  rtt {(world.RttMs < 0 ? "-" : world.RttMs.ToString(CultureInfo.InvariantCulture))} ms"),
            Invariant($"entities {EntitiesText(world.Entities)}"),
            Invariant($"draw {render.DrawCalls} calls  {render.Objects} objects  {Thousands(render.Primitives)} prims"),
            Invariant($"window {render.WindowWidth}x{render.WindowHeight}  3D at {render.Scale3D:0.00}"),
            Invariant($"memory video {Mebibytes(render.VideoMemoryBytes)}  static {Mebibytes(render.StaticMemoryBytes)}  managed {Mebibytes(render.ManagedBytes)}"),
        };

    /// <summary>
    /// A null count prints a dash, as a negative RTT does, so it reads differently from a real
    /// zero.
    /// </summary>
    private static string EntitiesText(long? entities) =>
        entities?.ToString(CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// Without the invariant culture the holes would follow the current culture, for example a
    /// comma as the decimal separator.
    /// </summary>
    private static string Invariant(FormattableString text) =>
        text.ToString(CultureInfo.InvariantCulture);

    private static string Mebibytes(long bytes) =>
        Invariant($"{bytes / BytesPerMebibyte:0.0} MiB");

    /// <summary>
    /// Below 1,000 the exact count prints; from 1,000 it is one decimal with k, so 999 prints as
    /// 999 and 12,345 as 12.3k.
    /// </summary>
    private static string Thousands(long count) =>
        count < 1_000
            ? count.ToString(CultureInfo.InvariantCulture)
            : Invariant($"{count / 1_000.0:0.0}k");
}
