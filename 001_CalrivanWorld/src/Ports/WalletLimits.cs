namespace Calrivan.World.Ports;

/// <summary>
/// The authored caps for the player wallet.
/// </summary>
public static class WalletLimits
{
    public const long MaxCoins = 1000000000;
    /// <summary>
    /// For example, 250 silver is 2 gold and 50 silver.
    /// </summary>
    public const int SilverPerGold = 100;
}
