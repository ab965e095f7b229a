using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// A request to the banker: deposit, withdraw, fetch a page or buy a page.
/// </summary>
public struct BankIntentPacket : IPacket<BankIntentPacket>
{
    public static PacketType Type => PacketType.BankIntent;
    public static int MaxBytes => MaxSize;

    /// <summary>5 head + VarU id (5) + slot + u32 def + i64 item id.</summary>
    public const int MaxSize = 22;

    public ushort Seq;
    public BankOp Op;
    public uint Npc;
    /// <summary>Deposit/Withdraw: the item slot. BuyPage: the page being bought. FetchPage: unused.</summary>
    public byte Slot;
    /// <summary>BuyPage: the asked-for fee. The rest: 0 and ignored.</summary>
    public uint Def;
    /// <summary>Withdraw only: the item's instance id, 64-bit.</summary>
    public long ItemId;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        // Read passes 5 as the header size, the same five head bytes counted in MaxSize.
        IntentHeader.Write(ref w, Type, Seq, (byte)Op);
        w.VarU(Npc);
        w.U8(Slot);
        w.U32(Def);
        // Every op writes the same fixed layout; fields an op does not use still go out as their
        // values.
        w.I64(ItemId);
        return w.Position;
    }

    public static BankIntentPacket Read(ref WireReader r)
    {
        var head = IntentHeader.Read(ref r, 5, "bank");
        var p = new BankIntentPacket {
            Seq = head.Seq, Op = (BankOp)head.Op,
            Npc = r.VarU(), Slot = r.U8(), Def = r.U32(), ItemId = r.I64(),
        };
        r.End("bank intent");
        return p;
    }
}

public struct BankContentsPacket : IPacket<BankContentsPacket>
{
    public static PacketType Type => PacketType.BankContents;
    public static int MaxBytes => MaxSize;

    /// <summary>The most slots a bank can hold on the wire.</summary>
    public const int MaxSlots = 120;

    public const int MaxSize = 6129;

    public uint Npc;
    public byte Capacity;       // 0 = closed
    public byte Bought;         // pages paid, this account
    public ItemSlotEntry[] Slots;

    public readonly bool Closed => Capacity == 0;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)Type);
        w.VarU(Npc);
        w.U8(Capacity);
        w.U8(Bought);
        // Null Slots goes out as an empty list.
        w.List(Slots ?? System.Array.Empty<ItemSlotEntry>(), MaxSlots);
        return w.Position;
    }

    /// <summary>
    /// Reading begins at Npc; the type byte that Write emits is not read here.
    /// </summary>
    public static BankContentsPacket Read(ref WireReader r)
    {
        var p = new BankContentsPacket { Npc = r.VarU(), Capacity = r.U8(), Bought = r.U8() };
        // Capacity is bounded before the slots are read.
        if (p.Capacity > MaxSlots) throw new System.FormatException("bank capacity over the wire bound");
        // With Capacity 0 any listed slot fails the check below, so a closed bank always arrives
        // with an empty list.
        p.Slots = r.List<ItemSlotEntry>(MaxSlots, "bank");
        // A slot past the capacity is a deposit the client would hold and the server can never return.
        foreach (var s in p.Slots) if (s.Slot >= p.Capacity) throw new System.FormatException("bank slot outside the capacity");
        r.End("bank contents");
        return p;
    }
}
