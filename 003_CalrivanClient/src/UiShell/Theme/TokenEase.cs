/*
 * Three easing tokens; Enter is zero, so an unset value reads Enter.
 */
using Godot;

namespace Calrivan.Client.UiShell.Theme;

public enum TokenEase
{
    Enter,
    Exit,
    Move
}
