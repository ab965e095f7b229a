using System;

namespace Obririx.Net.Action;

/// Widens a 16-bit wire sequence to the full sequence nearest a reference.
public static class Seq16
{
    public static long Unwrap(ushort seq, long reference)
    {
        // Picks the value within 32768 either side of `reference`. Example: seq 1 against 65539
        // gives a delta of -2, so the result is 65537.
        short delta = unchecked((short)(seq - (ushort)reference));
        return reference + delta;
    }
}
