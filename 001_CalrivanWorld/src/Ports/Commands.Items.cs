using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Split <paramref name="Count"/> items off the bag stack at <paramref name="From"/> into <paramref name="To"/>.</summary>
public sealed record SplitStackCommand(byte From, byte To, ushort Count) : Command;

/// <summary>Destroy a bag item outright. The item id is included so the handler can
/// verify the slot still holds that item.</summary>
public sealed record DestroyItemCommand(byte Slot, long ItemId) : Command;

/// <summary>Re-sort the bag.</summary>
public sealed record SortBagCommand() : Command;

/// <summary>
/// Put an item into a character's bag. Every kind of grant resolves to this command,
/// differing only in <see cref="Source"/>.
///
/// The trade fields and the piece fields (<see cref="Grade"/>, <see cref="Property"/>,
/// <see cref="MakerId"/>) are optional and set through initializers.
/// </summary>
public sealed record GrantItemCommand(
    EntityId Entity,
    uint Def,
    ushort Count,
    ItemSource Source,
    uint SourceDef) : Command
{
    /// <summary>
    /// Stays 0 unless set by an initializer, as does TradeUntilTick. Neither trade field affects
    /// IsPiece.
    /// </summary>
    public uint TradeParty { get; init; }

    public long TradeUntilTick { get; init; }

    /// <summary>
    /// Zero counts as no grade. Any non-zero value makes IsPiece true, even when Property and
    /// MakerId stay zero.
    /// </summary>
    public byte Grade { get; init; }

    /// <summary>
    /// As with Grade, zero means unset, and a non-zero value on its own marks the grant as a piece.
    /// </summary>
    public uint Property { get; init; }

    /// <summary>
    /// Zero means no maker. Any other value by itself makes IsPiece true.
    /// </summary>
    public long MakerId { get; init; }

    /// <summary>Whether this grant is a single piece: any of a non-zero
    /// <see cref="Grade"/>, <see cref="Property"/> or <see cref="MakerId"/>.</summary>
    public bool IsPiece => Grade != 0 || Property != 0 || MakerId != 0;
}

/// <summary>Move the item <paramref name="ItemId"/> at <paramref name="Slot"/> of
/// <paramref name="From"/> into <paramref name="To"/>.</summary>
public sealed record TransferItemCommand(EntityId From, byte Slot, long ItemId, EntityId To) : Command;

/// <summary>Wear the item at <paramref name="BagSlot"/> on the body slot <paramref name="Slot"/>.</summary>
public sealed record EquipCommand(byte BagSlot, byte Slot) : Command;

/// <summary>Take the item off the body slot <paramref name="Slot"/> into <paramref name="BagSlot"/>.</summary>
public sealed record UnequipCommand(byte Slot, byte BagSlot) : Command;
