using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>How a run came to its end. Cleared and Lost are the campaign's own verdicts; the other two are ways a live
/// run is taken away before it has one.</summary>
public enum RunEndReason : byte { Cleared, Lost, Disbanded, Abandoned, Wiped = Lost, Left = Disbanded }

public struct RunEndPacket : IPacket<RunEndPacket>, IEquatable<RunEndPacket>
{
    /// <summary>
    /// Kind, reason, act, depth, last depth and a four-byte Earned make 9 bytes.
    /// </summary>
    public const int MaxSize = 1 + 1 + 1 + 1 + 1 + 4;
    public RunEndReason Reason;
    public byte Act;
    public byte Depth;
    public byte LastDepth;
    public uint Earned;

    public static PacketType Type => PacketType.RunEnd;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        WireWriter w = new(dest);
        w.U8((byte)PacketType.RunEnd);
        w.U8((byte)Reason); w.U8(Act); w.U8(Depth); w.U8(LastDepth);
        w.U32(Earned);
        return w.Position;
    }

    /// <summary>
    /// Reading starts after the kind byte.
    /// </summary>
    public static RunEndPacket Read(ref WireReader r)
    {
        // Initializers run in order, so fields are read in the same order Write puts them.
        RunEndPacket p = new() { Reason = (RunEndReason)r.U8(), Act = r.U8(), Depth = r.U8(), LastDepth = r.U8(),
                                 Earned = r.U32() };
        if ((byte)p.Reason > (byte)RunEndReason.Abandoned) throw new FormatException($"run end: reason {(byte)p.Reason}");
        if (p.Act is < 1 or > 4) throw new FormatException($"run end: act {p.Act}");
        // A LastDepth of 0 always fails, since Depth must be at least 1 and no more than
        // LastDepth.
        if (p.Depth < 1 || p.Depth > p.LastDepth || p.LastDepth > 20)
            throw new FormatException($"run end: depth {p.Depth} of {p.LastDepth}");
        // Earned is capped at 1,000,000, below the board's 4,000,000 cap on a row's Embers.
        if (p.Earned > 1_000_000) throw new FormatException($"run end: {p.Earned} embers");
        r.End("run end");
        return p;
    }

    public readonly bool Equals(RunEndPacket other)
        => Reason == other.Reason && Act == other.Act && Depth == other.Depth && LastDepth == other.LastDepth
        && Earned == other.Earned;

    public override readonly bool Equals(object obj) => obj is RunEndPacket other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Reason, Act, Depth, LastDepth, Earned);
}

/// <summary>One of the cards for sale, as the host priced it.</summary>
public readonly record struct RunOffer(uint Modifier, ushort Price, bool Sold);
