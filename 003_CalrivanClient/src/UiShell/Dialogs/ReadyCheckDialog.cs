/*
 * Shows a modal ready check from an injected model, with a countdown label and a draining bar, one
 * coloured row per member, and Accept/Decline buttons that pass the answer to the model. The
 * model's Changed event drives Sync, which rebuilds the member rows and enables or hides the
 * buttons. The per-frame _Process only refreshes the countdown. The bar measures time from
 * construction to the deadline. OnClosed unsubscribes and, if the check is still open and the own
 * answer is pending, sends a decline.
 */
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.UiShell.Dialogs;

/// <summary>One row of a pre-start ready check.</summary>
public sealed record ReadyMember(string Name, ReadyAnswer Answer, bool IsSelf);

/// <summary>
/// What the ready-check dialog renders: the member list with each
/// answer, the deadline, and the outcome once it is reached.
/// </summary>
public sealed record ReadyCheckView(
    string CheckId,
    string TitleKey,
    long DeadlineMs,
    IReadOnlyList<ReadyMember> Members,
    ReadyOutcome Outcome)
{
    /// <summary>
    /// Returns the first member flagged IsSelf, or null when none is, and Sync then treats the
    /// check as not open for this client.
    /// </summary>
    public ReadyMember? Self => Members.FirstOrDefault(m => m.IsSelf);
}

/// <summary>
/// The pre-start ready check: each member's answer, a countdown to the
/// deadline and the outcome. Closing the window while the own answer is
/// still pending counts as a decline.
/// </summary>
public partial class ReadyCheckDialog : WindowContent
{
    private readonly ILocalizer _text;
    private readonly IReadyCheckModel _model;
    private readonly VBoxContainer _members = new() { Name = "Members" };
    private readonly Label _countdown = new() { Name = "Countdown" };
    private readonly ProgressBar _bar = new() { Name = "Timer", ShowPercentage = false, MaxValue = 1d, CustomMinimumSize = new Vector2(0f, 8f) };
    /// <summary>
    /// Model time at construction, used as the bar's full length so the bar starts full when the
    /// dialog is built.
    /// </summary>
    private long _openedAtMs;

    public ReadyCheckDialog(ILocalizer text, IReadyCheckModel model)
    {
        _text = text;
        _model = model;
        Name = "ReadyCheck";
        WindowTag = "ready-check";
        IsModal = true;
        Backdrop = Contracts.ModalBackdrop.None;
        CanPin = false;
        Dockable = false;

        var column = new VBoxContainer
        {
            Name = "Column",
            CustomMinimumSize = new Vector2(300f, 0f),
        };
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);
        column.AddChild(_countdown);
        column.AddChild(_bar);
        _members.AddThemeConstantOverride("separation", 4);
        column.AddChild(_members);

        var buttons = new HBoxContainer
        {
            Name = "Buttons",
            Alignment = BoxContainer.AlignmentMode.End,
        };
        buttons.AddThemeConstantOverride("separation", 8);
        column.AddChild(buttons);

        DeclineButton = new() { Name = "Decline", Text = text.Get("ui.ready.decline"), ThemeTypeVariation = "SecondaryButton" };
        AcceptButton = new() { Name = "Accept", Text = text.Get("ui.ready.accept") };
        DeclineButton.Pressed += () => _model.Answer(false);
        AcceptButton.Pressed += () => _model.Answer(true);
        buttons.AddChild(DeclineButton);
        buttons.AddChild(AcceptButton);

        // Captured before the first Sync, because Sync calls UpdateCountdown, which divides by the
        // span from this time to the deadline.
        _openedAtMs = model.NowMs;
        _model.Changed += Sync;
        Sync();
        // Set after Sync has added the member rows so the window's minimum size includes them; the
        // handler below keeps it current as rows are rebuilt.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

    /// <summary>
    /// Falls back to the generic title while the model has no current check.
    /// </summary>
    public override string Title => _model.Current is { } check
        ? _text.Get(check.TitleKey)
        : _text.Get("ui.ready.title");

    public Button AcceptButton { get; }
    public Button DeclineButton { get; }

