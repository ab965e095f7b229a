namespace Calrivan.World.Ports;

/// <summary>
/// The vendors' authored constants. Past <see cref="CloseRangeMm"/> an open window closes.
/// </summary>
public static class VendorLimits
{
    public const int OpenRangeMm = 4000;
    /// <summary>
    /// 4000 + 2000 gives 6000mm.
    /// </summary>
    public const int CloseRangeMm = OpenRangeMm + 2000;
    public const int Buyback = 10;
    public const int MaxStock = 32;

    /// <summary>25%, in basis points.</summary>
    public const int DefaultSellBackBp = 2500;

    /// <summary>
    /// 2500 of 10000 is 25%, so a price of 400 sells back for 100.
    /// </summary>
    public const int Bp = 10000;

    public const int MaxPrice = 10000000;
}
