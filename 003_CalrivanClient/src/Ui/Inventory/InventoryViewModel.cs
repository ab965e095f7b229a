using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Calrivan.Client.Ui.Items;

namespace Calrivan.Client.Ui.Inventory;

/// <summary>
/// Read model + move intents for the inventory screen. It owns no item
/// truth; every question is answered by the live <see cref="IInventorySource"/>.
/// </summary>
public sealed class InventoryViewModel : ISlotModel
{
    private readonly IInventorySource _source;

    /// <summary>Used by <see cref="Actions"/> ids; shared with the screen.</summary>
    public const string GivePrefix = "give:";
    public const string UseKit = "use_kit";

    public InventoryViewModel(IInventorySource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // Nothing here detaches this handler, so it stays for the source's lifetime.
        _source.Changed += () => Changed?.Invoke();
    }

    public event Action? Changed;
    /// <summary>
    /// Subscriptions go straight to the source, which decides whether they ever fire.
    /// </summary>
    public event Action<string>? Rejected
    {
        add => _source.Rejected += value;
        remove => _source.Rejected -= value;
    }

    /// <summary>Escape hatch for actions this interface does not name.</summary>
    public IInventorySource Source => _source;

    public ItemView? At(SlotRef slot) => slot.Container switch
    {
        "bag" when slot.Index >= 0 && slot.Index < _source.Bag.Count => _source.Bag[slot.Index],
        "equip" when slot.Index >= 0 && slot.Index < InventoryRules.EquipSlots.Count
            => _source.Equipment.TryGetValue(InventoryRules.EquipSlots[slot.Index], out var equipped) ? equipped : null,
        _ => null,
    };

    /// <summary>
    /// The fitting-slot rule: the item must fit the target slot, and whatever
    /// it would swap with must fit back into the source slot.
    /// </summary>
    public bool CanPlace(SlotRef from, SlotRef to)
    {
        var item = At(from);
        // Count is ignored, so rejections specific to splits come only from Move.
        if (item is null || !InventoryRules.Accepts(to, item)) return false;

        var target = At(to);
        // A same-id stack with room merges; anything else is a swap.
        return target is null
               || (target.Id == item.Id && target.Stacks && target.Count < target.StackMax)
               || InventoryRules.Accepts(from, target);
    }

    public MoveResult Move(SlotRef from, SlotRef to, int count) => _source.Move(from, to, count);

    /// <summary>
    /// The equipped piece an item would replace, so the detail pane can
    /// state the comparison instead of only the item's own numbers. Null
    /// when nothing of that kind is worn.
    /// </summary>
    public ItemView? EquippedFor(ItemView item)
    {
        // An empty EquipSlot marks an item that cannot be worn.
        if (item.EquipSlot.Length == 0) return null;
        // Slots are scanned in EquipSlots order, so with two fitting sockets only the first
        // occupied one is returned.
        for (var i = 0; i < InventoryRules.EquipSlots.Count; i++)
        {
            if (!InventoryRules.Fits(item, InventoryRules.EquipSlots[i])) continue;
            var worn = At(Equip(i));
            if (worn is not null) return worn;
        }
        return null;
    }

    /// <summary>The outline doll names an empty socket by what it is for.</summary>
    public string EmptyLabel(SlotRef slot)
        => slot.Container == "equip" && slot.Index >= 0 && slot.Index < InventoryRules.EquipSlots.Count
            ? "slot." + InventoryRules.EquipSlots[slot.Index]
            : "";

    /// <summary>
    /// Counts occupied cells, not items: a stack of 37 counts once.
    /// </summary>
    public int BagUsed => _source.Bag.Count(i => i is not null);

    /// <summary>
    /// Splits half a stack into the first free bag cell without a drag.
    /// Rejects when there is no split to make.
    /// </summary>
    public MoveResult SplitHalf(SlotRef slot)
    {
        var item = At(slot);
        if (item is null || item.Count <= 1) return MoveResult.Reject("ui.reject.split_target");
        // Half rounds down: from 37, 18 move to a free cell and 19 stay; a count of 1 is rejected
        // because its half would be zero.
        return _source.Split(slot, item.Count / 2);
    }

    /// <summary>
    /// Permanent removal.
    /// </summary>
    public MoveResult Destroy(SlotRef slot, string itemId) => _source.Destroy(slot, itemId);

    /// <summary>
    /// Equips the item into the first equip slot it fits, preferring an
    /// empty socket but falling back to a replacement. Rejects without a
    /// fitting socket.
    /// </summary>
    public MoveResult EquipFrom(SlotRef slot)
    {
        var item = At(slot);
        if (item is null) return MoveResult.Reject("ui.reject.empty");

        var fitting = Enumerable.Range(0, InventoryRules.EquipSlots.Count)
            .Where(i => InventoryRules.Fits(item, InventoryRules.EquipSlots[i]))
            .ToArray();
        if (fitting.Length == 0) return MoveResult.Reject("ui.reject.slot");

        // An empty fitting socket is preferred, otherwise the first fitting one, which makes the
        // move a swap.
        var target = fitting.FirstOrDefault(i => At(Equip(i)) is null, fitting[0]);
        // A count of 0 moves the whole item.
        return _source.Move(slot, Equip(target), 0);
    }

