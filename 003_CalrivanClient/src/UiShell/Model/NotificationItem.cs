/*
 * A quick-use notification that gathers repeated entries into one item, with Latest always the
 * newest entry still held and Count the number kept. Merge appends an entry, moves PostedAt to the
 * merge time and clears Dismissed. RemoveEnded drops entries that the given predicate reports as
 * ended, and Cleared turns true once none are left.
 */
using System;
using System.Collections.Generic;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Model;

/// <summary>A toast's mutable state, held by one card or by the log.</summary>
public sealed class NotificationItem : INotificationItem
{
    private readonly List<NotificationEntry> _entries = [];

    internal NotificationItem(long id, NotificationEntry entry, double postedAt)
    {
        Id = id;
        _entries.Add(entry);
        Latest = entry;
        PostedAt = postedAt;
    }

    public long Id { get; }

    public NotificationEntry Latest { get; private set; }

    public int Count
    {
        get
        {
            return _entries.Count;
        }
    }

    public double PostedAt { get; private set; }

    public bool Dismissed { get; private set; }

    public bool Quiet { get; private set; }

    public bool Cleared
    {
        get
        {
            return _entries.Count == 0;
        }
    }

    /// <summary>Every entry in order.</summary>
    internal IReadOnlyList<NotificationEntry> Entries
    {
        get
        {
            return _entries;
        }
    }

    /// <summary>
    /// Clearing Dismissed here means a dismissed item becomes active again whenever a new entry is
    /// merged into it.
    /// </summary>
    internal void Merge(NotificationEntry entry, double now)
    {
        _entries.Add(entry);
        Latest = entry;
        PostedAt = now;
        Dismissed = false;
    }

    internal void Dismiss()
    {
        Dismissed = true;
    }

    internal void RemoveEnded(Func<NotificationEntry, bool> ended)
    {
        _entries.RemoveAll(entry => ended(entry));
        // If every entry ended, Latest is not reset and still holds the last entry, so callers
        // should check Cleared first.
        if (_entries.Count > 0)
        {
            Latest = _entries[^1];
        }
    }

    internal void SetQuiet(bool quiet)
    {
        Quiet = quiet;
    }
}
