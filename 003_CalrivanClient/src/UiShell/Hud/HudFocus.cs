using Godot;

namespace Calrivan.Client.UiShell.Hud;

/// <summary>
/// Keeps the keyboard cursor off the HUD bar after pointer use.
///
/// Godot leaves a pointed-at control focused, so after the cursor strays
/// onto a HUD button the Space key can click the bar. Focus is released
/// once the mouse button or touch is let go.
/// </summary>
public static class HudFocus
{
    /// <summary>
    /// Focus is dropped only on a mouse button or touch release. Key presses never drop it, so
    /// keyboard focus reached by other means stays.
    /// </summary>
    public static void DropAfterPointer(BaseButton button)
    {
        button.GuiInput += input =>
        {
            var released = input is InputEventMouseButton { Pressed: false }
                or InputEventScreenTouch { Pressed: false };
            // Deferred, so the button finishes handling this release (the click fires on it)
            // before it gives up focus.
            if (released)
                button.CallDeferred(Control.MethodName.ReleaseFocus);
        };
    }
}
