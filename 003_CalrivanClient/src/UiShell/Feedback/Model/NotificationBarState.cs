using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Localization.Format;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Model;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// The notification bar's state on top of <see cref="NotificationRules"/>: which notifications are
/// posted, hovered, peeked or cancelled, which toasts show, and how the rest fold into one chip.
/// </summary>
public sealed partial class NotificationBarState {
    private readonly NotificationRules _rules;
    /// <summary>
    /// Entries are compared by reference, so two posts with equal fields stay separate keys.
    /// </summary>
    private readonly Dictionary<NotificationEntry, Posted> _posted = new(ReferenceEqualityComparer.Instance);
    private readonly List<Notification> _recent = [];
    private readonly List<Notification> _ongoing = [];
    private readonly HashSet<Notification> _cancelled = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<long, HoverClock> _hover = [];
    private readonly Dictionary<long, double> _peekedPost = [];
    private readonly Dictionary<long, CauseReport> _causeReports = [];

    public NotificationBarState(double mergeCooldownSeconds) {
        _rules = new(mergeCooldownSeconds) { Held = BarHolds };
    }

    /// <summary>How each event's cause resolves, or <c>null</c> when no registry has been wired.</summary>
    public ICauseRegistry Causes { get; set; }

    public IReadOnlyCollection<string> MutedCategories {
        get => _rules.MutedCategories;
        set => _rules.MutedCategories = value;
    }

    public bool PauseOnUrgent { get; set; }

    public Action<Exception> ConditionError {
        get => _rules.ConditionError;
        set => _rules.ConditionError = value;
    }

    /// <summary>Everything posted this session that is still unresolved, newest first.</summary>
    public IReadOnlyList<Notification> Recent => _recent;

    /// <summary>Everything posted this session that is still running, newest first.</summary>
    public IReadOnlyList<Notification> Ongoing => _ongoing;

    public int BellCount => _rules.BellCount;

    public IReadOnlyList<INotificationItem> Items() {
        return _rules.History().Where(item => !IsCancelled(item)).ToList();
    }

    public NotificationPost Post(Notification notification, bool silent, double now) {
        ArgumentNullException.ThrowIfNull(notification);
        var entry = EntryOf(notification);
        // Registered before the rules see the entry, because WantsToast, IsCancelled and
        // NotificationOf all index _posted by item.Latest and throw on a missing key.
        _posted[entry] = new(notification, silent);
        Section(notification).Insert(0, notification);
        var result = _rules.Post(entry, now, out var item);
        // A post restarts the item's hold from its new post time, so hover time banked against an
        // earlier post must not push the new hold later.
        _hover.Remove(item.Id);
        ResolveCause(item);
        return new(result, item.Id, PostEffects(entry));
    }

    /// <summary>
    /// Closes a posted notification that no longer holds — a factory deleted, a job finished —
    /// wherever it stands: still a toast, or already unpinned in the history.
    /// </summary>
    public void Cancel(Notification notification) {
        if (!_recent.Remove(notification)) {
            _ongoing.Remove(notification);
        }
        // A cancelled notification makes its entry's StillTrue false, so the rules drop it on a
        // later Poll. A notification that was never posted stays here until a Poll that reports a
        // change.
        _cancelled.Add(notification);
    }

    public void Poll(double now) {
        // A false result means the rules changed nothing, so pruning and re-resolving are skipped.
        if (!_rules.Poll(now)) {
            return;
        }
        Prune();
        // Causes are re-resolved on every changed poll, so reports follow the registry's current
        // answers.
        foreach (var item in _rules.History()) {
            ResolveCause(item);
        }
    }

    /// <summary>
    /// The total number of entries the bar's bookkeeping holds — posts, sections, cancellations,
    /// hover clocks, peeks and cause reports — for tests.
    /// </summary>
    public int TrackedCount {
        get => TrackedPosts + _hover.Count + _peekedPost.Count + _causeReports.Count;
    }

