/*
 * Immutable records: commands to toggle an economy switch or to take and restore bag items, and
 * events reporting vendor changes and closes.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// -- Commands.

public sealed record SetEconomySwitchCommand(EconomySwitch Kind, bool Off) : Command;
/// <summary>
/// Names the expected definition and item id alongside the slot.
/// </summary>
public sealed record TakeBagItemCommand(EntityId Entity, byte Slot,
    uint ExpectDef, long ExpectItemId, ushort Count, ItemSource Reason) : Command;
public sealed record RestoreBagItemCommand(EntityId Entity,
    ItemStack Item, ItemSource Reason) : Command;

// -- Events.

public sealed record VendorChangedEvent(int Player, EntityId Npc, uint Vendor) : SimEvent;
public sealed record VendorClosedEvent(int Player, EntityId Npc) : SimEvent;
