namespace Calrivan.World.Ports;

/// <summary>How an offer resolved, for the replies and the broadcast line.</summary>
public enum TradeEnd : byte
{
    /// <summary>
    /// None is 0, the zeroed value; the other members name how an offer ended.
    /// </summary>
    None = 0, Cancelled = 1, Declined = 2, Completed = 3,
    TooFar = 4, Gone = 5, Expired = 6, Down = 7,
}

/// <summary>Where a trade stands between two bodies.</summary>
public enum TradeStage : byte
{
    None = 0,
    Asking = 1,
    Asked = 2,
    Open = 3,
}

/// <summary>
/// The authored caps: reach to ask, a grace past it before the trade cancels,
/// the offer timeout, and the per-side line cap.
/// </summary>
public static class TradeLimits
{
    /// <summary>
    /// CloseRangeMm is written as 6000, not derived from this, so changing this reach leaves it
    /// unchanged.
    /// </summary>
    public const int RequestRangeMm = 5000;

    /// <summary>Reach plus a 1000mm grace before the trade is allowed to end.</summary>
    public const int CloseRangeMm = 6000;

    public const int RequestTicks = 1500;
    public const int MaxLines = 8;
}