    public override void OnShown()
    {
        base.OnShown();
        // Focus Accept once the deferred layout finishes so one key answers
        // the check.
        AcceptButton.CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void OnClosed()
    {
        // Unsubscribing before the decline keeps any Changed raised by that answer from reaching
        // Sync on a closing window.
        _model.Changed -= Sync;
        // Closing the window while the check and the own answer are still
        // pending counts as a decline.
        if (_model.Current is { Outcome: ReadyOutcome.Open } check
            && check.Self is { Answer: ReadyAnswer.Pending })
            _model.Answer(false);
        base.OnClosed();
    }

    public override void _Process(double delta) => UpdateCountdown();

    /// <summary>Stable dev/test state line (string-first).</summary>
    public string StateText()
    {
        // With no current check the line reads left=0 outcome=- and lists no members.
        var check = _model.Current;
        var parts = new System.Text.StringBuilder();
        parts.Append("left=").Append(SecondsLeft().ToString(CultureInfo.InvariantCulture));
        parts.Append(" outcome=").Append(check?.Outcome.ToString() ?? "-");
        parts.Append(" accept=").Append(AcceptButton.Disabled ? "off" : "on");
        foreach (var member in check?.Members ?? [])
            parts.Append(' ').Append(member.Name).Append('=').Append(member.Answer);
        parts.Append(" line='").Append(_countdown.Text).Append('\'');
        return parts.ToString();
    }

    public int SecondsLeft()
    {
        var check = _model.Current;
        // Rounds up to whole seconds: 1500 ms left gives 2499/1000 = 2, 1 ms gives 1, and 0 ms
        // gives 0. A past deadline gives zero or less, which Max clamps to 0.
        return check is null ? 0
            : (int)Math.Max(0L, (check.DeadlineMs - _model.NowMs + 999L) / 1000L);
    }

    private void Sync()
    {
        var check = _model.Current;
        // Without a check the previous rows and button states are left as they were.
        if (check is null)
            return;

        // Rows are detached before QueueFree so the new rows, named Member_<name>, do not collide
        // with same-named siblings still waiting to be freed.
        foreach (var child in _members.GetChildren(false))
        {
            _members.RemoveChild(child);
            child.QueueFree();
        }
        foreach (var member in check.Members)
            _members.AddChild(MemberRow(member));

        var open = check.Outcome == ReadyOutcome.Open
            && check.Self is { Answer: ReadyAnswer.Pending };
        AcceptButton.Disabled = !open;
        DeclineButton.Disabled = !open;
        ((Control)AcceptButton.GetParent()).Visible = open;
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        var check = _model.Current;
        if (check is null)
            return;

        // After the outcome is known, the label shows the result text instead of the countdown and
        // the bar is emptied.
        if (check.Outcome != ReadyOutcome.Open)
        {
            _countdown.Text = OutcomeText(check);
            _bar.Value = 0d;
            return;
        }

        var seconds = SecondsLeft();
        _countdown.Text = _text.Get("ui.ready.countdown", seconds.ToString(CultureInfo.InvariantCulture));
        // At least 1 ms, so a deadline at or before the opening time cannot divide by zero. For
        // example, opened at 10000, deadline 40000 and now 25000 gives 15000/30000 = 0.5.
        var total = Math.Max(1L, check.DeadlineMs - _openedAtMs);
        _bar.Value = Math.Clamp((double)(check.DeadlineMs - _model.NowMs) / total, 0d, 1d);
    }

    private string OutcomeText(ReadyCheckView check)
    {
        // Comma-joined names of members with the given answer, or an empty string if there are
        // none.
        string Names(ReadyAnswer answer)
            => string.Join(", ", check.Members.Where(m => m.Answer == answer).Select(m => m.Name));
        // Any outcome besides the three named ones falls to the last arm, which lists the members
        // still pending.
        return check.Outcome switch
        {
            ReadyOutcome.AllReady => _text.Get("ui.ready.all_ready"),
            ReadyOutcome.Declined => _text.Get("ui.ready.declined_by", Names(ReadyAnswer.Declined)),
            ReadyOutcome.Cancelled => _text.Get("ui.ready.cancelled"),
            _ => _text.Get("ui.ready.no_answer", Names(ReadyAnswer.Pending)),
        };
    }

    private Control MemberRow(ReadyMember member)
    {
        var row = new HBoxContainer { Name = $"Member_{member.Name}" };
        row.AddChild(new Label { Text = member.Name, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        var (key, tone) = member.Answer switch
        {
            ReadyAnswer.Accepted => ("ui.ready.state_ready", "good"),
            ReadyAnswer.Declined => ("ui.ready.state_declined", "bad"),
            _ => ("ui.ready.state_waiting", "ink-muted"),
        };
        var state = new Label { Name = "State", Text = _text.Get(key) };
        // Theme colour names use underscores, so "ink-muted" is looked up as "ink_muted" under the
        // Tokens type. If that colour is absent, the label keeps its default colour.
        var theme = tone.Replace('-', '_');
        if (HasThemeColor(theme, "Tokens"))
            state.AddThemeColorOverride("font_color", GetThemeColor(theme, "Tokens"));
        row.AddChild(state);
        return row;
    }
}
