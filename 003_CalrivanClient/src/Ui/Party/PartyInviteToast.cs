using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.Ui.Party;

/// <summary>"X would like you to party", with accept and decline. Shown while the model holds an
/// invite.</summary>
public partial class PartyInviteToast : PanelContainer
{
    readonly PartyViewModel _model;
    readonly ILocalizer _text;
    readonly Label _line;
    UiTheme? _theme;
    readonly Label? _hint;
    readonly Button[]? _buttons;

    public PartyInviteToast(PartyViewModel model, ILocalizer text, ISettingsStore? settings = null)
    {
        _line = new Label { Name = "Line" };
        _model = model;
        _text = text;
        Name = "PartyInviteToast";
        // The toast takes clicks itself, so presses on it do not pass to what lies beneath.
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsPreset(LayoutPreset.CenterTop);
        GrowHorizontal = GrowDirection.Both;
        // Clear of the bar at the top while leaving the middle of the screen to the fight.
        Position = new Vector2(0f, 16f);
        ThemeTypeVariation = "Toast";
        _theme = new UiTheme(this, settings);

        var column = new VBoxContainer { Name = "Column" };
        column.AddThemeConstantOverride("separation", 6);
        AddChild(column);
        column.AddChild(_line);

        _hint = new Label
        {
            Name = "PadHint",
            Text = text.Get("ui.party.invite_pad"),
            ThemeTypeVariation = "LabelMuted",
        };
        column.AddChild(_hint);

        var actions = new HBoxContainer
        {
            Name = "Buttons",
            Alignment = BoxContainer.AlignmentMode.End,
        };
        actions.AddThemeConstantOverride("separation", 8);
        column.AddChild(actions);

        // The tokens are read from above this panel, out of our own theme's reach, so their height
        // lands later in _Notification rather than here.
        var decline = new Button
        {
            Name = "Decline",
            Text = text.Get("ui.party.decline"),
            FocusMode = FocusModeEnum.None,
            ThemeTypeVariation = "SecondaryButton",
        };
        var accept = new Button
        {
            Name = "Accept",
            Text = text.Get("ui.party.accept"),
            FocusMode = FocusModeEnum.None,
        };
        decline.Pressed += () => _model.AnswerInvite(accept: false);
        accept.Pressed += () => _model.AnswerInvite(accept: true);
        actions.AddChild(decline);
        actions.AddChild(accept);
        // Both, so each takes the token height.
        _buttons = [decline, accept];

        // This is paired with the removal in _ExitTree. Calling Sync straight away makes the first
        // visibility match whatever invite the model already holds.
        _model.Changed += Sync;
        Sync();
    }

    /// <summary>The tokens are read from this panel's own theme, which resolves from above it.
    /// The readings are taken on the theme changing and on the tree entering, since nothing
    /// depends on them before that.</summary>
    public override void _Notification(int what)
    {
        if (what != NotificationThemeChanged && what != NotificationEnterTree)
        {
            return;
        }
        if (_hint is null || _buttons is null)
        {
            // The node had not been built when its own notifications arrived.
            return;
        }
        // Without the token, the buttons keep their default height.
        if (!HasThemeConstant("control_height", "Tokens"))
        {
            return;
        }
        // The hint takes the panel's default font size in place of whatever size its variation
        // sets.
        _hint.AddThemeFontSizeOverride("font_size", GetThemeDefaultFontSize());
        var minHeight = new UiTokens(this).ControlHeight(false);
        foreach (var button in _buttons)
        {
            button.CustomMinimumSize = new Vector2(0f, minHeight);
        }
    }

    public override void _ExitTree()
    {
        _model.Changed -= Sync;
        _theme?.Dispose();
        // Clearing the field means a later exit does not dispose the theme a second time.
        _theme = null;
    }

    /// <summary>How the toast reads, for the probe.</summary>
    public string StateText()
    {
        // "hidden" covers both an invite-less model and a toast hidden by other means.
        if (!Visible || _model.Invite is not { } invite)
        {
            return "hidden";
        }
        return "invite=" + invite.From;
    }

    void Sync()
    {
        // Clearing the invite hides the toast. The line keeps its last text until the next invite
        // replaces it.
        Visible = _model.Invite is not null;
        if (_model.Invite is { } invite)
        {
            _line.Text = _text.Get("ui.party.invite_from", invite.From, invite.Members);
        }
    }
}
