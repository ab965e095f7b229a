/*
 * A single limit token, CoinPerSecond, which is also the default value.
 */
namespace Calrivan.Client.UiShell.Theme;

public enum TokenLimit
{
    CoinPerSecond
}
