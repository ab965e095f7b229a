namespace Calrivan.World.Ports;

/// <summary>
/// The named player persistence section for coins: its version and its size in bytes.
/// </summary>
public static class WalletSection
{
    public const ushort Version = 1;
    /// <summary>
    /// This is the section's size at Version 1; the two go together.
    /// </summary>
    public const int Bytes = 24;
}
