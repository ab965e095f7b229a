using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Shell.Contracts;
using GodotNode = Godot.Node;

namespace Calrivan.Client.Shell.Runtime;

/// <summary>
/// The registered launch parts: each folder's module initializer registers its part factories
/// here, and the shell constructs them in <c>Order</c> — not a hard-coded list.
/// </summary>
public static class LaunchPartCatalog
{
    public const string ModuleInitializerJustification =
        "The game assembly is the application; each folder registers its launch parts without a shared list (core-loop-composition-seam).";

    /// <summary>
    /// This list is process-wide and never cleared, so each Create call builds fresh part instances
    /// from the same factories.
    /// </summary>
    static readonly List<(string Folder, Func<ILaunchPart> Factory)> Factories = [];

    /// <summary>Adds the parts a folder registers; call while its assembly initializes.</summary>
    public static void Register(string folder, params Func<ILaunchPart>[] parts)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(parts);
        // The lock lets module initializers register concurrently. A null factory throws after the
        // earlier factories from the same call were already added.
        lock (Factories)
            foreach (var factory in parts)
                Factories.Add((folder, factory ?? throw new ArgumentNullException(nameof(parts))));
    }

    /// <summary>Constructs and orders the registered parts, the way the shell consumes them. A
    /// part whose factory throws is reported and skipped; every remaining part still attaches.</summary>
    public static IReadOnlyList<ILaunchPart> Create(Action<string, Exception> factoryFailed)
    {
        ArgumentNullException.ThrowIfNull(factoryFailed);
        List<(string Folder, Func<ILaunchPart> Factory)> snapshot;
        // Factories run on a copy, outside the lock, so a registration made during Create is only
        // seen by a later call.
        lock (Factories)
            snapshot = [.. Factories];
        var parts = new List<ILaunchPart>();
        foreach (var (folder, factory) in snapshot)
        {
            try { parts.Add(factory()); }
            catch (Exception exception) { factoryFailed(folder, exception); }
        }
        // Registration order does not matter; only (Order, Id) decides attach order.
        return LaunchPartOrder.Sort(parts);
    }
}

/// <summary>Sorts parts into attach order: lower <c>Order</c> first, ties by id.</summary>
public static class LaunchPartOrder
{
    /// <summary>Orders a part set by the (Order, id) key.</summary>
    public static IReadOnlyList<ILaunchPart> Sort(IEnumerable<ILaunchPart> parts)
    {
        var ordered = new List<ILaunchPart>(parts);
        // List.Sort is unstable. The Id tiebreak keeps the order fixed unless two parts share both
        // Order and Id.
        ordered.Sort(Compare);
        return ordered;
    }

    static int Compare(ILaunchPart left, ILaunchPart right)
    {
        var byOrder = left.Order.CompareTo(right.Order);
        // Ordinal comparison puts uppercase first: at equal Order, "B" attaches before "a".
        return byOrder != 0 ? byOrder : string.CompareOrdinal(left.Id, right.Id);
    }
}

/// <summary>The shell-owned attach list: a part that fails to attach surfaces one BootError here
/// and leaves the rest of the couch running (a missing part is one client feature off).</summary>
public sealed class LaunchPartRunner
{
    readonly Action<BootError> _report;
    readonly List<ILaunchPart> _attached = [];
    readonly List<BootError> _errors = [];

    LaunchPartRunner(Action<BootError> report)
    {
        _report = report;
    }

    /// <summary>The parts that attached, in attach order.</summary>
    public IReadOnlyList<ILaunchPart> Attached => _attached;

    /// <summary>Every attach failure this shell hit, in the order it was reported — the same
    /// records the shell pushes to Godot's log, kept where a project-run test can read them.</summary>
    public IReadOnlyList<BootError> Errors => _errors;

    /// <summary>Attaches every part in Order, skipping and reporting the ones that throw.</summary>
    public static LaunchPartRunner AttachAll(
        ClientContext context,
        IEnumerable<ILaunchPart> parts,
        Action<BootError> report)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(report);
        var runner = new LaunchPartRunner(report);
        // Sorting again here means callers may pass parts in any order.
        foreach (var part in LaunchPartOrder.Sort(parts))
            runner.Attach(part, context);
        return runner;
    }

    /// <summary>Finds the first attached part of a type.</summary>
    public T? Find<T>() where T : class, ILaunchPart
    {
        foreach (var part in _attached)
            if (part is T match)
                return match;
        return null;
    }

    /// <summary>Un-starts every attached part in reverse attach order.</summary>
    public void DetachAll()
    {
        // Parts detach in reverse attach order. A detach that throws is recorded and the loop
        // moves on to the next part.
        for (var i = _attached.Count - 1; i >= 0; i--)
        {
            var part = _attached[i];
            try { part.Detach(); }
            catch (Exception exception) { Fail(part.Id, "detach", exception); }
        }
        // Clearing the list makes a second DetachAll a no-op, and Find returns null afterwards.
        _attached.Clear();
    }

    /// <summary>Pushes one boot error as a push_error line a behavioral test reads from its
    /// captured output.</summary>
    public static void PushError(BootError error)
    {
        GD.PushError(error.Message);
    }

    void Attach(ILaunchPart part, ClientContext context)
    {
        try
        {
            part.Attach(context);
            // A part is added only once Attach returns, so a part that throws midway is never
            // detached.
            _attached.Add(part);
        }
        catch (Exception exception)
        {
            Fail(part.Id, "attach", exception);
        }
    }

    void Fail(string partId, string what, Exception exception)
    {
        // Every failure shares this step and kind. The path names the part; the message carries the
        // part id and the exception's full text.
        var error = new BootError(
            BootStep.LoadingContent,
            BootErrorKind.Other,
            $"launch part {partId}: {what} failed: {exception}",
            partId,
            CloudSyncHint: false);
        _errors.Add(error);
        _report(error);
    }
}

public static class LaunchNodes
{
    /// <summary>Removes a detached part's root from the tree and queues it to free, tolerating an
    /// already-freed node.</summary>
    public static void Free(GodotNode? node)
    {
        if (node is null)
            return;
        // A node already freed elsewhere is skipped rather than touched.
        if (!GodotObject.IsInstanceValid(node))
            return;
        // Removing the node first takes it out of the tree at once, rather than at frame end when
        // the queued free runs.
        node.GetParent()?.RemoveChild(node);
        node.QueueFree();
    }
}
