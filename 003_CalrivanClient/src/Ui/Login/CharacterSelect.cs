using System;
using System.Collections.Generic;
using Godot;

using Calrivan.ClientCore;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Login;

/// <summary>Your characters: pick one, enter the world with it, or make room with a new one of
/// your own.</summary>
public partial class CharacterSelect : MenuPanel
{
    /// <summary>The title, and the panel's accessible name.</summary>
    public const string TitleText = "Your characters";

    /// <summary>The line that starts making a new character.</summary>
    public const string CreateText = "+ Create a character";

    /// <summary>How full the list is, by format argument: the count, then the cap.</summary>
    public const string Places = "{0} of {1} places used";

    /// <summary>The confirm button's label.</summary>
    public const string Enter = "Enter the world";

    /// <summary>The delete button's label, also the delete keyboard's submit label.</summary>
    public const string DeleteText = "Delete";

    /// <summary>The confirm step's prompt, by argument: the character's name.</summary>
    public const string TypeToDelete = "Type {0} to delete.";

    /// <summary>The confirm step's button, by argument: the character's name.</summary>
    public const string DeleteNamed = "Delete {0}";

    /// <summary>Backing out of deleting.</summary>
    public const string Keep = "Keep";

    /// <summary>The status line while entering, by argument: the name. Held until the server
    /// answers, so a slow answer reads as joining and not as a frozen lobby.</summary>
    public const string Entering = "Entering the world as {0}";

    /// <summary>The detail's look line, by argument: build, outfit, skin, hair, then freckles.
    /// Names, not codes, because the codes mean nothing to the person choosing.</summary>
    public const string LookLine = "{0} build, {1}, {2} skin, {3} hair{4}";

    /// <summary>A refused change, by argument: the server's own string.</summary>
    public const string Refused = "The server said no ({0}).";

    /// <summary>An empty list, which every account has until it makes one.</summary>
    public const string Empty = "No characters yet.";

    private readonly MenuStrings _text;
    private readonly VBoxContainer _list;
    private readonly Button _create;
    private readonly Label _places;
    private readonly Label _detail;
    private readonly Label _status;
    private readonly Label _deleteLine;
    private readonly VBoxContainer _deleteBox;
    private readonly LineEdit _deleteName;
    private readonly Button _deleteGo;
    private int _chosen;
    private bool _busy;
    private readonly List<Button> _rows = new();
    private CharacterSummary[] _characters = Array.Empty<CharacterSummary>();

    public CharacterSelect(MenuStrings text) : base("CharacterSelect", text.Get(TitleText))
    {
        _text = text;
        WidthSteps = 16;

        _list = new VBoxContainer { Name = "List" };
        Body.AddChild(_list);

        _create = new Button { Name = "Create", Text = text.Get(CreateText), ThemeTypeVariation = "SecondaryButton" };
        // The line stays visible while busy, so the press itself is refused.
        _create.Pressed += () => { if (!_busy) CreatePressed?.Invoke(); };
        Body.AddChild(_create);

        _places = AddText("Places", "");
        _places.FocusMode = FocusModeEnum.All;
        _detail = AddText("Detail", "");

        _deleteBox = new VBoxContainer { Name = "DeleteBox", Visible = false };
        _deleteLine = new Label { Name = "DeleteLine" };
        _deleteBox.AddChild(_deleteLine);
        _deleteName = new LineEdit { Name = "DeleteName", MaxLength = 16 };
        _deleteName.TextChanged += _ => SyncDelete();
        _deleteBox.AddChild(_deleteName);

        // The keyboard writes into the name field this step reads.
        DeleteKeyboard = new PadKeyboard("DeleteKeyboard", "abcdefghijklmnopqrstuvwxyzåäöéü-", _deleteName,
            _ => SyncDelete(), names: true, text.Get(DeleteText), text.Get("Space"));
        _deleteBox.AddChild(DeleteKeyboard);
        HBoxContainer choice = new HBoxContainer { Name = "DeleteButtons" };
        Button keep = new Button { Name = Keep, Text = text.Get(Keep), ThemeTypeVariation = "SecondaryButton" };
        keep.Pressed += () => ShowDelete(false);
        choice.AddChild(keep);
        _deleteGo = new Button { Name = "DeleteGo" };
        _deleteGo.Pressed += ConfirmDelete;
        choice.AddChild(_deleteGo);
        _deleteBox.AddChild(choice);
        Body.AddChild(_deleteBox);

        _status = AddText("Status", "");
        _status.FocusMode = FocusModeEnum.All;
        DeleteButton = AddButton("Delete", text.Get(DeleteText), () => ShowDelete(true));
        EnterButton = AddButton("Enter", text.Get(Enter), ConfirmEnter);

        Sync();
    }

