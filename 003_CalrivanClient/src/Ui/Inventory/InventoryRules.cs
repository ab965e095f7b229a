using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Inventory;

using Items;

/// <summary>
/// The paper-doll layout and the rules that stop an item going where it cannot
/// work.  The client owns no item table, so it recognises an id only as
/// "has an equip_slot" (<see cref="ItemView.EquipSlot"/>).
/// </summary>
public static class InventoryRules
{
    /// <summary>The container the server streams both ways.</summary>
    public const string BagContainer = "bag";

    /// <summary>The container the paper doll is kept in.</summary>
    public const string EquipContainer = "equip";

    /// <summary>
    /// Bag slots on screen.  The reference is the initial layout, not a ceiling.
    /// </summary>
    public const int BagSize = 24;

    /// <summary>
    /// Upper bound on one stack, not enforced client-side: the server builds the
    /// bag and owns every rule that can change.
    /// </summary>
    public const int StackMax = 50;

    /// <summary>Rejection text key: nothing to move.</summary>
    public const string RejectEmpty = "ui.reject.empty";

    /// <summary>The item cannot be worn in that place.</summary>
    public const string RejectSlot = "ui.reject.slot";

    /// <summary>Splitting off a part of a full stack has nothing to do.</summary>
    public const string RejectStackFull = "ui.reject.stack_full";

    /// <summary>One item cannot turn into a part of itself.</summary>
    public const string RejectSplitTarget = "ui.reject.split_target";

    /// <summary>No empty bag slot to split onto.</summary>
    public const string RejectBagFull = "ui.reject.bag_full";

    /// <summary>
    /// The server's view no longer carries the item at that slot.
    /// </summary>
    public const string RejectStale = "ui.reject.stale";

    /// <summary>json key → slot id.  Order is display order, top to bottom.</summary>
    public static readonly IReadOnlyList<string> EquipSlots = new[]
    {
        "head", "chest", "legs", "hands", "feet", "cloak", "weapon1", "weapon2", "offhand",
    };

    /// <summary>
    /// "weapon" lands in either hand, keeping the old single-slot stub working
    /// against a two-hand layout.
    /// </summary>
    public static bool Fits(ItemView item, string equipSlot)
    {
        // An item with no equip_slot fits no doll slot, so an unrecognised id can never be worn.
        if (item.EquipSlot.Length == 0)
        {
            return false;
        }

        // Any other slot must match exactly. For example, "weapon" fits "weapon1" and "weapon2" by
        // prefix, but not "offhand".
        return item.EquipSlot == equipSlot
               || (item.EquipSlot == "weapon" && equipSlot.StartsWith("weapon", StringComparison.Ordinal));
    }

    /// <summary>May this item go into that slot at all?</summary>
    public static bool Accepts(SlotRef slot, ItemView item)
    {
        // The bag takes any item, wearable or not.
        if (slot.Container == BagContainer)
        {
            return true;
        }

        // The index is bounds-checked before the list lookup, so a stray index rejects instead of
        // throwing. There are nine slots, so only indexes 0 to 8 pass.
        return slot.Container == EquipContainer
               && slot.Index >= 0
               && slot.Index < EquipSlots.Count
               && Fits(item, EquipSlots[slot.Index]);
    }
}
