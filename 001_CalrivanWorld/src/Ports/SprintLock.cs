namespace Calrivan.World.Ports;

/// <summary>
/// Where the sprint currently stands for one combatant.
/// </summary>
public enum SprintLock : byte
{
    /// <summary>
    /// None is 0, so a zeroed combatant reads as having no sprint lock.
    /// </summary>
    None = 0,
    Spent = 1,
    Released = 2
}
