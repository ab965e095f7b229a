/*
 * Keeps an in-memory inventory: a 24-cell bag and an equip array indexed in the same order as
 * InventoryRules.EquipSlots, seeded by the constructor, with null marking an empty cell. Move is
 * the single mutation path. It places an item into an empty cell, merges into a same-id stack with
 * room, or swaps two whole items. Split picks the first empty bag cell and hands the rest to Move.
 * Changed fires only after Move or Destroy has actually rewritten cells, so a no-op move raises
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Ui.Items;

namespace Calrivan.Client.Ui.Inventory;

/// <summary>
/// Seeded bag for the fixture world: enough variety to exercise stacking,
/// rarity art, a fitting chest piece and a full-ish grid.
/// </summary>
public sealed class FakeInventorySource : IInventorySource
{
    private readonly ItemView?[] _bag = new ItemView?[24];
    /// <summary>
    /// Index i here holds the item worn in the slot named InventoryRules.EquipSlots[i].
    /// </summary>
    private readonly ItemView?[] _equip = new ItemView?[InventoryRules.EquipSlots.Count];

    public FakeInventorySource()
    {
        _bag[0] = Material("wolf_pelt", 37);
        _bag[1] = Material("ember_resin", 50);
        _bag[2] = new("hearthbread", "item.hearthbread", ItemKind.Consumable, ItemRarity.Common, 6, 20, "", "hearthbread", Array.Empty<ItemStat>());
        _bag[3] = Gear("iron_sword", "weapon", ItemRarity.Fine, ("stat.might", 4), ("stat.finesse", 1));
        _bag[4] = Gear("leather_cap", "head", ItemRarity.Common, ("stat.armour", 3), ("stat.vigour", 1));
        _bag[5] = Gear("wool_cloak", "cloak", ItemRarity.Fine, ("stat.armour", 2), ("stat.lore", 2));
        // A second wolf_pelt stack gives the merge path in Move two same-id stacks to combine.
        _bag[8] = Material("wolf_pelt", 20);
        _bag[11] = new("cellar_key", "item.cellar_key", ItemKind.Key, ItemRarity.Common, 1, 1, "", "cellar_key", Array.Empty<ItemStat>());
        _equip[0] = Gear("padded_hood", "head", ItemRarity.Common, ("stat.armour", 2));
        _equip[1] = Gear("leather_jerkin", "chest", ItemRarity.Common, ("stat.armour", 5), ("stat.vigour", 1))
                     with { Durability = 84, MaxDurability = 100 };
        _equip[4] = Gear("worn_boots", "feet", ItemRarity.Common, ("stat.armour", 1))
                     with { Durability = 18, MaxDurability = 100 };
        _equip[6] = Gear("old_sword", "weapon", ItemRarity.Common, ("stat.might", 2))
                     with { Durability = 60, MaxDurability = 100 };
        _equip[7] = Gear("hunting_bow", "weapon", ItemRarity.Common, ("stat.finesse", 3));
    }

    public IReadOnlyList<ItemView?> Bag => _bag;
    /// <summary>
    /// Rebuilt on every read, pairing each slot id with the equip cell at the same index.
    /// </summary>
    public IReadOnlyDictionary<string, ItemView?> Equipment =>
        InventoryRules.EquipSlots.Select((id, i) => (id, i))
            .ToDictionary(p => p.id, p => _equip[p.i], StringComparer.Ordinal);

    public event Action? Changed;
    /// <summary>
    /// Handlers are discarded, so rejections reach callers only through the returned MoveResult.
    /// </summary>
    public event Action<string>? Rejected { add { } remove { } }

    public MoveResult Move(SlotRef from, SlotRef to, int count)
    {
        var item = Get(from);
        if (item is null) return MoveResult.Reject("ui.reject.empty");
        if (from == to) return MoveResult.Accepted;

        // Any count outside 1..Count-1 moves the whole stack. For a stack of 37, a count of 0 or
        // 37 moves 37, while a count of 10 moves 10 and is a split.
        var moving = count > 0 && count < item.Count ? count : item.Count;
        var isSplit = moving < item.Count;
        // A partial stack may never land in an equip cell, even when the item itself fits.
        if (!InventoryRules.Accepts(to, item) || (isSplit && to.Container == "equip"))
        {
            return MoveResult.Reject("ui.reject.slot");
        }

        var target = Get(to);
        if (target is null)
        {
            Set(to, item.WithCount(moving));
            Set(from, isSplit ? item.WithCount(item.Count - moving) : null);
        }
        else if (target.Id == item.Id && target.Stacks)
        {
            // For example, 37 pelts dropped on 20 with a max of 50 gives room 30, so the target
            // becomes 50 and the source keeps 7.
            var room = target.StackMax - target.Count;
            if (room <= 0) return MoveResult.Reject("ui.reject.stack_full");
            var added = Math.Min(room, moving);
            Set(to, target.WithCount(target.Count + added));
            Set(from, item.Count - added > 0 ? item.WithCount(item.Count - added) : null);
        }
        else if (!isSplit)
        {
            // A swap also needs the displaced item to fit back into the source cell.
            if (!InventoryRules.Accepts(from, target)) return MoveResult.Reject("ui.reject.slot");
            Set(to, item);
            Set(from, target);
        }
        else
        {
            // A partial stack cannot swap, because the source cell still holds the remainder.
            return MoveResult.Reject("ui.reject.split_target");
        }

        Changed?.Invoke();
        return MoveResult.Accepted;
    }

    public MoveResult Split(SlotRef from, int count)
    {
        var item = Get(from);
        if (item is null) return MoveResult.Reject("ui.reject.empty");
        // The split must leave at least one item on each side.
        if (count <= 0 || count >= item.Count) return MoveResult.Reject("ui.reject.split_target");
        // Moving onto an empty cell always takes Move's first branch.
        var free = Array.IndexOf(_bag, null);
        if (free < 0) return MoveResult.Reject("ui.reject.bag_full");
        return Move(from, new SlotRef("bag", free), count);
    }

    public MoveResult Destroy(SlotRef slot, string itemId)
    {
        var item = Get(slot);
        if (item is null) return MoveResult.Reject("ui.reject.empty");
        // The id check refuses the call if the cell now holds a different item than the caller
        // saw.
        if (item.Id != itemId) return MoveResult.Reject("ui.reject.stale");
        Set(slot, null);
        Changed?.Invoke();
        return MoveResult.Accepted;
    }

    private ItemView? Get(SlotRef slot)
    {
        var arr = Slots(slot);
        // An unknown container or an out-of-range index reads as empty rather than throwing.
        return arr is not null && slot.Index >= 0 && slot.Index < arr.Length ? arr[slot.Index] : null;
    }

    private void Set(SlotRef slot, ItemView? item) => Slots(slot)![slot.Index] = item;

    private ItemView?[]? Slots(SlotRef slot) => slot.Container switch
    {
        "bag" => _bag,
        "equip" => _equip,
        _ => null,
    };

    /// <summary>
    /// Materials stack up to 50.
    /// </summary>
    private static ItemView Material(string id, int count) => new(
        id, $"item.{id}", ItemKind.Material, ItemRarity.Common, count, 50, "", Icon(id), Array.Empty<ItemStat>());

    /// <summary>
    /// Gear is single and unstackable, with count 1 and max 1.
    /// </summary>
    private static ItemView Gear(string id, string slot, ItemRarity rarity, params (string stat, int value)[] stats) => new(
        id, $"item.{id}", ItemKind.Gear, rarity, 1, 1, slot, Icon(id), stats.Select(s => new ItemStat(s.stat, s.value)).ToArray());

    /// <summary>
    /// Ids without a mapping use themselves as the icon key.
    /// </summary>
    private static string Icon(string id) => id switch
    {
        "wolf_pelt" => "item.tardale.rootwolf_pelt",
        "old_sword" or "iron_sword" => "item.base.sword",
        "leather_cap" or "padded_hood" => "item.base.head_hood",
        "wool_cloak" => "item.base.cloak_wool",
        "leather_jerkin" => "item.base.chest_linen",
        "hunting_bow" => "item.base.bow",
        _ => id,
    };
}
