using Obririx.Net;

namespace Calrivan.Protocol;

public struct RunShopPacket : IPacket<RunShopPacket>
{
    // Slot value for the hand's first empty slot.
    public const byte FirstEmpty = 255;
    /// <summary>
    /// Kind, a two-byte Seq, op, index, slot and a four-byte Embers make 10 bytes.
    /// </summary>
    public const int MaxSize = 1 + 2 + 1 + 1 + 1 + 4;
    public ushort Seq;
    public RunShopOp Op;
    public byte Index;   // Remove and Save: which hand slot. Buy: which of the offers.
    public byte Slot;    // Buy only: the hand slot the card goes into, or FirstEmpty.
    public uint Embers;  // Buy only: the priced cost the client saw.

    public static PacketType Type => PacketType.RunShop;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        WireWriter w = new(dest);
        w.U8((byte)PacketType.RunShop);
        w.U16(Seq); w.U8((byte)Op); w.U8(Index); w.U8(Slot); w.U32(Embers);
        return w.Position;
    }

    public static RunShopPacket Read(ref WireReader r)
    {
        // Initializers run in order, matching the field order of Write.
        RunShopPacket p = new() { Seq = r.U16(), Op = (RunShopOp)r.U8(), Index = r.U8(), Slot = r.U8(), Embers = r.U32() };
        // Only Op is range-checked here; Index, Slot and Embers come through as read.
        if ((byte)p.Op > (byte)RunShopOp.Save) throw new FormatException($"run shop: op {(byte)p.Op}");
        r.End("run shop");
        return p;
    }
}
