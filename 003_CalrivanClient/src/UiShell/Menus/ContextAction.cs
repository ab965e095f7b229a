using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Menus;

/// One line of the menu. `Id` names the action; `Text` is what's drawn; `Run` is what Enter or
/// a click does.
public sealed record ContextAction(string Id, string Text, System.Action Run, bool Enabled = true);
