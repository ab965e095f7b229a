namespace Calrivan.World.Ports;

/// <summary>
/// The stairs' authored limits: how many there are, the rise and pull clocks, the seat's
/// radius and the number of voters.
/// </summary>
public static class StairLimits
{
    public const int Stairs = 2;
    public const int MaxRiseTicks = 500;
    public const int MaxPullTicks = 6000;
    public const int MinRadiusMm = 500;
    public const int MaxRadiusMm = 4000;
    public const int MaxVoters = 8;
    /// <summary>
    /// Both sentinels are -1, one long and one int, and both sit below the non-negative limits
    /// above.
    /// </summary>
    public const long NotYet = -1;
    public const int None = -1;

    public const int MaxRouteEmbers = 10000;

    public const int MaxFreeRerolls = 3;
}
