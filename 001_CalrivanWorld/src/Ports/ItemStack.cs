using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// One item stack: its def, count, unique id, state flags and any open trade.
public record struct ItemStack(
    uint Def,
    ushort Count,
    long ItemId = 0,
    ItemStates Flags = ItemStates.None,
    long TradeUntilTick = 0,
    uint TradeParty = 0)
{
    public static readonly ItemStack Empty = default;

    /// <summary>
    /// Def 0 marks an empty slot, so the default stack is Empty.
    /// </summary>
    public bool IsEmpty => Def == 0u;
    public bool IsUnique => ItemId != 0;

    /// Per-instance fields on top of what `Def` names: wear, grade, property,
    /// maker and up to three socketed runes.
    public ushort Wear { get; set; }
    public byte Grade { get; set; }
    public uint Property { get; set; }
    public long MakerId { get; set; }
    public uint Rune0 { get; set; }
    public uint Rune1 { get; set; }
    public uint Rune2 { get; set; }

    /// <summary>
    /// Sockets outside 0 to 2 read as no rune, while WithRune throws for them.
    /// </summary>
    public uint Rune(int socket) => socket switch
    {
        0 => Rune0,
        1 => Rune1,
        2 => Rune2,
        _ => 0
    };

    public ItemStack WithRune(int socket, uint rune) => socket switch
    {
        0 => this with { Rune0 = rune },
        1 => this with { Rune1 = rune },
        2 => this with { Rune2 = rune },
        _ => throw new System.ArgumentOutOfRangeException(nameof(socket))
    };

    /// The durability from the def's stated maximum and this stack's grade.
    public int MaxDurability(ItemDef def) =>
        PieceRules.MaxDurability(def.MaxDurability, Grade);
    public int Durability(ItemDef def)
    {
        int max = MaxDurability(def);
        // Wear at or beyond the maximum gives 0, never a negative durability.
        return max > Wear ? max - Wear : 0;
    }

    public bool HasInstanceFields => Wear != 0 || Grade != 0 || Property != 0
        || MakerId != 0 || (Rune0 | Rune1 | Rune2) != 0;

    /// A trade is live while its date is ahead and the item is neither bound nor handed over.
    public bool TradeOpen(long tick) => TradeParty != 0 && tick < TradeUntilTick
        && (Flags & (ItemStates.Bound | ItemStates.HandedOver)) == 0;

    /// <summary>
    /// Keeps the time a trade had left when recorded, measured from now. Until 150 recorded at 100
    /// with now 1000 gives 1050. A deadline already passed clears the trade and binds the item.
    /// </summary>
    public ItemStack Reanchored(long recordTick, long now)
    {
        if (recordTick < 0 || TradeUntilTick == 0) return this;
        long remaining = TradeUntilTick - recordTick;
        return remaining <= 0 ? this with
        {
            TradeUntilTick = 0, TradeParty = 0, Flags = Flags | ItemStates.Bound
        } : this with { TradeUntilTick = now + remaining };
    }
}
