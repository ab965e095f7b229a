/*
 * Declares a slot model contract and item enums. The model looks up items by SlotRef, tests and
 * performs moves between two slots with a count, and raises Changed. The enums classify item kind,
 * rarity and tooltip rows.
 */
using System;

namespace Calrivan.Client.UiShell.Items;

public interface ISlotModel
{
    ItemView At(SlotRef slot);

    bool CanPlace(SlotRef from, SlotRef to);

    MoveResult Move(SlotRef from, SlotRef to, int count);

    ItemView EquippedFor(ItemView item);

    string EmptyLabel(SlotRef slot);

    event Action Changed;
}

public enum ItemKind
{
    Material,

    Gear,

    Consumable,

    Key,
}

public enum ItemRarity
{
    Common,

    Fine,
}

public enum TooltipRowKind
{
    Title,

    Subtitle,

    Section,

    Stat,

    Note,

    Use,

    Price,
}
