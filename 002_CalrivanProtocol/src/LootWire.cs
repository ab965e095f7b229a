/*
 * Chest state and loot op bytes, where Open, PickUpPile and Transfer alias Opened, PickUp and
 * Give.
 */
namespace Calrivan.Protocol;

public enum LootChestState : byte
{
    Ready = 0,
    Opened = 1,
    Closed = 2,
    Locked = 3,
    Empty = 4,
    Open = Opened,
}

public enum LootOp : byte
{
    PickUp = 1,
    Give = 2,
    OpenChest = 3,
    CloseChest = 4,
    PickUpPile = PickUp,
    Transfer = Give,
}
