namespace Calrivan.World.Ports;

/// <summary>Where an experience award comes from.</summary>
public enum XpSource : byte
{
    /// <summary>
    /// WildKill is 0, so a zeroed source reads as a wild kill.
    /// </summary>
    WildKill = 0,
    DungeonKill = 1,
    FloorClear = 2,
    BossClear = 3,
    Find = 4,
}
