namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

// === Durability / repair ===

/// <summary>
/// Test-only primitive: set a wear slot's Durability to a literal value,
/// bypassing the normal punish/repair path (which is randomized, so
/// death/repair costs can't be deterministically asserted otherwise).
/// </summary>
public sealed record TestSetDurabilityCommand(byte Slot, int Durability) : Command;
/// <summary>
/// Wear is a ushort, limited to 0 through 65535, unlike the int Durability of the test command.
/// </summary>
public sealed record SetWornWearCommand(
    EntityId Entity, byte Slot, uint ExpectDef, long ExpectItemId, ushort Wear) : Command;
public sealed record SetBagWearCommand(
    EntityId Entity, byte Slot, uint ExpectDef, long ExpectItemId, ushort Wear) : Command;

/// <summary>Why a <see cref="DurabilityEvent"/> was raised.</summary>
public enum DurabilityChange
{
    PunishedOnDeath,
    RepairCostRefunded,
    RepairCostCharged,
}

/// <summary>
/// A change to an owner's gear durability, with the points affected and the
/// cost involved.
/// </summary>
public sealed record DurabilityEvent(
    EntityId Owner, DurabilityChange Change, int Points, long Cost) : SimEvent;

/// <summary>Inbound result of a Worn mutation.</summary>
public readonly record struct WearMessage(int Points)
{
    /// <summary>
    /// Defaults to 511, the low nine bits set; default(WearMessage) skips this initializer and
    /// leaves Slots at 0.
    /// </summary>
    public ushort Slots { get; init; } = 511;
}

/// <summary>Inbound result of a revive attempt.</summary>
public readonly record struct RevivedMessage(int Helpers)
{
    public bool Run { get; init; }
}
