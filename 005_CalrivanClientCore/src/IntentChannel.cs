using Calrivan.Protocol;

namespace Calrivan.ClientCore;

/// <summary>
/// The sequence numbering every intent packet shares, and the count of its rejects, written once.
/// </summary>
public sealed class IntentChannel<T>(byte[] scratch) where T : struct, IPacket<T>
{
    /// <summary>
    /// The buffer belongs to the caller and is shared, not copied.
    /// </summary>
    private readonly byte[] _out = scratch;
    /// <summary>
    /// Starts at 0, so the first seq is 1; after 65535 it wraps to 1.
    /// </summary>
    private ushort _seq;

    /// <summary>A channel with a buffer of its own, one packet long.</summary>
    public IntentChannel() : this(new byte[T.MaxBytes]) { }

    /// <summary>Count and last code only, so a test can watch a rejected intent without keeping every packet.</summary>
    public int Rejects { get; private set; }
    public (ushort Seq, string Code) LastReject { get; private set; }

    /// <summary>Next seq, 0 skipped, so it can never read as "unsequenced".</summary>
    public ushort Next() { if (++_seq == 0) _seq = 1; return _seq; }

    /// <summary>Writes <paramref name="p"/>, which carries the seq <see cref="Next"/> gave, and sends it;
    /// returns that seq.</summary>
    public ushort Send(in T p, GameClient.PacketSender send)
    {
        int n = p.Write(_out);
        send(_out.AsSpan(0, n));
        return _seq;
    }

    public void Reject(in IntentRejectPacket p)
    {
        Rejects++;
        LastReject = (p.Seq, p.Code);
    }
}
