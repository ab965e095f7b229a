/*
 * Holds fixed English labels for the Interface settings tab, covering minimap visibility, shape,
 * corner, size and zoom, visible monsters, and tips for new players.
 */
namespace Calrivan.Client.UiShell.Menus;

public static class InterfaceTabStrings
{
    public const string InterfaceTab = "Interface";

    public const string Minimap = "Minimap";

    public const string Show = "Show minimap";

    /// <summary>
    /// The hint contrasts the N key, which hides the minimap only until N is pressed again, with
    /// this setting, which turns it off for good.
    /// </summary>
    public const string ShowHint = "N hides it until you press N again; this turns it off for good.";

    public const string Shape = "Shape";

    public const string Round = "Round";

    public const string Square = "Square";

    public const string Corner = "Corner";

    public const string TopRight = "Top-right";

    public const string BottomRight = "Bottom-right";

    public const string Size = "Size";

    public const string Small = "Small";

    public const string Medium = "Medium";

    public const string Large = "Large";

    /// <summary>
    /// The zoom label expresses zoom as a count of cells across the minimap.
    /// </summary>
    public const string Zoom = "Zoom (cells across)";

    public const string Monsters = "Show monsters you can see";

    public const string NewPlayers = "New players";

    public const string Tips = "Show tips for new players";

    public const string ShowControls = "Show the controls card";

    public const string ResetTips = "Reset tips";
}
