namespace Calrivan.World.Ports;

/// <summary>
/// An action's kind. Last points at the newest value.
/// </summary>
public enum WorkKind : byte
{
    None = 0,
    Chop = 1,
    Forage = 2,
    Craft = 3,
    Cook = 4,
    Kindle = 5,
    Talk = 6,
    Eat = 7,
    Rune = 8,
    Mine = 9,
    Fish = 10,
    FishReel = 11,
    /// <summary>
    /// Last aliases FishReel; point it at any newly added value.
    /// </summary>
    Last = FishReel,
}

/// <summary>
/// What ended a job. Running is the started, unfinished state.
/// </summary>
public enum WorkOutcome : byte
{
    /// <summary>
    /// Running is 0, so a zeroed outcome reads as still running.
    /// </summary>
    Running = 0, Done = 1, Cracked = 2,
    Stopped = 3, Batch = 4, Last = Batch,
}