    /// <summary>
    /// The number of entries kept about posted notifications: posts, both sections and cancellations.
    /// </summary>
    private int TrackedPosts {
        get => _posted.Count + _recent.Count + _ongoing.Count + _cancelled.Count;
    }

    /// <summary>
    /// The cursor moved over or off an event's row; the item's hover clock records the change.
    /// </summary>
    public void SetHovered(long itemId, bool hovered, double now) {
        // An unknown id starts from the default clock (not hovered, nothing banked), and it is
        // stored even then. Prune forgets it once the id is gone from the history.
        var clock = _hover.GetValueOrDefault(itemId);
        _hover[itemId] = clock.Hovered(hovered, now);
    }

    public ToastPlan Toasts(double now, ILocalizer localizer, UiFormat format) {
        // Newest first, with id breaking ties on equal post times, so slot choice and the chip's
        // leading header are deterministic.
        var unreleased = _rules.History()
            .Where(item => WantsToast(item, now))
            .OrderByDescending(item => item.PostedAt)
            .ThenByDescending(item => item.Id)
            .ToList();
        var slots = SlotsFor(unreleased);
        // Only toasts not yet marked for their current post are reported as entered, so
        // MarkEntered runs each OnPeek hook once per post.
        var peeked = slots.Where(NotMarkedForThisPost).Select(item => item.Id).ToList();
        var folded = unreleased.Except(slots).ToList();
        return new(
            slots.Select(item => Card(item, localizer, format)).ToList(),
            peeked,
            folded.Count,
            ChipText(folded, localizer, format)
        );
    }

    /// <summary>
    /// Marks the plan's peeked toasts as one-glance — never to be climbed again for this post —
    /// and hands back the <see cref="NotificationEffect.RunHook"/> of every one that carried an
    /// <see cref="Notification.OnPeek"/>, in slot order.
    /// </summary>
    public IReadOnlyList<NotificationEffect> MarkEntered(ToastPlan plan) {
        ArgumentNullException.ThrowIfNull(plan);
        var effects = new List<NotificationEffect>();
        foreach (var id in plan.Entered) {
            var item = Find(id);
            // The plan may be stale: the item may have left the history or been marked already.
            if (item == null || !NotMarkedForThisPost(item)) {
                continue;
            }
            // Stores the post time, not just the id, so a later post merged into the same id peeks
            // again.
            _peekedPost[item.Id] = item.PostedAt;
            if (NotificationOf(item).OnPeek is { } hook) {
                effects.Add(new NotificationEffect.RunHook(hook));
            }
        }
        return effects;
    }

    /// <summary>
    /// "Show me", "open", or a first click — opens the item, then answers with an
    /// <see cref="NotificationEffect.OpenSubject"/> when the notification has a
    /// <see cref="NotificationSubject"/>, followed by its <see cref="Notification.OnClick"/> hook.
    /// </summary>
    public IReadOnlyList<NotificationEffect> Open(long itemId) {
        var item = Find(itemId);
        if (item == null) {
            return [];
        }
        var notification = NotificationOf(item);
        NotificationRules.Open(item);
        var effects = new List<NotificationEffect>();
        if (notification.Subject is { } target) {
            effects.Add(new NotificationEffect.OpenSubject(target));
        }
        AddClickHook(effects, notification);
        return effects;
    }

    /// <summary>
    /// A second click on a navigation card — dismisses the card and pans to the notification's
    /// <see cref="Notification.Location"/> without opening the subject, followed by its click hook.
    /// Returns nothing when the notification has no location to show.
    /// </summary>
    public IReadOnlyList<NotificationEffect> Show(long itemId) {
        var item = Find(itemId);
        if (item == null) {
            return [];
        }
        var notification = NotificationOf(item);
        // Without a location the card is left undismissed and no hook runs.
        if (notification.Location is not { } location) {
            return [];
        }
        NotificationRules.Dismiss(item);
        var effects = new List<NotificationEffect> { new NotificationEffect.PanTo(location) };
        AddClickHook(effects, notification);
        return effects;
    }

