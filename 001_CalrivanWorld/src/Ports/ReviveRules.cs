namespace Calrivan.World.Ports;

/// <summary>
/// The revive channel's numbers. MoveToleranceMm absorbs the integer slop where a fighter
/// shuffles right at the edge of range.
/// </summary>
public static class ReviveRules
{
    public const int RangeMm = 1500;
    public const int ChannelTicks = 250;
    public const int MoveToleranceMm = 100;
    /// <summary>
    /// HealthPercent and CostPercent are whole percents, unlike the per-mille and basis-point
    /// values elsewhere.
    /// </summary>
    public const int HealthPercent = 30;
    public const int GraceTicks = 100;
    public const int CostPercent = 50;
}
