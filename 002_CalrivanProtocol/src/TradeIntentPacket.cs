/*
 * Serializes the client's trade requests. TradeOfferLine is the fixed 15-byte record for one
 * offered stack. TradeIntentPacket writes an intent header and then only the fields of its op, and
 * Read parses them back through the same switch, so each case must keep the same field order on
 * both sides.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>One pinned line: slot, item id, def and count.</summary>
public struct TradeOfferLine : IWireItem<TradeOfferLine>
{
    public byte Slot;
    public long ItemId;
    public uint Def;
    public ushort Count;

    public readonly void Write(ref WireWriter w)
    {
        // The order must match Read below, and Size counts these fields as 1 + 8 + 4 + 2.
        w.U8(Slot);
        w.I64(ItemId);
        w.U32(Def);
        w.U16(Count);
    }

    public static TradeOfferLine Read(ref WireReader r) => new()
    {
        Slot = r.U8(),
        ItemId = r.I64(),
        Def = r.U32(),
        Count = r.U16(),
    };

    public const int Size = 1 + 8 + 4 + 2;
}

/// <summary>
/// The trade conversation, client to server: intent header (seq + op) then the op's own
/// fields: Request carries varu entity, Answer varu entity + accept byte, Offer u32 coins +
/// a u8 count then that many 15-byte lines, Confirm u16 revision, Cancel nothing.
/// </summary>
public struct TradeIntentPacket : IPacket<TradeIntentPacket>
{
    public const int MaxLines = 8;

    public ushort Seq;
    public TradeOp Op;
    public uint Entity;
    public bool Accept;
    public uint Coins;
    public TradeOfferLine[] Lines;
    public ushort Revision;

    public static PacketType Type => PacketType.TradeIntent;
    public static int MaxBytes => MaxSize;
    /// <summary>
    /// Sized from the Offer case: 4, plus coins (4), the count byte (1) and eight 15-byte lines,
    /// giving 129.
    /// </summary>
    public const int MaxSize = 4 + 4 + 1 + MaxLines * TradeOfferLine.Size;

    public readonly int Write(Span<byte> dest)
    {
        var writer = new WireWriter(dest);
        IntentHeader.Write(ref writer, Type, Seq, (byte)Op);
        // Cancel, and any op without a case, writes the header alone.
        switch (Op)
        {
            case TradeOp.Request: writer.VarU(Entity); break;
            case TradeOp.Answer: writer.VarU(Entity); writer.U8(Accept ? (byte)1 : (byte)0); break;
            case TradeOp.Offer:
                writer.U32(Coins);
                // A null Lines array goes out as an empty list, so an offer of coins alone needs
                // no array.
                writer.List<TradeOfferLine>(Lines ?? [], MaxLines);
                break;
            case TradeOp.Confirm: writer.U16(Revision); break;
        }
        return writer.Position;
    }

    public static TradeIntentPacket Read(ref WireReader r)
    {
        var header = IntentHeader.Read(ref r, (byte)TradeOp.Cancel, "trade");
        // Lines starts empty so every op except Offer returns a non-null array.
        var message = new TradeIntentPacket { Seq = header.Seq, Op = (TradeOp)header.Op, Lines = [] };
        switch (message.Op)
        {
            case TradeOp.Request: message.Entity = r.VarU(); break;
            case TradeOp.Answer:
                message.Entity = r.VarU();
                var accept = r.U8();
                // The accept byte must be exactly 0 or 1; other values are rejected instead of
                // being read as true.
                if (accept > 1) throw new FormatException("trade answer");
                message.Accept = accept == 1;
                break;
            case TradeOp.Offer:
                message.Coins = r.U32();
                message.Lines = r.List<TradeOfferLine>(MaxLines, "trade offer");
                break;
            case TradeOp.Confirm: message.Revision = r.U16(); break;
        }
        // This runs for every op, Cancel included, after that op's fields.
        r.End("trade intent");
        return message;
    }
}
