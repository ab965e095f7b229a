using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// The explicit refusal, answering a VendorIntentPacket whose op was refused: the intent's
/// seq and op echoed back.
/// </summary>
public struct VendorResultPacket : IPacket<VendorResultPacket>
{
    public const int MaxSize = 4;

    public ushort Seq;
    public VendorOp Op;

    public static PacketType Type => PacketType.VendorResult;
    public static int MaxBytes => 4;

    public readonly int Write(Span<byte> dest)
    {
        var writer = new WireWriter(dest);
        writer.U8((byte)PacketType.VendorResult);
        writer.U16(Seq);
        writer.U8((byte)Op);
        return writer.Position;
    }

    public static VendorResultPacket Read(ref WireReader r)
    {
        var message = new VendorResultPacket { Seq = r.U16(), Op = (VendorOp)r.U8() };
        if (message.Op > VendorOp.Last) throw new FormatException("vendor op");
        r.End("vendor result");
        return message;
    }
}
