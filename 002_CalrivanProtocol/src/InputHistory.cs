using Obririx.Net.Action;

namespace Calrivan.Protocol;

/// The client's unacknowledged input frames, realized as a
/// Obririx.Net.Action.InputHistory: the un-acked-input resend base. Each new
/// frame carries the newest entries back to the last acknowledged one, so
/// the wire keeps redundancy (lost datagrams) plus one frame of latency (a
/// resend needs the next push).
public sealed class InputHistory : IInputSource<InputEntry>
{
    /// <summary>
    /// Holds up to 256 frames.
    /// </summary>
    readonly Obririx.Net.Action.InputHistory<InputEntry, InputEntrySeq> _ring = new(256);

    public ushort NextSeq => _ring.NextSeq;
    public int Count => _ring.Count;

    public ushort Push(InputEntry e) => _ring.Push(ref e);

    public bool TryGet(ushort seq, out InputEntry e) => _ring.TryGet(seq, out e);

    /// Frames still in flight fill the newest window; once
    /// everything is acknowledged the resend path goes quiet.
    public int WritePacket(Span<byte> dest, ushort snapshotAck, ushort acked,
        bool hasAcked, int maxEntries, Span<InputEntry> scratch)
    {
        // Capped at 12 as well as maxEntries, so Read never refuses the count; scratch must hold
        // that many.
        int count = _ring.Newest(acked, hasAcked,
            Math.Min(maxEntries, InputPacket.MaxEntries), scratch);
        // Zero bytes means nothing is outstanding and nothing is sent.
        return count == 0 ? 0 : InputPacket.Write(dest, snapshotAck, scratch[..count]);
    }
}
