using System;
using Calrivan.Client.World;
using Godot;
using Calrivan.Client.Net.Views;
using Godot.Bridge;

namespace Calrivan.Client.Net.Marks;

/// The kinds one delta is made of.
public readonly record struct PipelineKinds(int Canvas, int Mesh, int Surface, int Draw);

/// Turns this frame's misses into the numbers a hitch row and its spans carry.
public sealed class HitchMeter
{
    /// <summary>
    /// Zero means no sample yet.
    /// </summary>
    ulong _lastUsec;
    PipelineKinds _kinds;
    int   _gc0, _gc2;
    System.TimeSpan _gcPause;
    CellStreamer?   _streamer;
    int             _framesToSearch;
    const int SearchEveryFrames = 60;

    public PipelineKinds LastKinds { get; private set; }

    public FrameCost Sample(SceneTree tree, bool hitstop)
    {
        var now = Time.GetTicksUsec();
        // The first sample reports a 0 ms frame.
        var frame = _lastUsec == 0 ? 0 : (now - _lastUsec) / 1000.0;
        _lastUsec = now;
        // The monitor reads seconds; times 1000 gives ms.
        var script = Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0;

        // The four kinds of pipeline compilation, as deltas since the last frame.
        var c = Compilations(RenderingServer.RenderingInfo.PipelineCompilationsCanvas);
        var m = Compilations(RenderingServer.RenderingInfo.PipelineCompilationsMesh);
        var s = Compilations(RenderingServer.RenderingInfo.PipelineCompilationsSurface);
        var d = Compilations(RenderingServer.RenderingInfo.PipelineCompilationsDraw);
        // _kinds starts at zero, so the first sample counts every compilation since start.
        var kinds = new PipelineKinds((int)(c - _kinds.Canvas), (int)(m - _kinds.Mesh),
            (int)(s - _kinds.Surface), (int)(d - _kinds.Draw));
        _kinds = new PipelineKinds((int)c, (int)m, (int)s, (int)d);
        LastKinds = kinds;
        // Clamped at zero: a counter that steps back never reads as a refund.
        var draws = Math.Max(kinds.Canvas + kinds.Mesh + kinds.Surface + kinds.Draw, 0);

        // GC this frame: the counters, and the pauses they took to collect with.
        var gen0 = System.GC.CollectionCount(0);
        var gen2 = System.GC.CollectionCount(2);
        // The first sample counts all collections since the process began.
        var n0 = gen0 - _gc0; var n2 = gen2 - _gc2; _gc0 = gen0; _gc2 = gen2;
        System.TimeSpan pause = System.GC.GetTotalPauseDuration();
        // The first sample holds all pause time so far.
        var pauseMs = (pause - _gcPause).TotalMilliseconds;
        _gcPause = pause;

        // The streamer last: finding one walks the tree, so it is looked for only every so many
        // frames until found.
        if (_streamer == null || !GodotObject.IsInstanceValid(_streamer))
        {
            // Post-decrement: the first sample searches at once, then about every 60 frames while
            // none is found or the found one was freed.
            if (_framesToSearch-- <= 0)
            {
                // Looks up the node named "CellStreamer" anywhere below the root, including nodes
                // with no owner.
                _streamer = tree.Root.FindChild("CellStreamer", true, false) as CellStreamer;
                _framesToSearch = SearchEveryFrames;
            }
        }
        var stream = _streamer?.LastWorkMs ?? 0;

        return new FrameCost(frame, script, draws, n0, n2, pauseMs, stream, hitstop);
    }

    static long Compilations(RenderingServer.RenderingInfo kind) => (long)RenderingServer.GetRenderingInfo(kind);
}
