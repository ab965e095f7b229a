/*
 * Shows the notification model on screen as a stack of toast cards with fade motion, a chip that
 * toggles a history panel, and cause tooltips, while NotificationBarState makes every decision.
 * Refresh is the single pass that runs on every frame and after every add, cancel or card action:
 * it polls the state, takes a fresh ToastPlan, runs the effects of toasts that just entered, plays
 * their cues, then rebinds cards, chip, fades and history. Cards are keyed by item id; a card that
 * drops out of the plan moves from the visible map to the leaving map and is freed once its fade
 * ends. Settings and chip handlers are attached in _EnterTree and detached in _ExitTree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Localization;
using Calrivan.Client.Localization.Format;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Feedback.Model;
using Calrivan.Client.UiShell.Theme;
using FeedbackBoxes = Calrivan.Client.UiShell.Feedback.PlateBoxes;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// The notification system on screen: a stack of toast cards, a bell chip that
/// toggles the history, and cause tooltips. All decisions are
/// `NotificationBarState`'s.
/// </summary>
public partial class NotificationBarView : Control, INotificationBar
{
    private readonly FeedbackServices _services;
    /// <summary>
    /// Not readonly because ApplyMotion replaces it with token-derived timings whenever tokens are
    /// applied.
    /// </summary>
    private FeedbackTunables _tunables;
    private readonly NotificationBarState _state;
    private readonly Dictionary<NotificationType, NotificationStyle> _styles = [];
    /// <summary>
    /// Holds only cards the current plan shows; a leaving card is removed here and lives on only in
    /// _leaving until freed.
    /// </summary>
    private readonly Dictionary<long, ToastCardView> _cards = [];
    /// <summary>
    /// Fade-in start time per card, on the same clock as _services.Now; the entry is dropped once
    /// its progress reaches 1.
    /// </summary>
    private readonly Dictionary<ToastCardView, double> _entering = [];
    /// <summary>
    /// Time each card left the plan; Animate frees the card once its exit fade completes.
    /// </summary>
    private readonly Dictionary<ToastCardView, double> _leaving = [];
    private readonly VBoxContainer _stack;
    private readonly Button _chip;
    private readonly NotificationHistoryPanel _history;
    /// <summary>
    /// Kept in a field so _ExitTree unsubscribes the same delegate instance that _EnterTree
    /// subscribed.
    /// </summary>
    private readonly Action<SettingsChange> _onSettingsChanged;
    /// <summary>
    /// The plan from the last Refresh; Plan and FoldedToastCount report it until the next pass.
    /// </summary>
    private ToastPlan _plan;

    /// <summary>Who absorbs a notification's effects. Set before Add() is called.</summary>
    public NotificationTargets Targets { get; set; }

    /// <summary>The cause lookup the state explains with. Set before Add() is called.</summary>
    public ICauseRegistry Causes { get => _state.Causes; set => _state.Causes = value; }

    /// <summary>Optional wiring; notifications skip it if null.</summary>
    public CauseTooltipView CauseTooltips { get; set; }

    public FeedbackTunables Tunables => _tunables;
    public (Tween.TransitionType, Tween.EaseType) EnterEase { get; private set; }
    public (Tween.TransitionType, Tween.EaseType) ExitEase { get; private set; }

    /// <summary>The audio hook every entry cue fires through.</summary>
    public IFeedbackCueSink Cues { get; set; }

    /// <summary>The expanded list under the chip, kept in sync with the state.</summary>
    public NotificationHistoryPanel History => _history;

    /// <summary>The last computed shape.</summary>
    public ToastPlan Plan => _plan;

    public IReadOnlyList<Notification> Recent => _state.Recent;
    public IReadOnlyList<Notification> Ongoing => _state.Ongoing;
    public int MaxToasts => 2;
    public int FoldedToastCount => _plan.Folded;
    public IReadOnlyList<INotificationItem> Items => _state.Items();
    public int BellCount => _state.BellCount;

    /// <summary>
    /// Posts with the current time, runs the resulting effects against Targets, then refreshes at
    /// once so the card appears without waiting for the next frame.
    /// </summary>
    public void Add(Notification notification, bool silent = false) {
        NotificationEffectRunner.Run(_state.Post(notification, silent, _services.Now).Effects, Targets);
        Refresh();
    }

    public void Cancel(Notification notification) {
        _state.Cancel(notification);
        Refresh();
    }

    public void SetStyle(NotificationStyle style) => _styles[style.Type] = style;

    /// <summary>
    /// Falls back to the Default style when the type has none; yields null if neither is
    /// registered.
    /// </summary>
    public NotificationStyle StyleOf(NotificationType type) =>
        _styles.GetValueOrDefault(type) ?? _styles.GetValueOrDefault(NotificationType.Default);

    /// <summary>The on-screen card for an item, or null if it isn't visible.</summary>
    public ToastCardView CardOf(long itemId) => _cards.GetValueOrDefault(itemId);

    /// <summary>The chip itself, for the host's layout.</summary>
    public Button Chip => _chip;

    /// <summary>
    /// Paired with _ExitTree so leaving and re-entering the tree never subscribes twice.
    /// </summary>
    public override void _EnterTree() {
        _services.Settings.Changed += _onSettingsChanged;
        _chip.Pressed += OnChipPressed;
    }

    public override void _ExitTree() {
        _services.Settings.Changed -= _onSettingsChanged;
        _chip.Pressed -= OnChipPressed;
    }

    public override void _Ready() {
        ApplyTokens();
        Refresh();
    }

    public override void _Notification(int what) {
        // Only reapplied while in the tree, matching _Ready, which also runs there.
        if (what == NotificationThemeChanged && IsInsideTree()) ApplyTokens();
    }

    /// <summary>
    /// Refreshing every frame lets timed expiry, progress bars and fades advance with no event
    /// driving them.
    /// </summary>
    public override void _Process(double delta) => Refresh();

    /// <summary>
    /// Recompute the shape and bind it: the toasts the model wants, the chip, and
    /// the motion for everything entering or leaving.
    /// </summary>
    public void Refresh() {
        var now = _services.Now;
        // Polling first lets expired items drop out before the plan is built.
        _state.Poll(now);
        _plan = _state.Toasts(now, _services.Localizer, ActiveUiFormat.Current);
        // Must follow Toasts: the state marks the toasts of this plan as entered, so the effects
        // and cues for a toast fire in exactly one pass.
        NotificationEffectRunner.Run(_state.MarkEntered(_plan), Targets);
        PlayEntryCues();
        // Outside the tree the model, effects and cues still advance, but no nodes are touched.
        if (!IsInsideTree()) return;
        RenderCards(now);
        RenderChip();
        Animate(now);
        _history.Refresh();
    }

    /// <summary>One cue per toast that entered this pass — the state reports them,
    /// so a re-render never replays a sound.</summary>
    private void PlayEntryCues() {
        // If the plan shows items 4 and 7 and Entered holds only 7, one cue plays, for 7; a tier
        // with no cue or a null Cues plays nothing.
        foreach (var card in _plan.Shown.Where(card => _plan.Entered.Contains(card.ItemId))) {
            if (_tunables.ToastCue(card.Tier) is { } cue) Cues?.Play(cue);
        }
    }

    private void RenderCards(double now) {
        var shownIds = _plan.Shown.Select(card => card.ItemId).ToHashSet();
        // Snapshot with ToList because Leave removes keys from _cards during the loop.
        foreach (var id in _cards.Keys.Where(id => !shownIds.Contains(id)).ToList()) Leave(id, now);
        for (var index = 0; index < _plan.Shown.Count; index++) {
            var view = CardFor(_plan.Shown[index], now);
            view.Render(_plan.Shown[index]);
            view.UpdateProgress();
            // Puts each card at its plan index; leaving cards that are still children end up after
            // the shown ones.
            _stack.MoveChild(view, index);
        }
        // Keeps the chip as the last child, below every card, fading ones included.
        _stack.MoveChild(_chip, _stack.GetChildCount() - 1);
    }

    private ToastCardView CardFor(ToastCard card, double now) {
        if (_cards.TryGetValue(card.ItemId, out var view)) return view;
        view = new ToastCardView(_services.Localizer);
        view.Opened += OnOpened;
        view.ShowRequested += OnShowRequested;
        view.WhyRequested += OnWhyRequested;
        view.Dismissed += OnDismissed;
        view.HoverChanged += OnHoverChanged;
        _cards[card.ItemId] = view;
        _stack.AddChild(view);
        // A new card starts transparent; Animate raises its alpha from the start time recorded
        // next.
        view.Modulate = view.Modulate with { A = 0f };
        _entering[view] = now;
        return view;
    }

    private void Leave(long id, double now) {
        // Callers pass only ids taken from _cards, so the indexer lookup finds the card.
        var view = _cards[id];
        _cards.Remove(id);
        // Dropped from the entering map so only the leaving loop drives this card's alpha from now
        // on.
        _entering.Remove(view);
        view.Opened -= OnOpened;
        view.ShowRequested -= OnShowRequested;
        view.WhyRequested -= OnWhyRequested;
        view.Dismissed -= OnDismissed;
        view.HoverChanged -= OnHoverChanged;
        view.MouseFilter = MouseFilterEnum.Ignore;   // a fading card catches nothing
        _leaving[view] = now;
    }

    /// <summary>
    /// Drive the fades. Entering reads the base motion token, leaving the
    /// tunables' exit time.
    /// </summary>
    private void Animate(double now) {
        var tokens = new UiTokens(this);
        var enterSeconds = tokens.MotionSeconds(TokenMotion.Base);
        var exitSeconds = _tunables.ToastExit.TotalSeconds;
        // Snapshot because finished entries are removed inside the loop.
        foreach (var (view, startedAt) in _entering.ToList()) {
            // For example, a card that started 0.1 s ago with a 0.2 s base motion has progress
            // 0.5, and its alpha is the enter curve's value at 0.5.
            var progress = Progress(now - startedAt, enterSeconds);
            view.Modulate = view.Modulate with { A = Eased(progress, EnterEase) };
            if (progress >= 1f) _entering.Remove(view);
        }
        foreach (var (view, leftAt) in _leaving.ToList()) {
            var progress = Progress(now - leftAt, exitSeconds);
            // Alpha runs from 1 down to 0 along the exit curve.
            view.Modulate = view.Modulate with { A = 1f - Eased(progress, ExitEase) };
            if (progress >= 1f) {
                _leaving.Remove(view);
                // Already removed from _leaving, so no later pass touches the node once the engine
                // frees it.
                view.QueueFree();
            }
        }
    }

    /// <summary>
    /// A zero or negative duration completes at once and avoids dividing by zero; elapsed 0.3 over
    /// duration 0.2 gives 1.5, clamped to 1.
    /// </summary>
    private static float Progress(double elapsed, double duration) =>
        duration <= 0 ? 1f : (float)Math.Clamp(elapsed / duration, 0, 1);

    /// <summary>
    /// Interpolating 0 to 1 over a duration of 1 turns linear progress into the curve's eased
    /// fraction.
    /// </summary>
    private static float Eased(float progress, (Tween.TransitionType Transition, Tween.EaseType Ease) curve) =>
        Tween.InterpolateValue(0f, 1f, progress, 1.0, curve.Transition, curve.Ease).AsSingle();

    private void RenderChip() {
        // A null ChipText hides the chip and blanks its text.
        _chip.Visible = _plan.ChipText is not null;
        _chip.Text = _plan.ChipText ?? "";
    }

    // --- tokens & styling ---

    /// <summary>Layout, boxes and motion straight from the token table.</summary>
    private void ApplyTokens() {
        var tokens = new UiTokens(this);
        ApplyMotion(tokens);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The stack and the history panel share the same origin, so the panel opens where the
        // toasts sit.
        _stack.Position = new Vector2(tokens.Space(4), tokens.InspectorTop);
        _stack.AddThemeConstantOverride("separation", tokens.Space(2));
        _chip.AddThemeStyleboxOverride("normal", FeedbackBoxes.Pill(this, "surface-sunken"));
        _chip.AddThemeStyleboxOverride("hover", FeedbackBoxes.Pill(this, "world-plate"));
        _chip.AddThemeStyleboxOverride("pressed", FeedbackBoxes.Pill(this, "world-plate"));
        _chip.AddThemeColorOverride("font_color", tokens.Colour("ink"));
        _chip.AddThemeColorOverride("font_hover_color", tokens.Colour("ink"));
        _chip.AddThemeColorOverride("font_pressed_color", tokens.Colour("ink"));
        _chip.AddThemeColorOverride("font_focus_color", tokens.Colour("ink"));
        _chip.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _history.Position = new Vector2(tokens.Space(4), tokens.InspectorTop);
    }

    /// <summary>The timings the model and the fades read, as they stand.</summary>
    private void ApplyMotion(UiTokens tokens) {
        // Rebuilt on every ApplyTokens, so a theme change updates the exit time Animate reads and
        // the other token-driven timings.
        _tunables = _tunables.WithTokens(
            TimeSpan.FromSeconds(tokens.MotionSeconds(TokenMotion.Exit)),
            TimeSpan.FromSeconds(tokens.MotionSeconds(TokenMotion.Popup)),
            tokens.Limit(TokenLimit.CoinPerSecond));
        EnterEase = tokens.Ease(TokenEase.Enter);
        ExitEase = tokens.Ease(TokenEase.Exit);
    }

    // --- actions ---

    /// <summary>Open the cause's tooltip where the toast is.</summary>
    private void OnWhyRequested(long itemId) {
        // Does nothing when no tooltip view is wired or the item has no visible card, for instance
        // one that is already leaving.
        if (CauseTooltips is not { } tooltips || !_cards.TryGetValue(itemId, out var card)) return;
        // The state chooses the effects knowing whether the tooltip is already showing for this
        // card.
        var effects = _state.Why(itemId, tooltips.ShowsFor(card));
        foreach (var effect in effects) RunCauseEffect(effect, tooltips, card);
    }

    private static void RunCauseEffect(NotificationEffect effect, CauseTooltipView tooltips, ToastCardView card) {
        switch (effect) {
            case NotificationEffect.ExplainCause explain:
                ((ICauseTooltips)tooltips).ShowCause(explain.Report, card, explain.Target);
                break;
            case NotificationEffect.OpenBreakdown breakdown:
                tooltips.Open(breakdown.Target);
                break;
        }
    }

    /// <summary>
    /// Each card action runs the state's effects, then refreshes so the change shows in the same
    /// frame.
    /// </summary>
    private void OnOpened(long itemId) {
        NotificationEffectRunner.Run(_state.Open(itemId), Targets);
        Refresh();
    }

    private void OnShowRequested(long itemId) {
        NotificationEffectRunner.Run(_state.Show(itemId), Targets);
        Refresh();
    }

    /// <summary>
    /// Dismiss yields no effects here; the refresh moves the card into its exit fade.
    /// </summary>
    private void OnDismissed(long itemId) {
        _state.Dismiss(itemId);
        Refresh();
    }

    /// <summary>
    /// No refresh here; the next frame's _Process picks up the new hover state.
    /// </summary>
    private void OnHoverChanged(long itemId, bool hovered) =>
        _state.SetHovered(itemId, hovered, _services.Now);

    private void OnChipPressed() => _history.Toggle();

    private void OnSettingsChanged(SettingsChange change) {
        // Only these two changes trigger a reread; other settings changes are ignored.
        if (change is SettingsChange.PauseOnUrgent or SettingsChange.NotificationCategoryMutes) ReadSettings();
    }

    private void ReadSettings() {
        var interfaceSettings = _services.Settings.Current.Interface;
        // Copies the mutes into a new collection rather than holding the settings' own list.
        _state.MutedCategories = [.. interfaceSettings.NotificationCategoryMutes];
        _state.PauseOnUrgent = interfaceSettings.PauseOnUrgent;
    }

    private static void ReportCondition(Exception error) =>
        GD.PushWarning($"notification condition failed: {error.Message}");
}
