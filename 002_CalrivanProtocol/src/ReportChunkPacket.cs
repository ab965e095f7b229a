/*
 * Splits a report body into chunks and frames each chunk with the report id, its index and the
 * total count. Read checks those numbers and returns the rest of the packet as the chunk.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>One ≤16 kB chunk of the report body, after a header of report id, index and count.</summary>
public static class ReportChunkPacket
{
    public const int ChunkBytes = 16_000;
    public const int MaxChunks = 72;        // ≤72 × 16 kB ≈ 1.152 MB
    public const int HeaderSize = 1 + 2 + 1 + 1;
    public const int MaxSize = HeaderSize + ChunkBytes;

    // 250 ms, ≤72 chunks ≈ 18 s at full body.
    public const int SendIntervalMs = 250;

    public static int Write(Span<byte> dest, ushort report, byte index, byte count, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > ChunkBytes)
            throw new ArgumentOutOfRangeException(nameof(payload), "report chunk over the wire bound");
        // The count must be 1 to 72 and the index below it: count 3 allows indexes 0, 1 and 2.
        if (count == 0 || count > MaxChunks || index >= count)
            throw new ArgumentOutOfRangeException(nameof(index));

        var w = new WireWriter(dest);
        w.U8((byte)PacketType.ReportChunk);
        w.U16(report);
        w.U8(index);
        w.U8(count);
        // The payload is copied into the free space, and then the position is moved past it by
        // hand.
        payload.CopyTo(w.Free);
        w.Position += payload.Length;
        return w.Position;
    }

    public static ReadOnlySpan<byte> Read(ref WireReader r, out ushort report, out byte index, out byte count)
    {
        report = r.U16();
        index = r.U8();
        count = r.U8();
        if (count == 0 || count > MaxChunks || index >= count) throw new FormatException("report chunk index");
        // A chunk must carry 1 to 16000 bytes; everything after the header is taken as the
        // payload.
        if (r.Remaining == 0 || r.Remaining > ChunkBytes) throw new FormatException("report chunk size");
        return r.Bytes(r.Remaining);
    }

    /// <summary>Split a body into ≤16 kB chunks, at most 72; an empty or larger body throws.</summary>
    public static List<ReadOnlyMemory<byte>> Split(byte[] body)
    {
        // Bodies may be 1 to 72 × 16000 = 1,152,000 bytes; 40,000 bytes split into chunks of
        // 16,000, 16,000 and 8,000.
        if (body.Length == 0 || body.Length > MaxChunks * ChunkBytes)
            throw new ArgumentOutOfRangeException(nameof(body));

        var chunks = new List<ReadOnlyMemory<byte>>();
        for (var o = 0; o < body.Length; o += ChunkBytes)
            chunks.Add(body.AsMemory(o, Math.Min(ChunkBytes, body.Length - o)));
        return chunks;
    }
}
