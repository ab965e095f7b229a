using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>Client->server repair intent: the smith op carries the NPC, target, slot and item
/// id; the other op carries only the slot.</summary>
public struct RepairIntentPacket : IPacket<RepairIntentPacket>
{
    // type + seq(2) + op + npc + target + slot + itemId.
    public const int MaxSize = 1 + 2 + 1 + 5 + 1 + 1 + 8;

    /// <summary>
    /// The smith op is 19 bytes at most. The other op is only the tag, seq, op and slot, which is 5
    /// bytes.
    /// </summary>
    public ushort Seq;
    public RepairOp Op;
    public uint Npc;
    public byte Target;
    public byte Slot;
    public long ItemId;

    public static PacketType Type => PacketType.RepairIntent;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.RepairIntent);
        w.U16(Seq);
        w.U8((byte)Op);
        // The body's layout depends on the op, so Read must branch on the same condition.
        if (Op == RepairOp.Smith)
        {
            w.VarU(Npc);
            w.U8(Target);
            w.U8(Slot);
            w.I64(ItemId);
        }
        else w.U8(Slot);
        return w.Position;
    }

    public static RepairIntentPacket Read(ref WireReader r)
    {
        var packet = new RepairIntentPacket { Seq = r.U16(), Op = (RepairOp)r.U8() };
        // Only ops 0 and 1 are accepted; unlike IntentHeader.Read, op 0 is valid here. The op is
        // checked before the branch picks a layout.
        if ((byte)packet.Op > 1) throw new FormatException("repair op");
        if (packet.Op == RepairOp.Smith)
        {
            packet.Npc = r.VarU();
            packet.Target = r.U8();
            packet.Slot = r.U8();
            packet.ItemId = r.I64();
        }
        else packet.Slot = r.U8();
        r.End("repair intent");
        return packet;
    }
}
