using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Model;

/// <summary>
/// The notification centre’s behaviour, with no Godot dependency — so it runs under
/// <c>dotnet test</c> and ships if the surface ever moves off Godot.
///
/// A notification is a live condition. These rules decide when one stops holding its
/// place above the others, and — conversely — when it must not leave. They are what
/// make the chrome trustworthy: a pawn going short mid-demolish cannot vanish behind a
/// dozen smaller events, and a boot warning cannot linger once the component recovers.
/// </summary>
public sealed class NotificationRules
{
    /// <summary>Toasts on screen at once. With more the corner becomes a wall.</summary>
    public const int MaxToasts = 2;

    /// <summary>
    /// How long a toast holds at full contrast before aging out. Chosen for the longest
    /// content the game produces, not the shortest — a boot warning is not expected to
    /// be read in the time a selection change takes.
    /// </summary>
    public const double BaseToastSeconds = 3.0;

    /// <summary>Characters of text an adult reads per extra second a toast holds.</summary>
    public const int CharactersPerExtraSecond = 40;

    /// <summary>
    /// Polling cadence, s. Slow on purpose: the sources it watches (power grids, node
    /// conditions, boot status) change over seconds.
    /// </summary>
    public const double PollIntervalSeconds = 1;

    /// <summary>
    /// The settled bell list never exceeds this many entries. A bell that holds hundreds
    /// of stale lines is one nobody collapses and nobody reads.
    /// </summary>
    public const int HistoryCap = 100;

    /// <summary>
    /// Merging is allowed only while the gap from an item's PostedAt to the new post is under this
    /// many seconds.
    /// </summary>
    private readonly double _mergeCooldownSeconds;
    private readonly List<NotificationItem> _items = new();
    private long _nextId = 1;
    /// <summary>
    /// Starts at negative infinity, so the first Poll always runs, whatever clock value it is
    /// given.
    /// </summary>
    private double _lastPoll = double.NegativeInfinity;

    /// <summary>Categories whose items never float a toast.</summary>
    public IReadOnlyCollection<string> MutedCategories { get; set; } = Array.Empty<string>();

    public NotificationRules(double mergeCooldownSeconds)
    {
        _mergeCooldownSeconds = mergeCooldownSeconds;
    }

    /// <summary>Receives every exception a composer-supplied condition throws.</summary>
    public Action<Exception> ConditionError { get; set; }

    internal int TrackedItemCount => _items.Count;

    /// <summary>Everything posted, oldest to newest, still live — the bell's list.</summary>
    public IReadOnlyList<NotificationItem> History() =>
        _items.Where(IsLive).ToList();

    /// <summary>How many notifications belong above the toasts in the bell list.</summary>
    public int BellCount => _items.Count(RingsBell);

    /// <summary>
    /// Posts an entry. Returns whether it became a new item or folded into a recent live
    /// item with the same merge key.
    ///
    /// The resulting item comes back as <paramref name="item"/>, so the caller can look at
    /// what it posted into.
    /// </summary>
    public NotificationPostResult Post(NotificationEntry entry, double now, out NotificationItem item)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // A merge leaves the item count unchanged, so the history cap is not checked on this path.
        if (MergeTarget(entry, now) is { } existing)
        {
            // Merging writes into the existing item in place, so callers holding that item see the
            // new entry.
            existing.Merge(entry, now);
            item = existing;
            return NotificationPostResult.Merged;
        }

