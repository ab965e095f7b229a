using System;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Login;

/// <summary>
/// On-screen keyboard that types into a line edit. It starts visible only when the last
/// input came from a gamepad, shows itself on gamepad input and hides on other input,
/// moving focus between its keys and the target as it does.
/// </summary>
public partial class PadKeyboard : GridContainer
{
    public const string InviteKeys = "0123456789ABCDEFGHJKMNPQRSTVWXYZ-";
    public const string NameKeys = "abcdefghijklmnopqrstuvwxyzåäöéü-";
    readonly LineEdit _target;
    readonly Action<string> _changed;
    readonly bool _names, _space;

    public PadKeyboard(
        string name, string keys, LineEdit target, Action<string> changed,
        bool names, string deleteText, string spaceText = "", bool space = false)
    {
        Name = name;
        Keys = keys;
        _target = target;
        _changed = changed;
        _names = names;
        _space = names || space;
        // Eleven columns lay the 33 invite keys out in three full rows, so Delete starts a fourth.
        Columns = 11;
        Visible = ActiveInputTracker.Last == InputDevice.Gamepad;
        for (int i = 0; i < keys.Length; i++)
        {
            char c = keys[i];
            var key = new Button
            {
                Name = $"Key{i}",
                Text = c.ToString(),
                ThemeTypeVariation = "SecondaryButton",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            // c is declared inside the loop, so each handler keeps its own key's character.
            key.Pressed += () => Type(c);
            AddChild(key);
        }
        if (_space)
        {
            var spaceKey = new Button { Name = "Space", Text = spaceText, ThemeTypeVariation = "SecondaryButton" };
            spaceKey.Pressed += () => Type(' ');
            AddChild(spaceKey);
        }
        var delete = new Button { Name = "Delete", Text = deleteText, ThemeTypeVariation = "SecondaryButton" };
        delete.Pressed += Backspace;
        AddChild(delete);
    }

    /// <summary>
    /// Once the current frame is done, focuses the first key, or the target while the
    /// keyboard is hidden.
    /// </summary>
    public void FocusFirst() =>
        Callable.From(Focus).CallDeferred();

    void Focus()
    {
        // The call is deferred, so the keyboard may have been freed or taken out of the tree by
        // the time it runs.
        if (!IsInstanceValid(this) || !IsInsideTree()) return;
        // Delete is always added, so a child always exists; with no keys, Space or Delete takes
        // the focus.
        Control target = Visible && GetChildCount() > 0 ? (Control)GetChild(0) : _target;
        if (target.IsVisibleInTree()) target.GrabFocus();
    }

    public override void _Input(InputEvent @event)
    {
        InputDevice? last = ActiveInputTracker.Observe(@event);
        // Touch input, and events Observe returns null for, leave visibility as it is.
        if (last is null or InputDevice.Touch) return;
        bool gp = last == InputDevice.Gamepad;
        if (gp == Visible) return;

        // Move focus onto the keys when showing, and back to the target when hiding.
        Control focusOwner = GetViewport()?.GuiGetFocusOwner();
        Visible = gp;
        if (gp && ReferenceEquals(focusOwner, _target) && IsVisibleInTree())
        {
            Focus();
            // The event that revealed the keyboard is consumed so it does not also act on the key
            // just focused.
            GetViewport().SetInputAsHandled();
        }
        else if (!gp && focusOwner is not null && IsAncestorOf(focusOwner) && _target.IsVisibleInTree())
            _target.GrabFocus();
    }

    /// <summary>
    /// Space maps to Keys.Length, the index of the Space button added right after the keys;
    /// anything else not on the keyboard gives -1.
    /// </summary>
    public int KeyIndex(string c) =>
        c == " " && _space ? Keys.Length : Keys.IndexOf(c, StringComparison.OrdinalIgnoreCase);
    public string Keys { get; }

    void Type(char c)
    {
        string text = _target.Text;
        // A MaxLength of 0 means no limit. A full field ignores key presses.
        if (_target.MaxLength > 0 && text.Length >= _target.MaxLength) return;
        // Letters become upper case at the start and after a space or hyphen, so typing
        // "anna-lena" yields "Anna-Lena".
        if (_names && char.IsLetter(c) && (text.Length == 0 || text[^1] is ' ' or '-'))
            c = char.ToUpperInvariant(c);
        Set(text + c);
    }

    void Backspace()
    {
        if (_target.Text.Length > 0)
        {
            string text = _target.Text;
            Set(text[..^1]);
        }
    }

    void Set(string text)
    {
        _target.Text = text;
        _target.CaretColumn = text.Length;
        // Setting Text from code does not emit the line edit's text_changed signal, so listeners
        // hear of keyboard edits only through this callback.
        _changed(text);
    }
}
