using System;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// Applies a snapshot to the client's known set, in place.
///
/// <para>This is the other half of <see cref="SnapshotBuilder"/>: the body is decoded straight into
/// the known set, with nothing left to transform.</para>
/// </summary>
public static class SnapshotDecoder
{
    /// <summary>
    /// Reads the header without decoding the body — enough to reject a late packet before paying for
    /// the decode.
    /// </summary>
    public static SnapshotHeader ReadHeader(ReadOnlySpan<byte> packet)
    {
        var r = new WireReader(packet);
        // Any first byte other than the snapshot type throws before the header fields are read.
        if (r.U8() != (byte)PacketType.Snapshot) throw new FormatException("not a snapshot");
        return new SnapshotHeader
        {
            Tick = r.U32(), Seq = r.U16(), BaseSeq = r.U16(), AckInput = r.U16(), Epoch = r.U8()
        };
    }

    /// <summary>
    /// Applies the body to <paramref name="known"/>, delta-coded against <paramref name="baseline"/>,
    /// and returns the count of removed ids written to <paramref name="removedScratch"/>.
    /// Throws if the packet has any bytes past the decoded body.
    /// </summary>
    public static int Decode(
        ReadOnlySpan<byte> packet, ReadOnlySpan<EntityState> baseline,
        Span<EntityState> known, Span<uint> removedScratch)
    {
        // This overload treats the body as the whole packet, so a chained section makes it throw.
        // Use the out-end overload for those.
        var consumed = Decode(packet, baseline, known, removedScratch, out var end);
        if (end != packet.Length) throw new FormatException("trailing bytes in snapshot");
        return consumed;
    }

    /// <summary>
    /// Apply a snapshot and report where the body ended — lets the caller find a section chained
    /// after the header and body without shifting packet slices.
    /// </summary>
    public static int Decode(
        ReadOnlySpan<byte> packet, ReadOnlySpan<EntityState> baseline,
        Span<EntityState> known, Span<uint> removedScratch, out int end)
    {
        // Only the length is checked here. The header bytes are skipped, not parsed.
        if (packet.Length < SnapshotHeader.Size) throw new FormatException("short snapshot");
        var body = EntitySnapshotDecoder<EntityState, EntityStateSchema>.Decode(
            packet[SnapshotHeader.Size..], baseline, known, removedScratch, out var bodyEnd);
        // bodyEnd is relative to the body slice. Adding the header size makes end an offset into
        // the whole packet.
        end = SnapshotHeader.Size + bodyEnd;
        return body;
    }
}
