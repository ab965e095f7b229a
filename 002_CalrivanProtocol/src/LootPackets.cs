using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>Client → server: pick up a pile, give an item to another character, open or close a chest.</summary>
public struct LootIntentPacket : IPacket<LootIntentPacket>
{
    /// <summary>The intent header, then Pile, ItemId and ToCharacter: 24 bytes.</summary>
    public const int Size = IntentHeader.Size + 4 + 8 + 8;

    public ushort Seq;
    public LootOp Op;
    /// <summary>The pile or the chest the op is about; 0 for a give.</summary>
    public uint Pile;
    public long ItemId;
    public ulong ToCharacter;

    public static PacketType Type => PacketType.LootIntent;
    public static int MaxBytes => Size;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        IntentHeader.Write(ref w, Type, Seq, (byte)Op);
        w.U32(Pile);
        w.I64(ItemId);
        w.U64(ToCharacter);
        return w.Position;
    }

    public static LootIntentPacket Read(ref WireReader r)
    {
        var h = IntentHeader.Read(ref r, (byte)LootOp.CloseChest, "loot");
        var v = new LootIntentPacket { Seq = h.Seq, Op = (LootOp)h.Op, Pile = r.U32(), ItemId = r.I64(), ToCharacter = r.U64() };
        r.End("loot intent");
        return v;
    }
}

/// <summary>
/// Server → client: an item that came this player's way, into the bag or onto a pile on the
/// ground at X, Y; or, with <see cref="IsPileGone"/>, word that a pile is gone.
/// </summary>
public struct LootGrantedPacket : IPacket<LootGrantedPacket>
{
    const byte FlagInBag = 1, FlagPileGone = 2;
    /// <summary>Type, item, pile, x, y, rarity, source and flags: 70 bytes.</summary>
    public const int MaxSize = 1 + ItemSlotEntry.Size + 4 + 4 + 4 + 1 + 4 + 1;

    public ItemSlotEntry Item;
    /// <summary>The server's pile id, 0 for an item that never lay on the ground.</summary>
    public uint Pile;
    public int X, Y;
    public byte Rarity;
    /// <summary>What it came from, by content hash; 0 for none.</summary>
    public uint Source;
    public bool InBag;
    public bool IsPileGone;

    public static PacketType Type => PacketType.LootGranted;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.LootGranted);
        Item.Write(ref w);
        w.U32(Pile);
        w.U32((uint)X);
        w.U32((uint)Y);
        w.U8(Rarity);
        w.U32(Source);
        w.U8((byte)((InBag ? FlagInBag : 0) | (IsPileGone ? FlagPileGone : 0)));
        return w.Position;
    }

    public static LootGrantedPacket Read(ref WireReader r)
    {
        var p = new LootGrantedPacket
        {
            Item = ItemSlotEntry.Read(ref r), Pile = r.U32(), X = (int)r.U32(), Y = (int)r.U32(),
            Rarity = r.U8(), Source = r.U32(),
        };
        byte flags = r.U8();
        if (flags > (FlagInBag | FlagPileGone)) throw new FormatException("loot granted flags");
        p.InBag = (flags & FlagInBag) != 0;
        p.IsPileGone = (flags & FlagPileGone) != 0;
        r.End("loot granted");
        return p;
    }
}

/// <summary>Server → client: one chest's place and state, and the boss it fell from (0 for none).</summary>
public struct LootChestPacket : IPacket<LootChestPacket>
{
    /// <summary>Type, chest, state, x, y and boss: 18 bytes.</summary>
    public const int MaxSize = 1 + 4 + 1 + 4 + 4 + 4;

    public uint Chest;
    public LootChestState State;
    public int X, Y;
    public uint Boss;

    public static PacketType Type => PacketType.LootChest;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.LootChest);
        w.U32(Chest);
        w.U8((byte)State);
        w.U32((uint)X);
        w.U32((uint)Y);
        w.U32(Boss);
        return w.Position;
    }

    public static LootChestPacket Read(ref WireReader r)
    {
        var p = new LootChestPacket { Chest = r.U32() };
        byte state = r.U8();
        if (state > (byte)LootChestState.Empty) throw new FormatException("loot chest state");
        p.State = (LootChestState)state;
        p.X = (int)r.U32();
        p.Y = (int)r.U32();
        p.Boss = r.U32();
        r.End("loot chest");
        return p;
    }
}
