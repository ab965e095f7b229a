using System;
using System.Collections.Generic;
using Calrivan.Client.Ui.Items;

namespace Calrivan.Client.Ui.Inventory;

/// <summary>
/// Reads the bag and the equipment off the live session and forwards moves, for <c>InventoryScreen</c>.
/// </summary>
public interface IInventorySource
{
    public IReadOnlyList<ItemView> Bag { get; }
    /// <summary>
    /// Equipment is keyed by string, while Bag is indexed by position.
    /// </summary>
    public IReadOnlyDictionary<string, ItemView> Equipment { get; }

    /// <summary>A move between two slots. Returns what the window should expect to happen, so a denied move can be
    /// drawn as denied instead of flickering.</summary>
    public MoveResult Move(SlotRef from, SlotRef to, int count);

    /// <summary>
    /// Splits <c>count</c> out of a bag stack into a free slot.
    /// </summary>
    public MoveResult Split(SlotRef from, int count);

    /// <summary>
    /// Takes the item id as well as the slot, so the item is named and not only its position.
    /// </summary>
    public MoveResult Destroy(SlotRef slot, string itemId);

    public event Action? Changed;

    /// <summary>One refused move.</summary>
    public event Action<string>? Rejected;
}