    /// <summary>
    /// Removes an equipped piece into the first free bag cell. The
    /// counterpart to <see cref="EquipFrom"/>. Rejects when the bag has no
    /// free cell.
    /// </summary>
    public MoveResult Unequip(SlotRef slot)
    {
        // -1 marks a full bag; the slot's container is not checked.
        var free = Enumerable.Range(0, _source.Bag.Count).FirstOrDefault(i => _source.Bag[i] is null, -1);
        return free >= 0 ? _source.Move(slot, Bag(free), 0) : MoveResult.Reject("ui.reject.bag_full");
    }

    /// <summary>
    /// The display label for a give action id, or "" when the action is not a
    /// give one.
    /// </summary>
    public string GiveName(SlotRef slot, string actionId)
    {
        // The id must match a current target exactly, so a target that is no longer offered yields
        // "".
        if (_source is not IHandoverSource handover || !actionId.StartsWith(GivePrefix, StringComparison.Ordinal)) return "";
        foreach (var (targetId, name) in handover.GiveTargets(slot))
        {
            if (GivePrefix + targetId == actionId) return name;
        }
        return "";
    }

    public MoveResult UseRepairKit(SlotRef slot)
        => _source is IRepairKitSource repairs ? repairs.UseRepairKit(slot) : MoveResult.Reject("ui.reject.slot");

    /// <summary>
    /// A named give action for the selected item, rejected when the source
    /// cannot hand items over or the id is not a give one.
    /// </summary>
    public MoveResult Give(SlotRef slot, string actionId)
    {
        if (_source is not IHandoverSource handover || !actionId.StartsWith(GivePrefix, StringComparison.Ordinal))
        {
            return MoveResult.Reject("ui.reject.slot");
        }
        // Only the target id is passed on: "give:abc" becomes "abc".
        return handover.Give(slot, actionId[GivePrefix.Length..]);
    }

    /// <summary>
    /// Item-page action state: the affordances follow the item, and each
    /// row says whether it is currently available.
    /// </summary>
    public IReadOnlyList<(string Id, string LabelKey, bool Enabled)> Actions(SlotRef slot)
    {
        var item = At(slot);
        if (item is null) return Array.Empty<(string, string, bool)>();

        var actions = new List<(string, string, bool)>();
        if (slot.Container == "bag" && item.EquipSlot.Length > 0)
        {
            actions.Add(("equip", "ui.inventory.equip", true));
        }
        if (slot.Container == "equip")
        {
            actions.Add(("unequip", "ui.inventory.unequip", true));
        }
        if (_source is IRepairKitSource repairs && repairs.IsRepairKit(slot))
        {
            // The kit action goes first, ahead of equip and unequip.
            actions.Insert(0, (UseKit, "ui.inventory.use_kit", true));
        }
        if (_source is IHandoverSource handover)
        {
            foreach (var (targetId, _) in handover.GiveTargets(slot))
            {
                actions.Add((GivePrefix + targetId, "ui.inventory.give", true));
            }
        }
        if (item.Stacks)
        {
            // Splitting needs somewhere to put the other half.
            var room = _source.Bag.Any(i => i is null);
            // Split stays listed but disabled when the stack is 1 or no cell is free.
            actions.Add(("split", "ui.inventory.split", item.Count > 1 && room));
        }
        // Destroy is always offered and always comes last.
        actions.Add(("destroy", "ui.inventory.destroy", true));
        return actions;
    }

    /// <summary>
    /// Canonical, id-based account of where each item lives, for state dumps.
    /// </summary>
    public string StateText()
    {
        var sb = new StringBuilder();
        for (var i = 0; i < _source.Bag.Count; i++)
        {
            // A bag entry reads like "bag:0=wolf_peltx37" followed by a wear suffix; equip entries
            // leave out the count.
            if (_source.Bag[i] is { } item) sb.Append(" bag:").Append(i).Append('=').Append(item.Id).Append('x').Append(item.Count).Append(Wear(item));
        }
        for (var i = 0; i < InventoryRules.EquipSlots.Count; i++)
        {
            if (At(Equip(i)) is { } item) sb.Append(" equip:").Append(i).Append('=').Append(item.Id).Append(Wear(item));
        }
        // Strips the leading separator; an empty inventory gives "".
        return sb.ToString().TrimStart();
    }

    private static string Wear(ItemView item)
        => item.Damaged ? "~" + item.Pips.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";

    public static SlotRef Bag(int index) => new("bag", index);
    public static SlotRef Equip(int index) => new("equip", index);
}
