using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Party;

/// <summary>
///     The party window: the member list, the pending invite, member actions and the ready check.
/// </summary>
public partial class PartyWindow : WindowContent
{
    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);
    private const int Width = 440;
    private const int NameWidth = 120;
    private readonly PartyViewModel _model;
    private readonly ILocalizer _text;
    private readonly Label _note = new()
    {
        Name = "Note",
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        CustomMinimumSize = new Vector2(Width, 0)
    };
    private readonly VBoxContainer _invite;
    private readonly Label _inviteLine;
    private readonly VBoxContainer _actions;
    private readonly HSeparator _leaveGap;
    private readonly GearPanel _gear;
    private InspectView? _inspected;
    /// <summary>Last drawn identity set of the roster buttons, so a refill recolours rather than rebuilds.</summary>
    private string _actionsKey = "";
    private bool _shown;
    public Button ReadyCheckButton { get; }
    public Button LeaveButton { get; }
    public Button InviteButton { get; }
    public Button AcceptButton { get; }
    public Button DeclineButton { get; }
    public Button GearDoneButton => _gear.DoneButton;

    public PartyWindow(PartyViewModel model, ILocalizer text)
    {
        _model = model;
        _text = text;
        Name = "PartyWindow";
        WindowTag = "party";
        Dockable = false;
        CanPin = false;

        var column = new VBoxContainer
        {
            Name = "Column", CustomMinimumSize = new Vector2(Width, 0)
        };
        column.AddThemeConstantOverride("separation", 10);
        AddChild(column);

        _invite = new VBoxContainer { Name = "Invite" };
        _invite.AddThemeConstantOverride("separation", 6);
        _inviteLine = new Label
        {
            Name = "InviteLine",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(Width, 0)
        };
        _invite.AddChild(_inviteLine);
        var answer = new HBoxContainer { Name = "Answer", Alignment = BoxContainer.AlignmentMode.End };
        answer.AddThemeConstantOverride("separation", 8);
        DeclineButton = new Button
        {
            Name = "Decline",
            Text = text.Get("ui.party.decline"),
            ThemeTypeVariation = "SecondaryButton"
        };
        AcceptButton = new Button { Name = "Accept", Text = text.Get("ui.party.accept") };
        DeclineButton.Pressed += () => model.AnswerInvite(false);
        AcceptButton.Pressed += () => model.AnswerInvite(true);
        answer.AddChild(DeclineButton);
        answer.AddChild(AcceptButton);
        _invite.AddChild(answer);
        column.AddChild(_invite);

        _actions = new VBoxContainer { Name = "MemberActions" };
        _actions.AddThemeConstantOverride("separation", 6);
        column.AddChild(_actions);

        // Closing the card clears the model's inspected member, which hides the card again through
        // Sync.
        _gear = new GearPanel(text, _model.ClearInspect) { Visible = false };
        column.AddChild(_gear);

        ReadyCheckButton = new Button { Name = "ReadyCheck", Text = text.Get("ui.party.ready_check") };
        ReadyCheckButton.Pressed += model.StartReadyCheck;
        column.AddChild(ReadyCheckButton);
        InviteButton = new Button
        {
            Name = "InviteNearby",
            Text = text.Get("ui.party.invite_nearby"),
            ThemeTypeVariation = "SecondaryButton"
        };
        InviteButton.Pressed += model.InviteNearest;
        column.AddChild(InviteButton);
        _leaveGap = new HSeparator { Name = "LeaveGap", MouseFilter = Control.MouseFilterEnum.Ignore };
        _leaveGap.AddThemeConstantOverride("separation", 14);
        // The separator's line colour comes from the theme and is applied in _Notification.
        column.AddChild(_leaveGap);
        LeaveButton = new Button
        {
            Name = "Leave", Text = text.Get("ui.party.leave"), ThemeTypeVariation = "SecondaryButton"
        };
        LeaveButton.Pressed += model.Leave;
        column.AddChild(LeaveButton);
        column.AddChild(_note);

        _model.Changed += Sync;
        Sync();
        // The window's minimum size follows the column's as rows and wrapped lines change.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        column.MinimumSizeChanged +=
            () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    public override string Title => _text.Get("ui.party.title");

    public override void _Notification(int what)
    {
        base._Notification(what);
        // _leaveGap is assigned partway through the constructor, so a notification arriving before
        // then finds it null. Without a Tokens line colour, the separator keeps its theme style.
        if (what is not ((int)NotificationEnterTree or (int)NotificationThemeChanged)
            || _leaveGap == null || !HasThemeColor("line", "Tokens"))
        {
            return;
        }

        // A fresh stylebox on each theme change lets the line follow the new theme's colour.
        _leaveGap.AddThemeStyleboxOverride("separator", new StyleBoxLine
        {
            Color = GetThemeColor("line", "Tokens"),
            Thickness = 1
        });
    }

    public override void OnShown()
    {
        base.OnShown();
        _shown = true;
        // Deferred, so the buttons are visible in the tree when FocusFirst checks them.
        CallDeferred(MethodName.FocusFirst);
    }

    public override void OnClosed()
    {
        _shown = false;
        // Once closed, the window no longer follows the model, and the model's inspected member is
        // cleared so the card does not outlive the window.
        _model.Changed -= Sync;
        _model.ClearInspect();
        base.OnClosed();
    }

    /// <summary>
    ///     Gives focus to the first visible, enabled button, so the window can be driven from
    ///     the keyboard.
    /// </summary>
    public void FocusFirst()
    {
        // Accept comes first, so a pending invite takes focus ahead of the ready check, invite,
        // leave and member buttons.
        foreach (var candidate in new[] { AcceptButton, ReadyCheckButton, InviteButton, LeaveButton }
                     .Concat(_actions.FindChildren("*", "Button").OfType<Button>()))
        {
            if (candidate.IsVisibleInTree() && !candidate.Disabled)
            {
                candidate.GrabFocus();
                return;
            }
        }
    }

    /// <summary>
    ///     Refill from the model; runs on every change the model raises.
    /// </summary>
    private void Sync()
    {
        _invite.Visible = _model.Invite is not null;
        if (_model.Invite is { } invite)
        {
            _inviteLine.Text = _text.Get("ui.party.invite_from", invite.From, invite.Members);
        }

        ReadyCheckButton.Visible = _model.Source.HasReadyCheck;
        ReadyCheckButton.Disabled = !_model.CanStartReadyCheck;
        // While an invite is pending, the ready check steps back to the secondary style.
        ReadyCheckButton.ThemeTypeVariation = _model.Invite is null ? "" : "SecondaryButton";
        LeaveButton.Visible = _model.CanLeave;
        _leaveGap.Visible = _model.CanLeave;
        InviteButton.Visible = _model.CanInvite;
        // One line explains missing actions: alone outside a party, leader-only for a member
        // who can't start the ready check.
        _note.Text = !_model.InParty
            ? _text.Get("ui.party.alone")
            : _model.Source.HasReadyCheck && !_model.SelfIsLeader
                ? _text.Get("ui.party.leader_only")
                : "";
        // An empty note is hidden so it takes no space.
        _note.Visible = _note.Text.Length > 0;
        SyncActions();
        // SyncGear stays first in this condition so it runs on every refill; the short-circuit
        // then skips the fallback focus when the card has already moved focus.
        if (!SyncGear() && _shown && IsInsideTree() && GetViewport().GuiGetFocusOwner() == null)
        {
            // Nothing holds focus after the refill, so the first reachable button takes it on
            // the next frame, once rebuilt rows are in the tree.
            CallDeferred(MethodName.FocusFirst);
        }
    }

    public string GearText() => _gear.StateText();

    /// <summary>
    ///     Shows or hides the inspect card as the model's inspected view changes, and moves
    ///     focus to the card's Done button or back to the member's Inspect button. Returns
    ///     whether it moved focus.
    /// </summary>
    private bool SyncGear()
    {
        var view = _model.Inspected;
        // An unchanged view leaves the card and focus alone and reports no focus move.
        if (view == _inspected)
        {
            return false;
        }

        // The previous view is kept to find the Inspect button of the member whose card closed.
        var previous = _inspected;
        _inspected = view;
        _gear.Visible = view != null;
        if (view == null)
        {
            // Return focus to the Inspect button of the member whose card closed.
            if (_shown && previous != null
                && _actions.FindChild("Member_" + previous.MemberId, false, false)
                    ?.GetNodeOrNull<Button>("Inspect") is { } inspect)
            {
                // Deferred, so focus is taken after the rows rebuilt in this refill are laid out.
                inspect.CallDeferred(Control.MethodName.GrabFocus);
                return true;
            }

            return false;
        }

        _gear.Fill(view);
        // While the window is hidden, the card is filled but focus is left alone.
        if (!_shown)
        {
            return false;
        }

        GearDoneButton.CallDeferred(Control.MethodName.GrabFocus);
        return true;
    }

    /// <summary>
    ///     One line per member with its status and, for others, Inspect and (as leader) Promote
    ///     and Kick. The lines are rebuilt only when membership, names, online state or
    ///     leadership change; otherwise each row is refilled in place.
    /// </summary>
    private void SyncActions()
    {
        var leader = _model.SelfIsLeader;
        var rows = _model.Rows().ToArray();
        // The key covers everything that decides which buttons a line has.
        var key = leader + "|" + string.Join('|',
            rows.Select(r => r.Id + ":" + r.Name + ":" + r.Online + ":" + r.Leader));
        if (key == _actionsKey)
        {
            foreach (var row in rows)
            {
                // Refilling in place keeps the existing buttons, so focus on them survives the
                // change.
                _actions.FindChild("Member_" + row.Id, false, false)
                    ?.GetNodeOrNull<PartyMemberRow>("Frame")?.Fill(row);
            }

            return;
        }

        _actionsKey = key;
        foreach (var child in _actions.GetChildren())
        {
            // RemoveChild before QueueFree, so the old line leaves the tree at once. Otherwise the
            // new line reusing the name "Member_<id>" would collide with the dying node until the
            // end of the frame, and FindChild could return the old one.
            _actions.RemoveChild(child);
            child.QueueFree();
        }

        foreach (var row in rows)
        {
            // Status and actions share one line so the window grows by rows, not twice the rows.
            var line = new HBoxContainer { Name = "Member_" + row.Id };
            line.AddThemeConstantOverride("separation", 6);
            line.AddChild(new PartyMemberRow(row, _text, NameWidth)
            {
                Name = "Frame", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
            });
            _actions.AddChild(line);
            // Your own line shows status only and gets no action buttons.
            if (row.IsSelf)
            {
                continue;
            }

            // The id is copied into a local for the button closures.
            var id = row.Id;
            var inspect = MemberButton("Inspect", "ui.party.inspect",
                () => _model.Inspect(id));
            // An offline member can't be inspected.
            inspect.Disabled = !row.Online;
            line.AddChild(inspect);
            if (leader)
            {
                line.AddChild(MemberButton("Promote", "ui.party.promote",
                    () => _model.Promote(id)));
                line.AddChild(MemberButton("Kick", "ui.party.kick",
                    () => _model.Kick(id)));
            }
        }

        // An empty roster hides the container so it leaves no gap in the column.
        _actions.Visible = rows.Length > 0;
    }

    private Button MemberButton(string name, string key, System.Action pressed)
    {
        var button = new Button
        {
            Name = name,
            Text = _text.Get(key),
            ThemeTypeVariation = "SecondaryButton",
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
        };
        button.Pressed += pressed;
        return button;
    }
}
