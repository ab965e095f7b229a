/*
 * Defines one item slot as a fixed 51-byte wire record, and the packet that sends a container's
 * slots to the client. ItemsPacket writes the container, a Full flag and up to MaxEntries entries.
 * Read checks the container byte before it reads the list.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// Closed alphabet, range-checked on read.
public enum ItemContainer : byte { Inventory = 0, World = 1, Gear = 1 }

public struct ItemSlotEntry : IWireItem<ItemSlotEntry>
{
    /// <summary>
    /// Must match the bytes Write emits, field for field, because it also sizes the slot lists here
    /// and in InspectPacket.
    /// </summary>
    public const int Size = 1 + 4 + 2 + 8 + 1 + 8 + 2 + 1 + 4 + 8 + 4 + 4 + 4;
    public const byte FlagBound = 1;

    public byte Slot;
    public uint Def;
    public ushort Count;
    public long ItemId;
    public byte Flags;
    public long TradeUntilTick;
    public ushort Wear;
    public byte Grade;
    public uint Property;
    public long MakerId;
    public uint Rune0, Rune1, Rune2;

    /// <summary>
    /// Sockets 0 to 2 map to Rune0 through Rune2; any other socket reads 0.
    /// </summary>
    public readonly uint Rune(int socket) => socket switch
    {
        0 => Rune0,
        1 => Rune1,
        2 => Rune2,
        _ => 0u,
    };

    public readonly void Write(ref WireWriter w)
    {
        w.U8(Slot);
        w.U32(Def);
        w.U16(Count);
        w.I64(ItemId);
        w.U8(Flags);
        w.I64(TradeUntilTick);
        w.U16(Wear);
        w.U8(Grade);
        w.U32(Property);
        w.I64(MakerId);
        w.U32(Rune0);
        w.U32(Rune1);
        w.U32(Rune2);
    }

    /// <summary>
    /// Object initializers run in text order, so these reads follow Write's field order. Moving one
    /// line here would shift every later field.
    /// </summary>
    public static ItemSlotEntry Read(ref WireReader r) => new()
    {
        Slot = r.U8(), Def = r.U32(), Count = r.U16(), ItemId = r.I64(),
        Flags = r.U8(), TradeUntilTick = r.I64(), Wear = r.U16(), Grade = r.U8(),
        Property = r.U32(), MakerId = r.I64(), Rune0 = r.U32(), Rune1 = r.U32(), Rune2 = r.U32(),
    };
}

// Server → client.
public struct ItemsPacket : IPacket<ItemsPacket>
{
    public const int MaxEntries = 32;
    public const int MaxSize = 1 + 1 + 1 + 1 + MaxEntries * ItemSlotEntry.Size;

    public static PacketType Type => PacketType.Items;
    public static int MaxBytes => MaxSize;

    public ItemContainer Container;
    public bool Full;
    public ItemSlotEntry[] Slots;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.Items);
        w.U8((byte)Container);
        w.Bool(Full);
        w.List(Slots, MaxEntries);
        return w.Position;
    }

    public static ItemsPacket Read(ref WireReader r)
    {
        var v = new ItemsPacket { Container = (ItemContainer)r.U8(), Full = r.Bool() };
        // Only container bytes 0 and 1 pass this check.
        if ((byte)v.Container > (byte)ItemContainer.World) throw new FormatException("bad container");
        v.Slots = r.List<ItemSlotEntry>(MaxEntries, "items");
        r.End("items");
        return v;
    }
}
