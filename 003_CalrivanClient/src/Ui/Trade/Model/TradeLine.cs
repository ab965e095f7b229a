namespace Calrivan.Client.Ui.Trade.Model;

/// <summary>
/// One stack, named like the backpack rows name theirs. <c>Def</c> is the item content's hash
/// (0 means the slot is empty); <c>ItemId</c> is the inventory's id and rides with the entry —
/// the same content in two slots is two lines. <c>Tradable</c> false keeps the stack in the bag.
/// </summary>
public sealed record TradeLine(
    int Slot,
    uint Def,
    int Count,
    long ItemId,
    bool Tradable = true);
