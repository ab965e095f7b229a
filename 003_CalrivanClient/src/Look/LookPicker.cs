/*
 * Edits a character look held as one immutable LookChoice value: rows of toggle buttons for build,
 * outfit, skin and hair, a freckles toggle and a nickname field all hand a modified copy to
 * Change. Change stores it and calls Sync, which writes Look back into every control, refreshes
 * the hints and summary and sets whether the confirm button is enabled. Confirm cleans the
 * nickname and raises Confirmed with the final look. ShowServer sets the joining and problem flags
 * that Sync and StyleServer read, so the server line and button follow the connection.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.UiShell.Menus;
using Calrivan.ClientCore;

namespace Calrivan.Client.Look;

/// <summary>
/// Build, outfit, skin, hair, freckles and nickname of a character: chosen
/// before joining, when creating a character, or to change the look later.
/// </summary>
public partial class LookPicker : MenuPanel
{
    readonly MenuStrings _text;
    readonly bool _beforeJoin;
    CheckButton _freckles;
    LineEdit _nickname;
    Label _nicknameHint;
    Label _summary;
    Label? _server;
    /// <summary>
    /// True only while Sync writes the controls, so any change handler fired by those writes is
    /// ignored in Change.
    /// </summary>
    bool _syncing;

    public const string CreateTitle = "Create a character";
    public const string NameLabel = "Name";
    public const string NameHint = "Unique in this world: letters, at most one space or hyphen.";
    public const string NameNeeded = "Give your character a name.";
    public const string CreateText = "Create";
    public const string CancelText = "Cancel";

    /// <summary>
    /// Set by ShowServer: joining keeps the confirm button disabled, and a problem restyles the
    /// server line.
    /// </summary>
    bool _joining;
    bool _problem;

    public LookPicker(MenuStrings text, LookChoice initial, bool beforeJoin, bool create = false)
        : base(create ? "CharacterCreate" : "LookPicker",
               text.Get(create ? "Create a character" : beforeJoin ? "Choose your look" : "Change look"))
    {
        // Creating a character never counts as before joining, so the server line and the Join
        // text are left out even when beforeJoin is passed.
        _text = text; _beforeJoin = beforeJoin && !create; Create = create; Look = initial;
        WidthSteps = 14;

        AddRow("Build", "Build", LookChoice.BuildNames, LookChoice.Builds);
        AddRow("Outfit", "Outfit", LookChoice.OutfitNames, LookChoice.Outfits, OutfitColours);
        AddRow("Skin", "Skin", LookChoice.SkinNames, LookChoice.Skins, SkinColours);
        AddRow("Hair", "Hair", LookChoice.HairNames, LookChoice.Hairs, HairColours);

        _freckles = new CheckButton { Name = "Freckles", Text = text.Get("Freckles") };
        _freckles.Toggled += on => Change(Look with { Freckles = on }); Body.AddChild(_freckles);

        Body.AddChild(new Label { Text = text.Get(create ? NameLabel : "Nickname"), ThemeTypeVariation = "LabelMuted" });
        // MaxLength caps what can be typed; whether the name is acceptable is decided by
        // LookChoice.CleanNickname in Sync.
        _nickname = new LineEdit { Name = "Nickname", MaxLength = 16,
            PlaceholderText = text.Get("No name") };
        _nickname.TextChanged += value => Change(Look with { Nickname = value });
        // Pressing Enter takes the same path as the confirm button, with the same checks.
        _nickname.TextSubmitted += _ => Confirm();
        Body.AddChild(_nickname);
        NameSlot = new VBoxContainer { Name = "NameSlot" };
        Body.AddChild(NameSlot);
        _nicknameHint = AddText("NicknameHint", "");
        _summary = AddText("Summary", "");
        // Only before joining: which server is being joined, and how that went.
        if (_beforeJoin) _server = AddText("Server", "", false);

        // A reroll's nickname stays regardless of the randomised parts: the
        // name belongs here, the look rolls.
        AddButton("Randomise", text.Get("Randomise"), () =>
        { Change(Look.Randomised(_random) with { Nickname = Look.Nickname }); });
        // The cancel button exists only when creating, and it just raises Cancelled.
        if (create) AddButton(CancelText, text.Get(CancelText), () => Cancelled?.Invoke());
        ConfirmButton = AddButton(create ? CreateText : "Join",
            text.Get(create ? CreateText : _beforeJoin ? "Join" : "Apply"), Confirm, primary: true);
        // Runs once so the pressed buttons, hints and confirm state match the initial look before
        // the panel is shown.
        Sync();
    }

    public bool BeforeJoin => _beforeJoin;
    public bool Create { get; }
    public Godot.VBoxContainer NameSlot { get; }

    public event System.Action? Cancelled;
    public LookChoice Look { get; private set; }
    public Godot.Button ConfirmButton { get; }
    public LineEdit NicknameField => _nickname;
    /// <summary>
    /// Takes the same path as typing into the field; Sync then copies the text into the field.
    /// </summary>
    public void NicknameTyped(string text) => Change(Look with { Nickname = text });
    public event System.Action<LookChoice>? Confirmed;
    public void Join() => Confirm();
    /// The whole picker on one line: the values, the nickname state, the
    /// confirm button and the server line.
    public string StateText() => $"look={Look.Format()} nickname='{Look.Nickname}' valid={Look.IsValid} join='{ConfirmButton.Text}' disabled={ConfirmButton.Disabled} server='{_server?.Text}'";

    /// What is happening with the connection: joining, refused, unreachable,
    /// lost or kicked. Joining disables the button; after a failure it reads
    /// Try again or Reconnect.
    public void ShowServer(string address, ServerLine line, string reason = "")
    {
        // Without a server line the call does nothing, and the button text stays as built.
        if (_server == null) return;
        // {0} is the address and {1} the reason; any other line value falls back to the plain
        // server label.
        _server.Text = _text.Get(
            line == ServerLine.Joining ? "Joining {0}..." :
            line == ServerLine.Refused ? "{0} refused this client, {1}. Run the same build on both, then press Try again." :
            line == ServerLine.Unreachable ? "No answer from {0}. Check that the server is running and the address is right, then press Try again." :
            line == ServerLine.Lost ? "You have been disconnected from {0}: the server stopped or the connection was lost. Press Reconnect to join again." :
            line == ServerLine.Kicked ? "You have been disconnected from {0}: {1}. Press Reconnect to join again." :
            "Server {0}", address, reason);
        // For example Unreachable reads Try again and Kicked reads Reconnect; Joining reads Join
        // but stays disabled through the joining flag in Sync.
        ConfirmButton.Text = _text.Get(line == ServerLine.Unreachable || line == ServerLine.Refused ? "Try again"
            : line == ServerLine.Lost || line == ServerLine.Kicked ? "Reconnect" : "Join");
        _joining = line == ServerLine.Joining;
        // Any other line clears both flags.
        _problem = line is ServerLine.Refused or ServerLine.Unreachable or ServerLine.Lost or ServerLine.Kicked;
        StyleServer();
        Sync();
    }

    void StyleServer()
    {
        if (_server == null) return;
        _server.ThemeTypeVariation = _problem ? "Heading" : "";
        // Without the bad colour token the override is removed, so only the heading style marks
        // the problem.
        if (_problem && HasThemeColor("bad", "Tokens"))
        {
            _server.AddThemeColorOverride("font_color", GetThemeColor("bad", "Tokens"));
            return;
        }
        _server.RemoveThemeColorOverride("font_color");
    }

    /// <summary>
    /// True only when the variable is exactly "1".
    /// </summary>
    public static bool ShowLookArgument => OS.GetEnvironment("HG_DEV") == "1";
    public string LookArgumentText => _summary.Text;

    #region Controls
    const byte GingerHair = 4;   // the hair that brings freckles with it
    readonly Dictionary<string, Button[]> _rows = new();
    readonly System.Random _random = new();

    /// <summary>
    /// Colours match choices by index; a row with more choices than colours gets no swatch for the
    /// extra ones.
    /// </summary>
    static readonly string[] SkinColours = { "e3b28c", "c08a62", "8a5a3c" };
    static readonly string[] HairColours = { "5c3b25", "2e2620", "6b2c22", "c9a25e", "8a4a2a" };
    static readonly string[] OutfitColours = { "4f6a8f", "a64a3a" };

    void AddRow(string field, string label, string[] names, int count, string[]? colours = null)
    {
        Body.AddChild(new Label { Text = _text.Get(label), ThemeTypeVariation = "LabelMuted" });
        var row = new HBoxContainer { Name = field };
        var group = new ButtonGroup();
        var buttons = new Button[count];
        for (int i = 0; i < count; i++)
        {
            // A fresh local per pass, so each button's handler keeps its own index.
            byte index = (byte)i;
            // Capitalises the first letter of the name, so every name needs at least one
            // character.
            var button = new Button { Name = field + i, Text = _text.Get(char.ToUpperInvariant(names[i][0]) + names[i][1..]),
                ToggleMode = true, ButtonGroup = group, ThemeTypeVariation = "SecondaryButton",
                SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill };
            if (colours != null && i < colours.Length) button.Icon = Swatch(colours[i]);
            // Only the button being turned on changes Look; the group's release of the previous
            // button reports false and is ignored.
            button.Toggled += on => { if (on) Change(With(field, index)); };
            row.AddChild(button);
            buttons[i] = button;
        }
        _rows[field] = buttons;
        Body.AddChild(row);
    }

    /// <summary>
    /// Any field other than Build, Outfit or Skin is treated as Hair.
    /// </summary>
    LookChoice With(string field, byte index) => field switch
    {
        "Build" => Look with { Build = index },
        "Outfit" => Look with { Outfit = index },
        "Skin" => Look with { Skin = index },
        // Switching to ginger hair turns the freckles on.
        _ => index == GingerHair && Look.Hair != GingerHair ? Look with { Hair = index, Freckles = true }
            : Look with { Hair = index },
    };

    /// <summary>
    /// The reverse of With; Sync uses it to find the button to press in each row.
    /// </summary>
    byte Index(string field) => field switch
    {
        "Build" => Look.Build, "Outfit" => Look.Outfit, "Skin" => Look.Skin, _ => Look.Hair,
    };

    void Change(LookChoice look)
    {
        // An equal look skips Sync.
        if (_syncing || look == Look) return;
        Look = look;
        Sync();
    }

    void Sync()
    {
        _syncing = true;
        foreach (var (field, buttons) in _rows)
        {
            int chosen = Index(field);
            // The button at the chosen index is pressed and all others released, without raising
            // Toggled.
            for (int i = 0; i < buttons.Length; i++) buttons[i].SetPressedNoSignal(i == chosen);
        }
        _freckles.SetPressedNoSignal(Look.Freckles);
        // Writes only when the text differs, such as after Randomise or the cleanup in Confirm.
        if (_nickname.Text != Look.Nickname) _nickname.Text = Look.Nickname;
        string? nickname = LookChoice.CleanNickname(Look.Nickname);
        // A null from CleanNickname means the name is not acceptable; an empty name is fine except
        // when creating, where "" gives the NameNeeded hint.
        bool nickOk = nickname != null && (!Create || nickname.Length > 0);
        _nicknameHint.Text = _text.Get(nickOk
            ? (Create ? NameHint : "Shown over your head this session; not unique, not saved.")
            : nickname == null ? "1 to 16 letters or digits, one space or hyphen in between."
            : NameNeeded);
        // A problem hint drops the muted style so it stands out.
        _nicknameHint.ThemeTypeVariation = nickOk ? "LabelMuted" : "";
        _summary.Text = _text.Get("Same as --look={0}", Look.Format());
        _summary.Visible = !Create && ShowLookArgument;
        // Disabled while joining, for an invalid look, or when creating without an acceptable
        // name.
        ConfirmButton.Disabled = _joining || !Look.IsValid || (Create && !nickOk);
        _syncing = false;
    }

    void Confirm()
    {
        if (ConfirmButton.Disabled || !Look.IsValid) return;
        // Creating requires a cleaned name that is not empty.
        if (Create && string.IsNullOrEmpty(LookChoice.CleanNickname(Look.Nickname))) return;
        // Listeners receive the cleaned nickname, with null stored as an empty string; Sync then
        // shows it in the field.
        Look = Look with { Nickname = LookChoice.CleanNickname(Look.Nickname) ?? "" };
        Sync();
        Confirmed?.Invoke(Look);
    }

    static ImageTexture Swatch(string hex)
    {
        // A 16 by 16 square of one colour, used as the button icon.
        var image = Image.CreateEmpty(16, 16, false, Image.Format.Rgba8);
        image.Fill(Godot.Color.FromHtml(hex));
        return ImageTexture.CreateFromImage(image);
    }
    #endregion
}
