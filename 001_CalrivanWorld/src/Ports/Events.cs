using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Item commands,the world commands not in the three port leaves.</summary>
public sealed record GiveItemCommand(long ItemId, EntityId To) : Command;

/// <summary>Looting one pile,No Taking handed out,the corpse intact: an item
/// mover,apply moves the pile's items onto the picker and despawns it.</summary>
public sealed record LootPickUpCommand(uint Pile) : Command;

/// <summary>Exchange the worn piece in a slot for what was carried (00-8 section 4.12):
/// the load check counts the worn piece's weight back before the carried piece's is
/// added,one atomic trade,the store untouched on an overload or an empty bag. Put is the
/// carried piece the exchange is made with.</summary>
public sealed record ExchangeBagItemCommand(EntityId Entity, byte Slot, uint ExpectDef, long ExpectItemId,
    ItemStack Put) : Command;

/// <summary>A new item instance exists: an item-mover,apply adds count to the
/// owner's bag through the same routine a pickup uses,Errands consumes the
/// item_created seam from turn two. SourceDef is the source's own def (monster,
/// char,loot table,craft,place) — provenance that fixes the def's piece
/// bookkeeping (00-6 section 3.2/section 3.6,EB-118).</summary>
public sealed record ItemCreatedEvent(EntityId Owner, uint Def, ushort Count, long ItemId, ItemSource Source,
    uint SourceDef = 0) : SimEvent;

/// <summary>An instance changed holder (pickup,drop,give,equip,unequip,shop):
/// the one who-has-what delta. totals then equals total_items_created minus the
/// sum of every container's items — Errands asserts that residue is zero.</summary>
public sealed record ItemMovedEvent(EntityId From, EntityId To, uint Def, ushort Count, long ItemId,
    ItemSource Reason) : SimEvent;
