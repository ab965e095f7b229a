using System;

namespace Calrivan.Client.Ui.Items;

/// <summary>The slots a window draws: what sits in each, where it may go, and the move.</summary>
public interface ISlotModel
{
    public ItemView At(SlotRef slot);

    /// <summary>
    /// Asks before a move; Move still returns its own MoveResult.
    /// </summary>
    public bool CanPlace(SlotRef from, SlotRef to);

    public MoveResult Move(SlotRef from, SlotRef to, int count);

    /// <summary>What is worn where <paramref name="item"/> would go, for comparison.</summary>
    public ItemView EquippedFor(ItemView item);

    /// <summary>
    /// The label drawn in a slot that holds nothing.
    /// </summary>
    public string EmptyLabel(SlotRef slot);

    public event Action Changed;
}