    /// <summary>The on-screen keyboard for typing the name of the character to delete.</summary>
    public PadKeyboard DeleteKeyboard { get; }

    public Button EnterButton { get; }
    public Button DeleteButton { get; }

    /// <summary>Called with the id of the character to enter.</summary>
    public event Action<ulong>? EnterPressed;
    public event Action? CreatePressed;
    /// <summary>Called with the id to delete and the name typed, which the server checks again.</summary>
    public event Action<ulong, string>? DeletePressed;

    /// <summary>Set the list from a reply. An error is shown; a refused reply with no characters
    /// leaves the list as it was, unless it answers a delete.</summary>
    public void Show(CharacterReplyPacket reply)
    {
        // Any reply ends the wait, so Enter and Delete come back on in the Sync that
        // follows.
        _busy = false;
        _status.Text = reply.Code.Length > 0 ? _text.Get(Refused, reply.Code) : "";
        // A refused create or enter carries no list, so the old list stays and only the status and
        // buttons change.
        if (reply.Code.Length > 0 && reply.Characters.Length == 0 && reply.Op != CharacterOp.Delete)
        {
            Sync();
            return;
        }

        // Remember the chosen id so the choice can follow its character into the new array; 0
        // stands for no choice.
        ulong keep = _chosen < _characters.Length ? _characters[_chosen].Id : 0;
        if (reply.Op == CharacterOp.Create && reply.Code.Length == 0)
        {
            keep = 0; // The new one is at the end, whatever was chosen.
        }

        _characters = reply.Characters;
        // FindIndex gives -1 when the id is gone, such as after its delete, and Max turns that
        // into the first row. With an empty list this leaves 0 against a length of 0, which every
        // reader of _chosen checks for.
        _chosen = Math.Max(0, Array.FindIndex(_characters, c => c.Id == keep));
        if (keep == 0 && reply.Op == CharacterOp.Create && _characters.Length > 0)
        {
            _chosen = _characters.Length - 1;
        }

        // Hides the confirm step and clears any half-typed name.
        ShowDelete(false);
        Rebuild();
    }

    /// <summary>Say something without touching the list, for the answers test.</summary>
    public void ShowStatus(string line) => _status.Text = line;

    /// <summary>One line of what is on screen, for the answers test.</summary>
    public string StateText() =>
        $"n={_characters.Length} chosen={(_chosen < _characters.Length ? _characters[_chosen].Look.Name : "")} " +
        $"places='{_places.Text}' status='{_status.Text}' delete={(_deleteBox.Visible ? 1 : 0)}";

    /// <summary>Enter the chosen character without grabbing for a pad, for the answers test.</summary>
    public void EnterChosen() => ConfirmEnter();

    private void Rebuild()
    {
        foreach (Button old in _rows)
        {
            // QueueFree frees at the end of the frame, so the old rows linger until then, but they
            // are already out of _rows.
            old.QueueFree();
        }
        _rows.Clear();

        // A fresh group each time, so at most one row is pressed.
        ButtonGroup group = new();
        for (int i = 0; i < _characters.Length; i++)
        {
            // Each handler needs its own copy; the loop variable would otherwise be shared.
            int index = i;
            Button row = new()
            {
                Name = $"Char{i}",
                Text = _characters[i].Look.Name,
                ToggleMode = true,
                ButtonGroup = group,
                ThemeTypeVariation = "SecondaryButton",
                Alignment = HorizontalAlignment.Left,
            };
            row.Toggled += on =>
            {
                // The group un-toggles the previous row; that off signal is ignored.
                if (on)
                {
                    _chosen = index;
                    ShowDelete(false);
                    Sync();
                }
            };
            // Moving focus onto a row chooses it, so a pad picks a character by moving alone.
            row.FocusEntered += () => row.ButtonPressed = true;
            _list.AddChild(row);
            _rows.Add(row);
        }
        Sync();
        FocusDefault();
    }