    public IReadOnlyList<NotificationEffect> Why(long itemId, bool explaining) {
        var item = Find(itemId);
        if (item == null) {
            return [];
        }
        // Re-resolving also removes a stale report, so ExplainCause below always finds one.
        if (!ResolveCause(item)) {
            return [];
        }
        var target = BreakdownTarget(NotificationOf(item));
        // Only an explaining request with a subject opens the breakdown. Otherwise the cause is
        // explained, with a null target when there is no subject.
        return explaining && target != null
            ? [new NotificationEffect.OpenBreakdown(target)]
            : [new NotificationEffect.ExplainCause(_causeReports[item.Id], target)];
    }

    public void Dismiss(long itemId) {
        var item = Find(itemId);
        if (item != null) {
            NotificationRules.Dismiss(item);
        }
    }

    public Notification NotificationFor(long itemId) {
        var item = Find(itemId);
        return item == null ? null : NotificationOf(item);
    }

    public ToastCard HistoryCard(INotificationItem item, ILocalizer localizer, UiFormat format) {
        // Throws when the item is not a NotificationItem.
        return Card((NotificationItem)item, localizer, format);
    }

    /// <summary>A card's header, followed by its count when it has one.</summary>
    public static string HistoryLine(ToastCard card, ILocalizer localizer) {
        return card.CountText == null ? card.Header : localizer.Get("{0} {1}", card.Header, card.CountText);
    }

    public static double HoldSeconds(NotificationEntry entry) {
        // An act-now prompt never times out. Only dismissal, cancellation, silence, quiet or
        // muting ends its toast.
        return entry.Tier == NotificationTier.ActNow
            ? double.PositiveInfinity
            : NoticeTiming.ReadingSeconds(entry.Text);
    }

    /// <summary>Whether this is the post the item was peeked at, not merely one with the same id.</summary>
    private bool NotMarkedForThisPost(NotificationItem item) {
        return !_peekedPost.TryGetValue(item.Id, out var post) || post != item.PostedAt;
    }

    /// <summary>
    /// Forgets every entry and notification no longer in the history, and the hover, peek and
    /// cause report of any item that left it — called from <see cref="Poll"/> whenever the rules
    /// report a change.
    /// </summary>
    private void Prune() {
        var items = _rules.History();
        var entries = new HashSet<NotificationEntry>(
            items.SelectMany(item => item.Entries), ReferenceEqualityComparer.Instance
        );
        // Entries go first, because the notifications kept below are the ones still referenced by
        // a surviving entry.
        foreach (var entry in _posted.Keys.Where(entry => !entries.Contains(entry)).ToList()) {
            _posted.Remove(entry);
        }
        var notifications = new HashSet<Notification>(
            _posted.Values.Select(posted => posted.Notification), ReferenceEqualityComparer.Instance
        );
        _recent.RemoveAll(notification => !notifications.Contains(notification));
        _ongoing.RemoveAll(notification => !notifications.Contains(notification));
        _cancelled.RemoveWhere(notification => !notifications.Contains(notification));
        var ids = items.Select(item => item.Id).ToHashSet();
        foreach (var id in _hover.Keys.Where(id => !ids.Contains(id)).ToList()) {
            _hover.Remove(id);
        }
        foreach (var id in _peekedPost.Keys.Where(id => !ids.Contains(id)).ToList()) {
            _peekedPost.Remove(id);
        }
        foreach (var id in _causeReports.Keys.Where(id => !ids.Contains(id)).ToList()) {
            _causeReports.Remove(id);
        }
    }

    /// <summary>
    /// Resolves an item's cause as it stands now — a notification carrying no readout keeps none,
    /// and no registry to answer it keeps none either. Returns whether a cause resolved.
    /// </summary>
    private bool ResolveCause(NotificationItem item) {
        var report = CauseReportFor(NotificationOf(item));
        if (report == null) {
            _causeReports.Remove(item.Id);
            return false;
        }
        _causeReports[item.Id] = report;
        return true;
    }

    private CauseReport CauseReportFor(Notification notification) {
        var causes = Causes;
        if (causes == null) {
            return null;
        }
        var readout = notification.CauseReadout;
        return readout == null ? null : causes.Report(readout);
    }

