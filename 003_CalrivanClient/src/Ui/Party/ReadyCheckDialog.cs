/*
 * Shows a ready check from an IReadyCheckModel as a modal window: a countdown label and progress
 * bar, one row per member with a coloured state, optional extra content, and decline and accept
 * buttons that pass the answer to the model. The constructor builds the control tree, records the
 * model time at opening, subscribes Sync to the model's Changed event and syncs once. Sync
 * rebuilds the rows and shows or hides the controls, and _Process refreshes the countdown every
 * frame. OnClosed unsubscribes and declines for the local member if the check is still open and
 * unanswered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.Ui.Party;

public sealed record ReadyCheckView(
    string CheckId,
    string TitleKey,
    long DeadlineMs,
    IReadOnlyList<ReadyMember> Members,
    ReadyOutcome Outcome)
{
    /// <summary>
    /// The first member flagged IsSelf, or null if there is none; when it is null, the dialog
    /// treats the local player as not pending and keeps the buttons hidden.
    /// </summary>
    public ReadyMember? Self => Members.FirstOrDefault(m => m.IsSelf);
}

/// <summary>
/// 就绪询问:进入玩法前逐一确认"中没中",这里只管展示与作答,结局由模型给出。
/// 本机没作答就关掉窗口等同于不进。附加内容(如入队确认)经 Extra 塞进说明区。
/// </summary>
public partial class ReadyCheckDialog : WindowContent
{
    private readonly ILocalizer _text;
    private readonly IReadyCheckModel _model;
    private readonly VBoxContainer _members;
    private readonly Label _countdown;
    private readonly ProgressBar _bar;
    /// <summary>
    /// Model time when the dialog was built, taken as the start of the progress bar's span, so the
    /// bar is full at opening and empty at the deadline.
    /// </summary>
    private long _openedAtMs;

    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);
    /// <summary>
    /// Uses the current check's own title key, and falls back to the generic title when the model
    /// has no check.
    /// </summary>
    public override string Title => _model.Current is { } c ? _text.Get(c.TitleKey) : _text.Get("ui.ready.title");

    public Button AcceptButton { get; }
    public Control? Extra { get; }
    public Button DeclineButton { get; }

    public ReadyCheckDialog(ILocalizer text, IReadyCheckModel model, Control? extra = null)
    {
        _text = text;
        _model = model;
        Extra = extra;
        Name = "ReadyCheck";
        WindowTag = "ready-check";
        IsModal = true;
        Backdrop = ModalBackdrop.None;
        CanPin = false;
        Dockable = false;

        var column = new VBoxContainer { Name = "Column", CustomMinimumSize = new Vector2(300, 0) };
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);

        _countdown = new Label { Name = "Countdown" };
        _bar = new ProgressBar { Name = "Timer", ShowPercentage = false, MaxValue = 1, CustomMinimumSize = new Vector2(0, 8) };
        column.AddChild(_countdown);
        column.AddChild(_bar);

        _members = new VBoxContainer { Name = "Members" };
        _members.AddThemeConstantOverride("separation", 4);
        column.AddChild(_members);

        if (extra != null) column.AddChild(extra);   // 附加内容放在操作按钮之上

        var buttons = new HBoxContainer { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 8);
        column.AddChild(buttons);

        DeclineButton = new Button { Name = "Decline", Text = text.Get("ui.ready.decline"), ThemeTypeVariation = "SecondaryButton" };
        AcceptButton = new Button { Name = "Accept", Text = text.Get("ui.ready.accept") };
        DeclineButton.Pressed += () => _model.Answer(false);
        AcceptButton.Pressed += () => _model.Answer(true);
        buttons.AddChild(DeclineButton);
        buttons.AddChild(AcceptButton);

        _openedAtMs = model.NowMs;
        _model.Changed += Sync;
        Sync();

        // The window's minimum size follows the column's combined minimum and is read again
        // whenever it changes, because rebuilding rows or hiding the buttons changes the column's
        // size.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    public override void OnShown()
    {
        base.OnShown();
        // Deferred, so focus is grabbed on a later idle step rather than inside OnShown.
        AcceptButton.CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void OnClosed()
    {
        // Unsubscribed before answering below, so a Changed raised by that answer no longer
        // reaches Sync on a closing dialog.
        _model.Changed -= Sync;
        // 本机未作答则不进——中途关掉这个窗等同于没接受。
        if (_model.Current is { Outcome: ReadyOutcome.Open } check && check.Self is { Answer: ReadyAnswer.Pending })
            _model.Answer(false);
        base.OnClosed();
    }

    public override void _Process(double delta) => UpdateCountdown();

    /// <summary>断言用:倒计时、结局、接受按钮状态,再逐个列出"名字=状态",最后接上倒计时文字。</summary>
    public string StateText()
    {
        var check = _model.Current;
        // With no current check, the names part is empty and the outcome is printed as "-".
        var names = string.Concat(check?.Members.Select(m => $" {m.Name}={m.Answer}") ?? []);
        return $"left={SecondsLeft().ToString(CultureInfo.InvariantCulture)} " +
               $"outcome={check?.Outcome.ToString() ?? "-"} " +
               $"accept={(AcceptButton.Disabled ? "off" : "on")}" +
               $"{names} line='{_countdown.Text}'";
    }

    public int SecondsLeft()
    {
        if (_model.Current is not { } check) return 0;
        // Adding 999 rounds partial seconds up: 1500 ms left gives (1500+999)/1000 = 2, and 0 ms
        // gives 0. Past the deadline the result is clamped to 0.
        return (int)Math.Max(0L, (check.DeadlineMs - _model.NowMs + 999) / 1000);
    }

    private void Sync()
    {
        if (_model.Current is not { } check) return;

        foreach (var child in _members.GetChildren(false))
        {
            // Rows are detached at once and freed later, so the new rows never sit beside stale
            // ones until the deferred free runs.
            _members.RemoveChild(child);
            child.QueueFree();
        }
        foreach (var member in check.Members) _members.AddChild(MemberRow(member));

        // Answering is possible only while the check is open and the local member is still
        // pending; otherwise the whole button row is hidden, not just disabled.
        var pending = check.Outcome == ReadyOutcome.Open && check.Self is { Answer: ReadyAnswer.Pending };
        AcceptButton.Disabled = !pending;
        DeclineButton.Disabled = !pending;
        AcceptButton.GetParent<Control>().Visible = pending;
        if (Extra != null) Extra.Visible = pending;   // 本机作答后或结局已定,附加内容也收起来
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        if (_model.Current is not { } check) return;
        if (check.Outcome != ReadyOutcome.Open)
        {
            _countdown.Text = OutcomeText(check);
            _bar.Value = 0;
            return;
        }
        var seconds = SecondsLeft();
        _countdown.Text = _text.Get("ui.ready.countdown", seconds.ToString(CultureInfo.InvariantCulture));
        // The span is at least 1 ms, so a deadline at or before opening cannot divide by zero. For
        // example, opened at 0 with the deadline at 10000 and now at 2500, the bar is 7500/10000 =
        // 0.75.
        var total = Math.Max(1L, check.DeadlineMs - _openedAtMs);
        _bar.Value = Math.Clamp((double)(check.DeadlineMs - _model.NowMs) / total, 0, 1);
    }

    private string OutcomeText(ReadyCheckView check)
    {
        string Names(ReadyAnswer answer) => string.Join(", ", check.Members.Where(m => m.Answer == answer).Select(m => m.Name));
        // Any outcome other than the three named ones is shown as "no answer", listing the members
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
        var row = new HBoxContainer { Name = "Member_" + member.Name };
        row.AddChild(new Label { Text = member.Name, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });

        var (key, token) = member.Answer switch
        {
            ReadyAnswer.Accepted => ("ui.ready.state_ready", "good"),
            ReadyAnswer.Declined => ("ui.ready.state_declined", "bad"),
            _ => ("ui.ready.state_waiting", "ink-muted"),
        };
        var state = new Label { Name = "State", Text = _text.Get(key) };
        // Theme colour names use underscores, so "ink-muted" is looked up as "ink_muted". If the
        // Tokens theme lacks that colour, the label keeps its default font colour.
        var colorName = token.Replace('-', '_');
        if (HasThemeColor(colorName, "Tokens"))
            state.AddThemeColorOverride("font_color", GetThemeColor(colorName, "Tokens"));
        row.AddChild(state);
        return row;
    }
}
