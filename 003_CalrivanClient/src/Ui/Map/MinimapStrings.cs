namespace Calrivan.Client.Ui.Map;

/// <summary>Authored strings of the minimap.</summary>
public static class MinimapStrings
{
    public const string ZoomIn = "Zoom in";

    public const string ZoomOut = "Zoom out";

    /// <summary><c>{0}</c> is the toggle key's display string.</summary>
    public const string Hidden = "Minimap hidden · {0} to show";

    public const string Shown = "Minimap shown";

    /// <summary>
    /// {0} is the floor; the format needs exactly one argument.
    /// </summary>
    public const string Floor = "Floor {0}";
}