    private static CauseOpenTarget BreakdownTarget(Notification notification) {
        return notification.Subject is { } subject
            ? new(subject, InspectorOrigin.Notification)
            : null;
    }

    /// <summary>
    /// The bar's hold: <see langword="true"/> while the event's row is hovered, or while the
    /// event still wants a toast.
    /// </summary>
    private bool BarHolds(NotificationItem item, double now) {
        // Hovering keeps the item held even after it stops wanting a toast.
        return _hover.GetValueOrDefault(item.Id).IsHovered || WantsToast(item, now);
    }

    /// <summary>
    /// <see cref="NotificationEffect.Pause"/> when the rules say the game should stop for this
    /// event under the player's flag; nothing otherwise.
    /// </summary>
    private IReadOnlyList<NotificationEffect> PostEffects(NotificationEntry entry) {
        return NotificationRules.ShouldPause(entry, PauseOnUrgent)
            ? [new NotificationEffect.Pause()]
            : [];
    }

    /// <summary>Work that is in progress belongs in the ongoing section; everything else is history.</summary>
    private List<Notification> Section(Notification notification) {
        // A notification with no Completion goes to history; one with a Completion goes to
        // ongoing.
        return notification.Completion == null ? _recent : _ongoing;
    }

    /// <summary>
    /// The grouping unit, identified by reference (object-equal hooks would merge events that
    /// differ in delegate captures). Its <see cref="NotificationEntry.StillTrue"/> additionally
    /// holds only while the notification is not cancelled — which is what lets
    /// <see cref="Cancel"/> close a notification whose toast is already gone.
    /// </summary>
    private NotificationEntry EntryOf(Notification notification) {
        var entry = NotificationEntry.From(notification);
        var stillTrue = entry.StillTrue;
        // The lambda captures the entry's original condition in a local; reading StillTrue from
        // the new record instead would make the condition call itself.
        return entry with { StillTrue = () => StillPosted(notification, stillTrue) };
    }

    /// <summary>
    /// A cancelled notification stops holding; otherwise its own condition decides, if it has one.
    /// </summary>
    private bool StillPosted(Notification notification, Func<bool> stillTrue) {
        // A cancellation wins without running the condition; a notification with no condition
        // holds until cancelled.
        return !_cancelled.Contains(notification) && (stillTrue == null || stillTrue());
    }

    /// <summary>
    /// The toast slots: the freshest act-now prompt, if any, above the freshest ordinary entries,
    /// two slots in all. What no toast shows becomes the chip's count.
    /// </summary>
    private static List<NotificationItem> SlotsFor(List<NotificationItem> newestFirst) {
        var slots = new List<NotificationItem>();
        var actNow = newestFirst.FirstOrDefault(IsActNow);
        if (actNow != null) {
            slots.Add(actNow);
        }
        // With an act-now item shown, one ordinary slot is left; without one, two. For example,
        // two act-now and three ordinary items give the newest act-now plus the newest ordinary,
        // and the other three fold into the chip.
        var ordinary = newestFirst.Where(item => !IsActNow(item)).Take(2 - slots.Count);
        slots.AddRange(ordinary);
        return slots;
    }

    /// <summary>
    /// Whether an item should show as a toast: not dismissed, quiet, cancelled, silent or muted,
    /// and still within its <see cref="HoldEnd"/>.
    /// </summary>
    private bool WantsToast(NotificationItem item, double now) {
        if (item.Dismissed) {
            return false;
        }
        if (item.Quiet) {
            return false;
        }
        if (IsCancelled(item)) {
            return false;
        }
        // Safe to index because Prune only drops entries that have left the history, and every
        // history item's Latest entry is registered in Post.
        if (_posted[item.Latest].Silent) {
            return false;
        }
        if (MutedCategories.Contains(item.Latest.Category)) {
            return false;
        }
        // Strict: at exactly the hold end the toast is gone.
        return now < HoldEnd(item, now);
    }

