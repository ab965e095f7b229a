namespace Calrivan.Client.Ui.HudMenu;

/// <summary>
/// One entry in the always-on world menu.
/// </summary>
public sealed record HudMenuEntry(
    string Name,
    string ActionId,
    string Icon,
    string Title,
    string Line)
{
}
