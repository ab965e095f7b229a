using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// The explicit refusal, answering a TradeIntentPacket whose op was refused: the intent's
/// seq and op echoed back.
/// </summary>
public struct TradeResultPacket : IPacket<TradeResultPacket>
{
    /// <summary>
    /// Type byte + u16 seq + op byte.
    /// </summary>
    public const int MaxSize = 4;

    public ushort Seq;
    public TradeOp Op;

    public static PacketType Type => PacketType.TradeResult;
    /// <summary>
    /// A repeated literal rather than MaxSize, so both must change together.
    /// </summary>
    public static int MaxBytes => 4;

    public readonly int Write(Span<byte> dest)
    {
        var writer = new WireWriter(dest);
        writer.U8((byte)PacketType.TradeResult);
        writer.U16(Seq);
        writer.U8((byte)Op);
        return writer.Position;
    }

    public static TradeResultPacket Read(ref WireReader r)
    {
        // The type byte has already been consumed by the caller.
        var message = new TradeResultPacket { Seq = r.U16(), Op = (TradeOp)r.U8() };
        // Ops outside Request..Cancel reject the packet.
        if (message.Op is < TradeOp.Request or > TradeOp.Cancel) throw new FormatException("trade op");
        r.End("trade result");
        return message;
    }
}
