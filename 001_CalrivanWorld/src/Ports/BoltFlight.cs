/*
 * Converts bolt speeds from metres per second to millimetres per tick, and checks a speed against
 * the allowed range.
 */
namespace Calrivan.World.Ports;

public static class BoltFlight
{
    /// <summary>
    /// 10..60 m/s is 200..1200 mm per tick.
    /// </summary>
    public const int MinSpeedMps = 10;

    public const int MaxSpeedMps = 60;

    public const byte PierceAll = 255;

    /// <summary>
    /// Integer division: 25 m/s gives 25000 / 50 = 500 mm per tick.
    /// </summary>
    public static int MmPerTick(int speedMps) => speedMps * 1000 / 50;

    /// <summary>
    /// Both bounds are inclusive, so 10 and 60 pass.
    /// </summary>
    public static bool ValidSpeed(int speedMps)
        => speedMps is >= MinSpeedMps and <= MaxSpeedMps;
}
