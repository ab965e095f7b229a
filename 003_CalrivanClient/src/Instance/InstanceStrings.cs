/*
 * Holds the English source text for instance names, floor and level labels, and the loading tips.
 */
namespace Calrivan.Client.Instance;

/// <summary>The instance HUD's extracted keys (ADR-011).</summary>
public static class InstanceStrings
{
    public const string Rootcellar = "Rootcellar";

    public const string SunkenMine = "Sunken Mine";

    public const string DrownedCrypt = "Drowned Crypt";

    public const string OpenWorld = "Tardale";

    /// <summary>
    /// Formatting with 2 and SunkenMine yields "Floor 2: Sunken Mine".
    /// </summary>
    public const string Floor = "Floor {0}: {1}";

    public const string Door = "Back at the door";

    public const string RunLevel = "Level {0}";

    public const string Unknown = "Somewhere below";

    /// <summary>The loading tips.</summary>
    public static readonly string[] Tips =
    [
        "Lanterns hold the roots back. A carried brand lights them again.",
        "Rest hearths are the safe places below. Light one before the next room.",
        "Every blow is shown before it lands. Watch, then dodge.",
        "Stay together: a party enters and leaves as one.",
    ];
}
