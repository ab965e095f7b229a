/*
 * Packs a family and a weight index, each 0 to 14, into the two nibbles of one byte, each stored
 * plus one. Family 2 and weight 1 give 3 | (2 << 4) = 35.
 */
using System;

namespace Calrivan.Protocol;

// One survivor's gear choice, packed into one byte.

public static class KitPick
{
    public const byte First = 0;
    public const int MaxIndex = 14;
    private const int HalfBits = 4;
    private const int HalfMask = (1 << HalfBits) - 1;

    public static byte Of(int family, int weight)
    {
        if (family is < 0 or > MaxIndex || weight is < 0 or > MaxIndex)
            throw new ArgumentOutOfRangeException(nameof(family), $"a kit pick holds indices 0 to {MaxIndex}");
        return (byte)((family + 1) | ((weight + 1) << HalfBits));
    }

    /// <summary>
    /// A zero nibble, as in First, reads back as index 0.
    /// </summary>
    public static int Family(byte pick) => Math.Max(0, (pick & HalfMask) - 1);
    public static int Weight(byte pick) => Math.Max(0, (pick >> HalfBits) - 1);
}