    /// <summary>Focus the Enter button when there is a character to enter, else the create line.
    /// Deferred, and skipped if the control has left the tree by then.</summary>
    public void FocusDefault()
    {
        // Enter first, then create. With neither, such as while busy with four characters, focus
        // is left where it is.
        Control? focus = !EnterButton.Disabled ? EnterButton : _create.Visible ? _create : null;
        if (focus is null)
        {
            return;
        }
        Callable.From(() =>
        {
            // The deferred call can run after the control was freed or removed.
            if (GodotObject.IsInstanceValid(focus) && focus.IsInsideTree())
            {
                focus.GrabFocus();
            }
        }).CallDeferred();
    }

    private void Sync()
    {
        for (int i = 0; i < _rows.Count; i++)
        {
            // Without signals, so this cannot re-enter the Toggled handler and Sync again.
            _rows[i].SetPressedNoSignal(i == _chosen);
        }

        int count = _characters.Length;
        // Four is the cap. Creating is hidden when full and shown again after a delete.
        _create.Visible = count < 4;
        // For example, two characters reads "2 of 4 places used".
        _places.Text = _text.Get(Places, count, 4);
        // Needs _chosen in range whenever count is above zero.
        _detail.Text = count == 0 ? _text.Get(Empty) : Describe(_characters[_chosen].Look);
        EnterButton.Disabled = _busy || count == 0;
        DeleteButton.Disabled = _busy || count == 0;
    }

    private string Describe(Appearance a) => _text.Get(
        LookLine,
        Label(LookChoice.BuildNames, a.Build),
        Label(LookChoice.OutfitNames, a.Outfit),
        Label(LookChoice.SkinNames, a.Skin),
        Label(LookChoice.HairNames, a.Hair),
        a.Freckles != 0 ? ", freckles" : "");

    /// <summary>
    /// An appearance code past the end of the name table shows "?" and does not throw.
    /// </summary>
    private static string Label(string[] names, byte i) => i < names.Length ? names[i] : "?";

    private void ConfirmEnter()
    {
        // The disabled check covers busy and empty lists, and this is also reached through
        // EnterChosen without the button.
        if (EnterButton.Disabled || _chosen >= _characters.Length)
        {
            return;
        }
        // Busy is set before the event, so another press is ignored until a reply clears it in
        // Show.
        _busy = true;
        Sync();
        _status.Text = _text.Get(Entering, _characters[_chosen].Look.Name);
        EnterPressed?.Invoke(_characters[_chosen].Id);
    }

    private void ShowDelete(bool show)
    {
        // With nothing chosen, a request to open is dropped.
        if (show && _chosen >= _characters.Length)
        {
            return;
        }
        _deleteBox.Visible = show;
        _deleteName.Text = "";
        if (show)
        {
            string name = _characters[_chosen].Look.Name;
            _deleteLine.Text = _text.Get(TypeToDelete, name);
            _deleteGo.Text = _text.Get(DeleteNamed, name);
            SyncDelete();
            // Focus goes to the on-screen keyboard, so a pad can type the name.
            DeleteKeyboard.FocusFirst();
        }
    }

    /// <summary>The confirm button turns on when the field says the chosen name, which is just to
    /// stop a mistyped delete; the server checks the same string either way.</summary>
    private void SyncDelete() => _deleteGo.Disabled =
        _chosen >= _characters.Length || _deleteName.Text != _characters[_chosen].Look.Name;

    private void ConfirmDelete()
    {
        // Checked again at press time, since the choice or the text may have changed since the
        // last sync.
        SyncDelete();
        if (_deleteGo.Disabled)
        {
            return;
        }
        _busy = true;
        Sync();
        // The typed name equals the chosen name here, because the disabled check above stopped
        // every other string.
        DeletePressed?.Invoke(_characters[_chosen].Id, _deleteName.Text);
    }
}
