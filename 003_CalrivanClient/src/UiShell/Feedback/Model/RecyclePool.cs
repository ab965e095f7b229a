using System;
using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>Does not destroy; reuses.</summary>
/// <remarks>A separate stash per factory, compared by reference, so an item is
/// only ever handed to a caller that asks with the factory that made its
/// kind.</remarks>
public sealed class RecyclePool<TItem> where TItem : class
{
    /// <summary>
    /// Keys compare by reference, not by delegate equality: callers must pass the same delegate
    /// instance to Take and Return, or returned items land in a stash nobody asks for.
    /// </summary>
    private readonly Dictionary<Func<TItem>, Stack<TItem>> _free = new(ReferenceEqualityComparer.Instance);

    public TItem Take(Func<TItem> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        // A stash that exists but is empty falls back to the factory, just as a missing one does.
        return _free.TryGetValue(factory, out var free) && free.Count > 0
            ? free.Pop()
            : factory();
    }

    /// <summary>Stash an item for reuse; an item already stashed is not added twice.</summary>
    public void Return(Func<TItem> factory, TItem item)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(item);

        if (!_free.TryGetValue(factory, out var free))
        {
            free = new Stack<TItem>();
            _free.Add(factory, free);
        }
        // Pushing the same item twice would let two Take calls hand out one object; Contains is a
        // linear scan of that stash.
        if (!free.Contains(item)) free.Push(item);
    }

    /// <summary>Everything this pool still holds, so the caller can free it.</summary>
    /// <remarks>Empties the pool.</remarks>
    public IReadOnlyList<TItem> Drain()
    {
        var all = new List<TItem>();
        foreach (var free in _free.Values) all.AddRange(free);
        // Clearing drops the stashes as well, so the next Return starts a fresh stack.
        _free.Clear();
        return all;
    }
}
