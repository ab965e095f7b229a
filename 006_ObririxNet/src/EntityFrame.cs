using System;
using System.Buffers.Binary;

namespace Obririx.Net;
/// <summary>The wire's framing around a snapshot's rows: the header the builder opens
/// every section with, and the next-sequence rule.</summary>
public static class EntityFrame
{
    /// <summary>The baseline sequence a frame declares when it has no baseline.</summary>
    public const ushort NoBaseline = 65535;

    /// <summary>Bytes before the body: the section's sequence and the baseline's.</summary>
    public const int HeaderBytes = 4;

    /// <summary>The name the stream and the view use for <see cref="NoBaseline"/>.</summary>
    public const ushort NoSeq = NoBaseline;

    /// <summary>The name the stream and the view use for <see cref="HeaderBytes"/>.</summary>
    public const int HeaderSize = HeaderBytes;

    /// <summary>The next section number: one above, wrapping; 65535 is reserved for
    /// "no baseline" and a decoder reports a wrapped-to-it number as malformed.</summary>
    public static ushort Next(ushort seq) => seq + 1 < NoBaseline ? (ushort)(seq + 1) : (ushort)0;

    /// <summary>Reads the two sequence numbers of a frame's header.</summary>
    public static void ReadHeader(ReadOnlySpan<byte> frame, out ushort seq, out ushort baseSeq)
    {
        // The length is checked before either read, so a short frame throws FormatException.
        if (frame.Length < HeaderBytes) throw new FormatException("short entity frame");
        // Both numbers are little-endian ushorts: the sequence in bytes 0-1, the baseline in bytes
        // 2-3.
        seq = BinaryPrimitives.ReadUInt16LittleEndian(frame);
        baseSeq = BinaryPrimitives.ReadUInt16LittleEndian(frame[2..]);
        // Only the section's own sequence may not be 65535; a baseline of 65535 means none. Next
        // never yields it: Next(65534) is 0.
        if (seq == NoBaseline) throw new FormatException("bad entity frame sequence");
    }
}
