using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Items;

/// <summary>One material on an item's sheet, as the window offers: its name, and what
/// socketing it costs. The cost is the item's authority — the window only displays it.</summary>
public readonly record struct ItemRune(string NameKey, int Cost)
{
    /// <summary>A socket with nothing in it.</summary>
    public bool Empty => string.IsNullOrEmpty(NameKey);
}

/// <summary>What one slot's worth of item is, as the window sees it: an icon, its name, how many.
/// Kind, Rarity and the stack size are plain values. The icon is a content key, never a texture,
/// so this file imports no engine type and still names what the window draws.</summary>
public sealed record ItemView(string Id, string NameKey, ItemKind Kind, ItemRarity Rarity,
    int Count, int StackMax, string EquipSlot, string IconKey, IReadOnlyList<ItemStat> Stats)
{
    /// <summary>True when the item piles, so a stack count means something.</summary>
    public bool Stacks => StackMax > 1;

    /// <summary>This item with its count replaced — the source of a partial pick-up's remainder, which
    /// goes back to its slot with the rest of the stack on it. Every other property carries over.</summary>
    public ItemView WithCount(int count) => this with { Count = count };

    /// <summary>Current durability. <see cref="MaxDurability"/> is 0 for what has none; the window reads
    /// <see cref="Damaged"/> and <see cref="Pips"/>, not the numbers.</summary>
    public int Durability { get; init; }

    /// <summary>The most this kind holds; 0 = no durability (a stone, a pouch, a cloak).</summary>
    public int MaxDurability { get; init; }

    /// <summary>True when the item has durability and has lost some of it.</summary>
    public bool Damaged => MaxDurability > 0 && Durability < MaxDurability;

    /// <summary>The pips the card's durability strip lights, as <see cref="DurabilityPipRule"/> counts them.</summary>
    public int Pips => DurabilityPipRule.Lit(Durability, MaxDurability);

    /// <summary>Sockets cut into the item; 0 = none.</summary>
    public int RuneSlots { get; init; }

    /// <summary>What's set into the sockets, in slot order — name + socket cost.</summary>
    public IReadOnlyList<ItemRune> Runes { get; init; } = Array.Empty<ItemRune>();

    /// <summary>The quality band, riding beside <see cref="Rarity"/> — not in its place.</summary>
    public int Band { get; init; }

    /// <summary>The key naming the band's property; empty by default.</summary>
    public string PropertyKey { get; init; } = "";

    /// <summary>Whether the item carries a maker's mark.</summary>
    public bool MakersMark { get; init; }

    /// <summary>The maker's name shown on the sheet's set line; empty by default.</summary>
    public string MakerName { get; init; } = "";
}
