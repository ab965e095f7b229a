namespace Calrivan.World.Ports;

/// <summary>
/// The named world persistence sections.
/// </summary>
public static class WorldSectionIds
{
    /// <summary>
    /// Each id names one section, so a number must never be shared between sections.
    /// </summary>
    public const ushort Market = 1;
    public const ushort FishRecords = 2;
}
