using System;
using System.Threading;
using Godot;

namespace Calrivan.Client.Tests;

/// <summary>
/// Reproduces the teardown noise the network smoke triggers: it holds the finalizer thread on one slow finalizer, drops a batch
/// of Godot wrappers behind it, and forces a blocking full collection on the main thread while that finalizer is still running.
/// </summary>
public partial class TeardownProbe : Node
{
    /// <summary>Returns the batch size, so the test can see the arm ran rather than trust that it did.</summary>
    public int LeaveDeadWrappers(int count, int holdMs)
    {
        // Hold runs before Drop so that one forced collection leaves the slow object and the
        // wrappers finalizable together. GC.Collect does not wait for finalizers, so the main
        // thread carries on while Thread.Sleep holds the finalizer thread.
        Hold(holdMs);
        Drop(count);
        // On the main thread, while the finalizer thread is still held by the object Hold left behind.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
        return count;
    }

    /// <summary>Leaves an unreferenced object whose finalizer sleeps for <paramref name="ms"/> milliseconds.</summary>
    static void Hold(int ms) => new SlowFinalizer(ms);

    /// <summary>Gone on return: every wrapper is left unreferenced for the collector.</summary>
    static void Drop(int count)
    {
        for (int i = 0; i < count; i++)
            _ = new StyleBoxFlat();
    }

    sealed class SlowFinalizer
    {
        readonly int _ms;
        public SlowFinalizer(int ms) => _ms = ms;
        ~SlowFinalizer() => Thread.Sleep(_ms);
    }
}
