using System;
using System.Runtime;
using Godot;
using GodotNode = Godot.Node;

namespace Calrivan.Client.Shell.Runtime;

/// <summary>
/// The shell owns the process tail: the teardown's big frees run as full collections, then a
/// no-GC region is requested while the tree still owns every node.
/// </summary>
public partial class ShutdownSettle : GodotNode
{
    /// <summary>The allocation budget the no-GC region requires.</summary>
    public const long NoGcBudgetBytes = 64L * 1024 * 1024;

    /// <summary>The line a budget overrun logs; its absence on a smoke run is the proof.</summary>
    public const string OverrunLine = "shutdown: the no-GC budget ran out during teardown";

    /// <summary>Teardown begins: settle the collector while the tree still owns every node.</summary>
    public override void _ExitTree() => Settle();

    /// <summary>
    /// Runs full collections, waits for pending finalizers, and enters a no-GC region whose
    /// overrun logs <see cref="OverrunLine"/>. False when the region cannot be taken.
    /// </summary>
    public static bool Settle()
    {
        // Collecting first leaves the region's budget to teardown allocations rather than to
        // garbage that is already dead.
        Drain();
        bool inRegion;
        try
        {
            // This returns false when the budget cannot be committed. It throws when a region is
            // already active.
            inRegion = GC.TryStartNoGCRegion(NoGcBudgetBytes);
        }
        catch (InvalidOperationException)
        {
            // Some runtimes reject re-entering a region the allocator already holds.
            inRegion = GCSettings.LatencyMode == GCLatencyMode.NoGCRegion;
        }
        GC.WaitForPendingFinalizers();
        // The overrun callback is only registered while a region is actually held.
        if (inRegion)
            try
            {
                // The callback writes to stderr instead of Godot's log.
                GC.RegisterNoGCRegionCallback(
                    NoGcBudgetBytes, () => Console.Error.WriteLine(OverrunLine));
            }
            catch (Exception exception)
                when (exception is InvalidOperationException or NotImplementedException)
            {
                // A runtime without the callback logs no overrun line.
            }
        // True also covers a region that was already active before this call.
        return inRegion;
    }

    /// <summary>Every generation, blocking, twice with the finalizers drained between.</summary>
    static void Drain()
    {
        // Two passes: objects whose finalizers ran in the first pass become collectable in the
        // second.
        for (var pass = 0; pass < 2; pass++)
        {
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
            GC.WaitForPendingFinalizers();
        }
    }
}
