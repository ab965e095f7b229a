using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Obririx.Net;


/// <summary>
/// Checks a schema's hand-written codec against the bytes the field layout
/// produces for the same entity.
/// </summary>
public static partial class EntitySchemaCheck
{
    /// <summary>
    /// Null means the hand code agrees. Otherwise the message describes the first of size, written
    /// length or bytes that differs.
    /// </summary>
    private static string? Compare(string what, int size, int sizeHand, ReadOnlySpan<byte> want, ReadOnlySpan<byte> got)
    {
        if (sizeHand != size) return what + " size: fields " + size + ", hand code " + sizeHand;
        if (got.Length != sizeHand) return what + ": hand code wrote " + got.Length + " bytes, sized " + sizeHand;
        return got.SequenceEqual(want) ? null
            : what + " bytes: fields " + Convert.ToHexString(want) + ", hand code " + Convert.ToHexString(got);
    }

    /// Upper bound of one entry's bytes: at most five per field plus eight more.
    private static int MaxEntryBytes(EntityLayout l) => 5 * l.FieldCount + 8;
}
