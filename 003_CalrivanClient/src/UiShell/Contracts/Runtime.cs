/*
 * Tracks inspector navigation as a stack of window entries, each with a remembered scroll offset,
 * plus at most one pinned entry kept outside the stack. Open routes each new entry by its origin:
 * an opening from outside the inspector restarts the stack, and one from inside extends the stack
 * or truncates it. The pinned entry and the stack share window ids, so most operations check
 * Pinned before touching the list. History exposes the same list read-only, and Breadcrumb
 * shortens it for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>The colours used for status states (<c>StatusColours</c>).</summary>
public sealed record StatusColours(Godot.Color Neutral, Godot.Color Good, Godot.Color Attention, Godot.Color Bad, Godot.Color ErrorBubble);

/// <summary>A single inspector history entry with its remembered scroll offset.</summary>
public sealed record InspectorHistoryEntry(string WindowId, string Title, double ScrollOffset = 0)
{
    /// <summary>
    /// An empty title is accepted; only a null title is rejected, and the offset must be finite and
    /// non-negative.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(WindowId) && Title is not null && double.IsFinite(ScrollOffset) && ScrollOffset >= 0;
}

/// <summary>Stack + strict breadcrumb + optional pin (<c>InspectorHistory</c>).</summary>
public sealed class InspectorHistory
{
    private readonly List<InspectorHistoryEntry> _entries = [];

    /// <summary>
    /// A live read-only view of the backing list, so callers see later changes without re-reading
    /// the property.
    /// </summary>
    public IReadOnlyList<InspectorHistoryEntry> History { get; }
    public InspectorHistoryEntry? Current => _entries.Count == 0 ? null : _entries[^1];
    public InspectorHistoryEntry? Pinned { get; private set; }
    public bool CanGoBack => _entries.Count > 1;
    public bool CanPin => Current is not null && Pinned is null;

    public InspectorHistory()
    {
        History = _entries.AsReadOnly();
    }

    public InspectorHistoryEntry Open(InspectorHistoryEntry entry, InspectorOrigin origin)
    {
        if (entry is null || !entry.IsValid)
        {
            throw new ArgumentException("invalid inspector history entry", nameof(entry));
        }

        if (!Enum.IsDefined(origin))
        {
            throw new ArgumentOutOfRangeException(nameof(origin));
        }

        // The lookup runs before any clearing, so reopening a known window from outside the
        // inspector keeps its remembered scroll offset and only refreshes the title.
        var existingIndex = _entries.FindIndex(e => string.Equals(e.WindowId, entry.WindowId, StringComparison.Ordinal));
        var retained = existingIndex >= 0
            ? _entries[existingIndex] with { Title = entry.Title }
            : entry;

        if (origin != InspectorOrigin.Inspector)
        {
            _entries.Clear();
        }

        // A pinned window is never pushed onto the stack; for an outside origin the stack has
        // already been emptied by this point.
        if (Pinned?.WindowId == entry.WindowId)
        {
            Pinned = Pinned with { Title = entry.Title };
            return Pinned;
        }
        if (origin != InspectorOrigin.Inspector)
        {
            _entries.Add(retained);
            return retained;
        }
        if (existingIndex >= 0)
        {
            // Reopening an earlier window from inside the inspector drops everything after it;
            // with stack A,B,C, opening A leaves just A.
            _entries.RemoveRange(existingIndex + 1, _entries.Count - existingIndex - 1);
            _entries[existingIndex] = _entries[existingIndex] with { Title = entry.Title };
            return _entries[existingIndex];
        }

        _entries.Add(entry);
        return entry;
    }

    /// <summary>Remembers a window's scroll position without changing its identity.</summary>
    public bool RememberState(string windowId, double scrollOffset)
    {
        if (string.IsNullOrWhiteSpace(windowId) || !double.IsFinite(scrollOffset) || scrollOffset < 0)
        {
            throw new ArgumentException("invalid inspector view state");
        }

        if (Pinned?.WindowId == windowId)
        {
            Pinned = Pinned with { ScrollOffset = scrollOffset };
            return true;
        }

        var index = _entries.FindIndex(e => string.Equals(e.WindowId, windowId, StringComparison.Ordinal));
        // An unknown window is not an error here; the false result lets callers ignore views that
        // were already dropped.
        if (index < 0) return false;
        _entries[index] = _entries[index] with { ScrollOffset = scrollOffset };
        return true;
    }

    public bool Back()
    {
        // The last entry is never popped here; emptying the stack takes Close.
        if (!CanGoBack) return false;
        _entries.RemoveAt(_entries.Count - 1);
        return true;
    }

    public void Close()
    {
        _entries.Clear();
    }

    public bool Pin()
    {
        if (!CanPin) return false;
        // Pinning moves the current entry out of the stack and clears the rest, so the pinned
        // window and the stack never share an id afterwards.
        Pinned = Current;
        _entries.Clear();
        return true;
    }

    public InspectorHistoryEntry? Unpin()
    {
        var entry = Pinned;
        Pinned = null;
        return entry;
    }

    public bool ClosePinned()
    {
        var removed = Pinned is not null;
        Pinned = null;
        return removed;
    }

    /// <summary>Removes any stale occurrence of a window without requiring a current entry.</summary>
    public bool RemoveWindow(string windowId)
    {
        if (string.IsNullOrWhiteSpace(windowId)) throw new ArgumentException("invalid inspector window id", nameof(windowId));
        var pinnedRemoved = Pinned?.WindowId == windowId;
        if (pinnedRemoved) Pinned = null;
        // Returns true if the window was found on the stack, as the pin, or both.
        return _entries.RemoveAll(e => string.Equals(e.WindowId, windowId, StringComparison.Ordinal)) > 0 || pinnedRemoved;
    }

    /// <summary>
    /// With five entries A to E, this yields "…", D, E; three or fewer show every title in order.
    /// </summary>
    public IReadOnlyList<string> Breadcrumb => _entries.Count <= 3
        ? _entries.Select(e => e.Title).ToArray()
        : ["…", _entries[^2].Title, _entries[^1].Title];
}
