using System;
using System.Collections.Generic;

namespace Calrivan.ClientCore;

/// <summary>
/// The client's hit guesses, counted against the server's confirmations, so a report can say how often the guess was wrong.
/// </summary>
/// <remarks>
/// A fixed table of open entries, not one pending slot: each entry waits out its own wait, and expired entries are swept by
/// <see cref="Step"/> into the counts, so a target that never answers can't leak a slot. A full table drops its oldest entry.
/// </remarks>
public sealed class ImpactCalls
{
    /// <summary>How many open entries are kept at once.</summary>
    public const int Capacity = 32;

    /// <summary>
    /// Kept in arrival order with no gaps, so index 0 is always the oldest entry.
    /// </summary>
    private readonly Entry[] _open = new Entry[Capacity];
    private int _count;
    /// <summary>
    /// Only ever pushed later; overlapping watches extend the window and never shorten it.
    /// </summary>
    private long _watchUntilMs = long.MinValue;
    /// <summary>
    /// A ring of judged times. Unfilled slots hold 0, which the positive-time test in OfJudged
    /// never matches.
    /// </summary>
    private readonly long[] _judgedMs = new long[JudgedKept];
    private int _judgedNext;

    /// <summary>How many judged strike times <see cref="Watch"/> remembers.</summary>
    private const int JudgedKept = 8;
    /// <summary>Two times no further apart than this count as the same strike.</summary>
    private const long JudgedSlackMs = 20;
    /// <summary>A judged time that matches any confirmation.</summary>
    public const long AnyTime = long.MinValue;

    public int Calls { get; private set; }
    public int Agreed { get; private set; }
    /// <summary>A call that no confirmation answered in time.</summary>
    public int Unconfirmed { get; private set; }
    public int Unpredicted { get; private set; }
    /// <summary>Time between call and confirmation of the last agreed pair.</summary>
    public long LastConfirmLagMs { get; private set; }

    /// <summary>Per mille of the judged outcomes that weren't agreed.</summary>
    public int DisagreePerMille
    {
        // Agreed 6, unconfirmed 1, unpredicted 1 gives 2 * 1000 / 8 = 250.
        get { int judged = Agreed + Unconfirmed + Unpredicted; return judged == 0 ? 0 : (Unconfirmed + Unpredicted) * 1000 / judged; }
    }

    /// <summary>
    /// Watches from <paramref name="nowMs"/> for <paramref name="waitMs"/> and remembers <paramref name="judgedMs"/>, so a
    /// confirmation for that strike inside the window counts as unpredicted.
    /// </summary>
    public void Watch(long nowMs, long waitMs, long judgedMs)
    {
        long until = nowMs + waitMs;
        if (until > _watchUntilMs) _watchUntilMs = until;
        _judgedMs[_judgedNext] = judgedMs;
        _judgedNext = (_judgedNext + 1) % JudgedKept;
    }

    /// <summary>Whether <paramref name="atMs"/> matches a remembered judged time; <see cref="AnyTime"/> matches every time.</summary>
    private bool OfJudged(long atMs)
    {
        foreach (long at in _judgedMs)
            if (at == AnyTime || (at > 0 && Math.Abs(atMs - at) <= JudgedSlackMs)) return true;
        return false;
    }

    /// <summary>A call made by the client: agrees with an early confirmation already kept for the target, else opens an entry that waits <paramref name="waitMs"/>.</summary>
    public bool Called(uint target, long nowMs, long waitMs)
    {
        Calls++;
        int i = Find(target, early: true);
        if (i >= 0)
        {
            // The confirmation came first, so this lag is zero or negative.
            LastConfirmLagMs = _open[i].AtMs - nowMs;
            RemoveAt(i);
            Agreed++;
            return true;
        }
        Add(new Entry { Target = target, DueMs = nowMs + waitMs, AtMs = nowMs });
        return false;
    }

    /// <summary>
    /// A confirmation from the server: agrees with an open call for the target; with contact still pending it is kept as early
    /// for <paramref name="waitMs"/>; otherwise it counts as unpredicted when it falls in a watched window.
    /// </summary>
    public ConfirmMatch Confirmed(uint target, long nowMs, bool contactPending, long waitMs, long atMs)
    {
        // Only call entries match here; an early confirmation for the same target is never paired
        // with another confirmation.
        int i = Find(target, early: false);
        if (i >= 0)
        {
            LastConfirmLagMs = nowMs - _open[i].AtMs;
            RemoveAt(i);
            Agreed++;
            return ConfirmMatch.Agreed;
        }
        if (contactPending)
        {
            Add(new Entry { Target = target, DueMs = nowMs + waitMs, AtMs = nowMs, Early = true });
            return ConfirmMatch.Early;
        }
        // Either way the result is Unpredicted, but the count only moves inside a watched window
        // and for a remembered strike time.
        if (nowMs <= _watchUntilMs && OfJudged(atMs)) Unpredicted++;
        return ConfirmMatch.Unpredicted;
    }

    /// <summary>Sweeps expired entries: an unanswered call counts as unconfirmed; an early confirmation no call met counts as unpredicted and its target goes into <paramref name="late"/>.</summary>
    public void Step(long nowMs, List<uint> late)
    {
        // Walks backwards so the shift in RemoveAt can't skip the entry after a removed one.
        for (int i = _count - 1; i >= 0; i--)
        {
            var entry = _open[i];
            if (nowMs <= entry.DueMs) continue;
            RemoveAt(i);
            if (!entry.Early) { Unconfirmed++; continue; }
            Unpredicted++;
            late.Add(entry.Target);
        }
    }

    public string Text() => string.Create(System.Globalization.CultureInfo.InvariantCulture,
        $"calls={Calls} agreed={Agreed} unconfirmed={Unconfirmed} unpredicted={Unpredicted} disagree={DisagreePerMille} lag={LastConfirmLagMs}");

    private int Find(uint target, bool early)
    {
        // The first match is the oldest open entry for that target.
        for (int i = 0; i < _count; i++) if (_open[i].Target == target && _open[i].Early == early) return i;
        return -1;
    }

    private void Add(Entry entry)
    {
        // The dropped entry is counted nowhere.
        if (_count == Capacity) RemoveAt(0); // keep the newest: the oldest is the call most likely already abandoned
        _open[_count++] = entry;
    }

    private void RemoveAt(int i)
    {
        for (int j = i + 1; j < _count; j++) _open[j - 1] = _open[j];
        _count--;
    }

    private struct Entry { public uint Target; public long DueMs, AtMs; public bool Early; }
}

/// <summary>How a server confirmation met the client's own calls: still pending, agreed with a call,
/// called with no confirmation yet, early (contact still pending), matched by no call, or unpredicted.</summary>
public enum ConfirmMatch : byte { Pending, Agreed, Called, Early, Unmatched, Unpredicted }
