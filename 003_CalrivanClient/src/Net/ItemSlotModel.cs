namespace Calrivan.Client.Net;

/// <summary>One occupied bag/box cell: resolved def/count + server flags. Empty cells are omitted (decoder skips Def==0).
/// Wear / Grade / Property / MakerId / Rune0..2 mirror the 0x42 ItemSlotEntry; tooltip-only "preview" rows leave them 0.</summary>
public readonly record struct ItemSlotModel(
    int Slot,
    uint Def,
    int Count,
    long ItemId,
    bool Bound,
    long TradeUntilTick,
    bool Pending)
{
    /// <summary>
    /// Init-only and outside the constructor, so rows built without an initializer keep these at 0;
    /// record equality still compares them.
    /// </summary>
    public int Wear { get; init; }
    public int Grade { get; init; }
    public uint Property { get; init; }
    public long MakerId { get; init; }
    public uint Rune0 { get; init; }
    public uint Rune1 { get; init; }
    public uint Rune2 { get; init; }
}
