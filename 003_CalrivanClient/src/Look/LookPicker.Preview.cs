using System;
using Godot;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Theme;
using Calrivan.ClientCore;

namespace Calrivan.Client.Look;

public partial class LookPicker
{
    public override void _Notification(int what)
    {
        base._Notification(what);
        // The chosen-button and server colours come from theme tokens; restyle
        // on entering the tree and whenever the theme changes.
        if (what == NotificationThemeChanged || what == NotificationEnterTree) { StyleSelected(); StyleServer(); }
    }

    /// The chosen button of each row reads as chosen: an accent-soft fill and
    /// an accent border at least 2 wide on top of the pressed face.
    void StyleSelected()
    {
        // Before the tree or the token theme is available this returns early. The enter-tree
        // notification runs it again.
        if (!IsInsideTree() || !HasThemeConstant("space_1", "Tokens")) return;
        var tokens = new UiTokens(Body);
        foreach (var buttons in _rows.Values)
            foreach (var button in buttons)
                if (button.GetThemeStylebox("pressed", "SecondaryButton").Duplicate() is StyleBoxFlat pressed)
                {
                    pressed.BgColor = tokens.Colour("accent-soft");
                    pressed.BorderColor = tokens.Colour("accent");
                    // A thicker border is kept: a width of 1 becomes 2, and 3 stays 3.
                    pressed.SetBorderWidthAll(Math.Max(2, pressed.BorderWidthTop));
                    button.AddThemeStyleboxOverride("pressed", pressed);
                    // Hovering the chosen button keeps the same chosen face.
                    button.AddThemeStyleboxOverride("hover_pressed", pressed);
                }
    }

    public override void _Ready()
    {
        base._Ready();
        // Focus is taken once the tree has settled. The panel may have been freed by then.
        Callable.From(() => { if (GodotObject.IsInstanceValid(ConfirmButton) && ConfirmButton.IsInsideTree()) ConfirmButton.GrabFocus(); }).CallDeferred();
    }
}
