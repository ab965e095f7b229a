using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// The vendor conversation, client to server: seq, op, the vendor NPC by id, then the op's
/// own fields: Buy def + count, Sell inventory slot + item id + count, Buyback position index
/// + def.
/// </summary>
public struct VendorIntentPacket : IPacket<VendorIntentPacket>
{
    public ushort Seq;
    public VendorOp Op;
    public uint Npc;
    public uint Def;    // Buy, Buyback
    public ushort Count;    // Buy, Sell
    public byte Slot; // Sell
    public long ItemId; // Sell
    public byte Index;  // Buyback

    public static PacketType Type => PacketType.VendorIntent;
    public static int MaxBytes => MaxSize;
    /// <summary>
    /// Type, u16 seq, op, varu npc (up to 5), then the largest tail, Sell: slot 1 + item 8 + count
    /// 2 = 20.
    /// </summary>
    public const int MaxSize = 1 + 2 + 1 + 5 + 1 + 8 + 2;

    public readonly int Write(Span<byte> dest)
    {
        var writer = new WireWriter(dest);
        writer.U8((byte)PacketType.VendorIntent);
        writer.U16(Seq);
        writer.U8((byte)Op);
        writer.VarU(Npc);
        // Buy adds 6 bytes, Sell 11, Buyback 5. Fields unused by the op are not sent and read back
        // as zero.
        switch (Op)
        {
            case VendorOp.Buy: writer.U32(Def); writer.U16(Count); break;
            case VendorOp.Sell: writer.U8(Slot); writer.I64(ItemId); writer.U16(Count); break;
            case VendorOp.Buyback: writer.U8(Index); writer.U32(Def); break;
        }
        return writer.Position;
    }

    public static VendorIntentPacket Read(ref WireReader r)
    {
        var message = new VendorIntentPacket { Seq = r.U16(), Op = (VendorOp)r.U8() };
        // Checked before the npc, so an unknown op fails before any op-specific field is parsed.
        if (message.Op > VendorOp.Last) throw new FormatException("vendor op");
        message.Npc = r.VarU();
        switch (message.Op)
        {
            case VendorOp.Buy: message.Def = r.U32(); message.Count = r.U16(); break;
            case VendorOp.Sell: message.Slot = r.U8(); message.ItemId = r.I64(); message.Count = r.U16(); break;
            case VendorOp.Buyback: message.Index = r.U8(); message.Def = r.U32(); break;
        }
        r.End("vendor intent");
        return message;
    }
}
