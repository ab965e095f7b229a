/*
 * Serializes a client item request as the shared intent header, which carries Seq and Op, followed
 * by From, To, Count and ItemId.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

// Client → server.
public struct ItemIntentPacket : IPacket<ItemIntentPacket>
{
    public const int Size = 16;

    public ushort Seq;
    public ItemOp Op;
    public byte From, To;
    public ushort Count;
    /// The item's own id for a pickup; 0 for the verbs that say which slot.
    public long ItemId;

    public static PacketType Type => PacketType.ItemIntent;
    public static int MaxBytes => Size;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        IntentHeader.Write(ref w, Type, Seq, (byte)Op);
        w.U8(From);
        w.U8(To);
        w.U16(Count);
        w.I64(ItemId);
        return w.Position;
    }

    public static ItemIntentPacket Read(ref WireReader r)
    {
        // The header comes back through IntentHeader.Read with ItemOp.Unequip passed in, and then
        // the body fields are read in Write's order.
        var h = IntentHeader.Read(ref r, (byte)ItemOp.Unequip, "item");
        var v = new ItemIntentPacket
        {
            Seq = h.Seq, Op = (ItemOp)h.Op,
            From = r.U8(), To = r.U8(), Count = r.U16(), ItemId = r.I64(),
        };
        r.End("item intent");
        return v;
    }
}