        // Ids only increase and are never reused, so they break ties between items posted at the
        // same time.
        item = new NotificationItem(_nextId++, entry, now);
        _items.Add(item);
        // The cap is checked after the add, so the new item is counted. It is not dropped at once
        // because a fresh item still wants its toast.
        DropResolvedOverCap(now);
        return NotificationPostResult.Added;
    }

    /// <summary>Acts on an item: opening it dismisses it.</summary>
    public static void Open(NotificationItem item) => item.Dismiss();

    /// <summary>Discards an item without running anything — the read affordance's "mark read".</summary>
    public static void Dismiss(NotificationItem item) => item.Dismiss();

    /// <summary>
    /// At most once per <see cref="PollIntervalSeconds"/>: re-evaluates every entry's
    /// conditions, drops entries whose events have ended and items left with none,
    /// updates which items are quiet, then enforces the history cap. Returns whether it ran.
    /// </summary>
    /// <remarks>
    /// What the cap removes is always an item that has resolved: it wants no toast, is no
    /// pending decision, is not quiet, rings no bell and is not held. Resolved items are
    /// discarded oldest-first.
    /// </remarks>
    public bool Poll(double now)
    {
        // If the clock goes backwards, the difference is negative and polling pauses until it
        // passes the last poll by a full interval.
        if (now - _lastPoll < PollIntervalSeconds)
        {
            return false;
        }

        _lastPoll = now;

        // Ended entries are removed before quiet is computed, so quiet reflects only the entries
        // that remain.
        foreach (var item in _items)
        {
            item.RemoveEnded(EntryEnds);
            item.SetQuiet(IsQuiet(item));
        }

        // Cleared items go before the cap is enforced, so the cap counts only live items.
        _items.RemoveAll(item => item.Cleared);
        // This must run after SetQuiet, because IsResolved reads Quiet.
        DropResolvedOverCap(now);
        return true;
    }

    /// <summary>
    /// How long a toast for this entry holds: the base time plus one second per
    /// <see cref="CharactersPerExtraSecond"/> characters of text, or forever for an
    /// <see cref="NotificationTier.ActNow"/> entry.
    /// </summary>
    public static double ToastSeconds(NotificationEntry entry) =>
        // Act-now entries hold the corner until acted on — there is no clock that may
        // dismiss a decision.
        entry.Tier == NotificationTier.ActNow
        ? double.PositiveInfinity
        : BaseToastSeconds + entry.Text.Length / CharactersPerExtraSecond;

    /// <summary>
    /// The toasts for <paramref name="now"/>: at most <see cref="MaxToasts"/>, newest
    /// first, paired with how many more want a toast but are not shown. The count feeds
    /// the corner's "+3 notifications" line, because a toast beyond the cap must never
    /// hide silently.
    ///
    /// An <see cref="NotificationTier.ActNow"/> entry shows ahead of everything else:
    /// a decision that wants a choice cannot be hidden behind later chatter.
    /// </summary>
    public (IReadOnlyList<NotificationItem> Shown, int NotShown) Toasts(double now)
    {
        // Same PostedAt falls back to the higher Id, so the later post comes first.
        var showable = NewestFirst(_items.Where(item => WantsToast(item, now))).ToList();

        // Pending decisions (ActNow) outrank the newest-first order: a decision posted
        // before later passive entries still shows ahead of them.
        var shown = new List<NotificationItem>();
        // Only the newest act-now item takes a slot. Older act-now items are excluded below and
        // counted in NotShown.
        var pending = showable.FirstOrDefault(IsActNow);
        if (pending is not null)
        {
            shown.Add(pending);
        }

        // This leaves one passive slot beside a pending decision, or two without one.
        shown.AddRange(showable.Where(item => !IsActNow(item)).Take(MaxToasts - shown.Count));

        // One act-now item and four passive ones give two shown and NotShown 3.
        return (shown, showable.Count - shown.Count);
    }

    /// <summary>True when posting this entry should pause the game.</summary>
    public static bool ShouldPause(NotificationEntry entry, bool pauseOnUrgent) =>
        pauseOnUrgent && entry.Tier == NotificationTier.ActNow;

    /// <summary>
    /// Drops resolved items until the history is back under the cap.
    ///
    /// An item is <b>resolved</b> only when nothing about it is still asking to be seen:
    /// it has shown everywhere it may show, it owes no affordance, it is not held for
    /// attention, and its condition is finished. Choosing among just those is the whole
    /// of the cap's safety argument — what it may discard is an event that has run its
    /// course and has no one waiting on it.
    ///
    /// Oldest-first: the cap is floor tidying, not judgement.
    /// </summary>
    private void DropResolvedOverCap(double now)
    {
        // Zero or negative means the list is within the cap.
        var excess = _items.Count - HistoryCap;
        if (excess <= 0)
        {
            return;
        }

        // At most `excess` items are taken, and only resolved ones qualify. With too few resolved
        // items the list stays above the cap until more resolve.
        var stale = _items
            .Where(item => IsResolved(item, now))
            .OrderBy(item => item.PostedAt)
            .ThenBy(item => item.Id)
            .Take(excess)
            .ToHashSet();

        // All chosen items go in one pass, so removal order does not affect which ones survive.
        _items.RemoveAll(stale.Contains);
    }

    /// <summary>
    /// True when nothing about this item is still asking to be seen, so the cap may
    /// discard it. Every clause protects a stated contract: a toast owes its clock, a
    /// pending decision waits for the player, a held item sits above the toasts because
    /// something must be seen now, and a quiet item still owes the next
    /// <see cref="Poll"/> its condition check.
    /// </summary>
    private bool IsResolved(NotificationItem item, double now)
    {
        // The checks run from cheapest to the host callback, so Held is only invoked for items
        // nothing else protects.
        if (WantsToast(item, now))
        {
            return false;
        }

        if (IsPending(item))
        {
            return false;
        }

        // Muted is a choice about display, not about the underlying condition: a muted
        // item still owes its StillTrue check.
        if (item.Quiet)
        {
            return false;
        }

        if (RingsBell(item))
        {
            return false;
        }

        return !IsHeld(item, now);
    }

    /// <summary>
    /// True for a pending decision: <see cref="NotificationTier.ActNow"/> and not yet
    /// dismissed. The history cap never discards one.
    /// </summary>
    private static bool IsPending(NotificationItem item) =>
        IsActNow(item) && !item.Dismissed;

    /// <summary>
    /// Host-supplied predicate that keeps an item from being discarded by the history cap
    /// while it returns true — for example while a dialog shows it. NotificationRules
    /// never references the host.
    /// </summary>
    public Func<NotificationItem, double, bool> Held { get; set; }

    /// <summary>
    /// With no Held predicate set, no item is held.
    /// </summary>
    private bool IsHeld(NotificationItem item, double now) =>
        Held?.Invoke(item, now) ?? false;

    /// <summary>The most recently posted live item this entry may fold into, if any.</summary>
    private NotificationItem MergeTarget(NotificationEntry entry, double now)
    {
        // Entries without a merge key always become new items.
        if (entry.MergeKey is null)
        {
            return null;
        }

        // The last match in insertion order is the most recently added live item with this key.
        return _items.LastOrDefault(item => IsMergeable(item, entry.MergeKey, now));
    }

    private bool IsMergeable(NotificationItem item, string mergeKey, double now)
    {
        if (!IsLive(item))
        {
            return false;
        }

        // Compared with the key of the item's latest entry, using ordinal string equality.
        if (item.Latest.MergeKey != mergeKey)
        {
            return false;
        }

        // Measured from the item's PostedAt, not from its last merge.
        return now - item.PostedAt < _mergeCooldownSeconds;
    }

    /// <summary>
    /// True while the item should float as a toast: it is live, not dismissed, not quiet,
    /// not in a muted category, and its clock has not run out.
    ///
    /// An act-now item never ages out, so it stays until <see cref="Open"/> or
    /// <see cref="Dismiss"/> removes it. A <c>StillTrue</c> entry still ages while it
    /// holds true.
    /// </summary>
    private bool WantsToast(NotificationItem item, double now)
    {
        if (!IsLive(item))
        {
            return false;
        }

        // Dismissed is the one irreversible act: however recent the item still is, it
        // never surfaces again as a toast. It stays in History.
        if (item.Dismissed)
        {
            return false;
        }

        // Muted is purely a display choice: the item still sits in History, but it
        // never floats a toast.
        if (item.Quiet)
        {
            return false;
        }

        // Muting is checked against the latest entry's category, so a merge can move an item in or
        // out of a muted category.
        if (MutedCategories.Contains(item.Latest.Category))
        {
            return false;
        }

        // For act-now entries ToastSeconds is infinite, so this stays true until the item is
        // dismissed, goes quiet or is cleared.
        return now - item.PostedAt < ToastSeconds(item.Latest);
    }

    /// <summary>
    /// True for a live, unmuted item whose latest entry needs attention — one that
    /// belongs in the bell count.
    /// </summary>
    private static bool RingsBell(NotificationItem item)
    {
        if (!IsLive(item))
        {
            return false;
        }

        // Muted is a choice about interruption, matching `WantsToast`: a muted item
        // rings no bell badge and shows no toast, so the count never names something
        // the player has chosen not to be told about.
        if (item.Quiet)
        {
            return false;
        }

        // Only Attention rings the bell; ActNow is surfaced through the toasts instead.
        return item.Latest.Tier == NotificationTier.Attention;
    }

    private static List<NotificationItem> NewestFirst(IEnumerable<NotificationItem> items) =>
        [.. items.OrderByDescending(item => item.PostedAt).ThenByDescending(item => item.Id)];

    private static bool IsActNow(NotificationItem item) =>
        item.Latest.Tier == NotificationTier.ActNow;

    /// <summary>True for anything the centre still holds — i.e. not cleared by a condition.</summary>
    private static bool IsLive(NotificationItem item) => !item.Cleared;

    /// <summary>
    /// True while the condition says this entry's event is over — reaching a panicking
    /// pawn ends it, a recovered component ends it. A throwing condition reads as over:
    /// an entry waiting on it must not outlive its event.
    /// </summary>
    private bool EntryEnds(NotificationEntry entry)
    {
        // A throwing SuppressWhile ends the entry outright, although IsSuppressed treats the same
        // throw as not suppressed.
        if (ConditionThrows(entry.SuppressWhile))
        {
            return true;
        }

        // An entry without StillTrue never ends by condition. A throwing StillTrue reads as false,
        // so the entry ends.
        return entry.StillTrue is not null && !Evaluate(entry.StillTrue, false);
    }

    private bool ConditionThrows(Func<bool> condition)
    {
        if (condition is null)
        {
            return false;
        }

        try
        {
            // The result is discarded. This call only detects a throw; whether the entry is
            // suppressed is decided by IsSuppressed.
            _ = condition();
            return false;
        }
        catch (Exception exception)
        {
            // With no handler set, the exception is swallowed and only the returned value reports
            // it.
            ConditionError?.Invoke(exception);
            return true;
        }
    }

    /// <summary>
    /// True when every one of the item's entries is currently being suppressed: the item
    /// still exists, still owes its <c>StillTrue</c> check, but displays nothing. A
    /// throwing condition reads as not-suppressed — a notification that cannot be
    /// interpreted is shown, never hidden.
    /// </summary>
    private bool IsQuiet(NotificationItem item) =>
        item.Entries.All(IsSuppressed);

    private bool IsSuppressed(NotificationEntry entry)
    {
        if (entry.SuppressWhile is null)
        {
            return false;
        }

        // On a throw this reads as not suppressed, so the item stays visible.
        return Evaluate(entry.SuppressWhile, false);
    }

    /// <summary>
    /// Runs a composer-supplied condition, treating a throw as the given value and
    /// reporting it via <see cref="ConditionError"/>.
    /// </summary>
    private bool Evaluate(Func<bool> condition, bool whenThrowing)
    {
        try
        {
            return condition();
        }
        catch (Exception exception)
        {
            ConditionError?.Invoke(exception);
            return whenThrowing;
        }
    }
}
