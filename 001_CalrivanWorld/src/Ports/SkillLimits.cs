/*
 * Sets the fixed bounds for gathering skills, nodes and drops, in the millimetres and milliseconds
 * that the names mark.
 */
namespace Calrivan.World.Ports;

/// <summary>The gathering skills' authored caps and limits on drops.</summary>
public static class SkillLimits
{
    public const int MaxLevel = 30;
    public const int MaxSkills = 32;
    public const int MaxNodes = 1024;
    public const int ReachMm = 2500;
    public const int MinCharges = 1;
    public const int MaxCharges = 9;
    /// <summary>
    /// Respawn runs from 90 seconds to five minutes, and charges run from 1 to 9.
    /// </summary>
    public const int MinRespawnMs = 90000;
    public const int MaxRespawnMs = 300000;

    public const int IdleTimeoutMs = 6000;
    public const int MoveCancelMm = 300;
    public const int MaxDrops = 4;
}