    /// <summary>
    /// When an event stops needing the bar — its post time plus <see cref="HoldSeconds"/>, pushed
    /// later by any time spent hovered.
    /// </summary>
    private double HoldEnd(NotificationItem item, double now) {
        var hovered = _hover.GetValueOrDefault(item.Id).HoveredSeconds(now);
        // For example, posted at 10 with 4 reading seconds and 3 hovered seconds, the hold ends at
        // 17.
        return item.PostedAt + HoldSeconds(item.Latest) + hovered;
    }

    /// <summary>
    /// The biggest cause as the tooltip words it, or <c>null</c> while nothing resolves.
    /// </summary>
    private string CauseLine(NotificationItem item, ILocalizer localizer, UiFormat format) {
        return _causeReports.TryGetValue(item.Id, out var report)
            ? CauseTooltipContent.BiggestCause(report, localizer, format)
            : null;
    }

    /// <summary>An item as its toast card shows it, from its latest notification.</summary>
    private ToastCard Card(NotificationItem item, ILocalizer localizer, UiFormat format) {
        var notification = NotificationOf(item);
        var tier = item.Latest.Tier;
        return new(
            item.Id, tier, notification.Type, notification.Header, notification.Detail,
            CountText(item.Count, localizer, format), tier.StripeToken(), tier.IconPath(),
            CanOpen: notification.Subject != null,
            CanShow: notification.Location != null,
            notification.Completion,
            CauseLine(item, localizer, format),
            CanExplain: _causeReports.ContainsKey(item.Id));
    }

    private static string CountText(int count, ILocalizer localizer, UiFormat format) {
        // A count of 0 or 1 shows no count text.
        return count >= 2 ? localizer.Get("×{0}", format.Count(count)) : null;
    }

    private string ChipText(IReadOnlyList<NotificationItem> folded, ILocalizer localizer, UiFormat format) {
        if (folded.Count == 0) {
            return null;
        }
        // Folded keeps the newest-first order, so the chip names the newest folded notification.
        var latest = NotificationOf(folded[0]);
        return localizer.Get("+{0} more · {1}", format.Count(folded.Count), latest.Header);
    }

    private static void AddClickHook(List<NotificationEffect> effects, Notification notification) {
        if (notification.OnClick is { } hook) {
            effects.Add(new NotificationEffect.RunHook(hook));
        }
    }

    private bool IsCancelled(INotificationItem item) {
        return _cancelled.Contains(_posted[item.Latest].Notification);
    }

    private Notification NotificationOf(INotificationItem item) {
        return _posted[item.Latest].Notification;
    }

    private NotificationItem Find(long itemId) {
        return _rules.History().FirstOrDefault(item => item.Id == itemId);
    }

    private static bool IsActNow(NotificationItem item) {
        return item.Latest.Tier == NotificationTier.ActNow;
    }

    /// <summary>What the bar remembers about a posted event's notification, beyond the entry.</summary>
    private sealed record Posted(Notification Notification, bool Silent);

    /// <summary>
    /// An item's hover clock: <see cref="Since"/> while <see cref="IsHovered"/>, the <see cref="Banked"/>
    /// seconds before then. Leaving the row banks the span, so the bar pauses exactly the hovered time.
    /// </summary>
    private readonly record struct HoverClock(double Since, double Banked, bool IsHovered) {
        /// <summary>The clock change a hover call causes; a repeated call leaves it as it is.</summary>
        public HoverClock Hovered(bool hovered, double now) {
            if (hovered == IsHovered) {
                return this;
            }
            // Entering keeps the banked time. Leaving adds now - Since to it. For example,
            // hovering at 5, leaving at 8, and hovering again at 10 gives HoveredSeconds(12) = 3 +
            // 2 = 5.
            return hovered
                ? this with { Since = now, IsHovered = true }
                : new(0, Banked + now - Since, false);
        }

        /// <summary>The hovered seconds so far, counting a span still running at <paramref name="now"/>.</summary>
        public double HoveredSeconds(double now) {
            return IsHovered ? Banked + now - Since : Banked;
        }
    }
}
