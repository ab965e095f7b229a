using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A pile dropped.</summary>
public sealed record LootPiledEvent(EntityId Owner, uint Pile, uint Def, ushort Count, int X, int Y)
    : SimEvent;

/// <summary>A pile timed out before anyone took it.</summary>
public sealed record LootPileExpiredEvent(EntityId Owner, uint Pile, uint Def, ushort Count)
    : SimEvent;

/// <summary>Open a chest.</summary>
public sealed record OpenChestCommand(uint Chest) : Command;

/// <summary>Close a chest.</summary>
public sealed record CloseChestCommand(uint Chest) : Command;

/// <summary>A chest appeared for a boss.</summary>
public sealed record LootChestSpawnedEvent(uint Chest, uint Boss, EntityId Monster, int X, int Y)
    : SimEvent;

/// <summary>A chest was opened.</summary>
public sealed record LootChestOpenedEvent(EntityId Owner, uint Chest, uint Boss)
    : SimEvent;

/// <summary>A chest was closed.</summary>
public sealed record LootChestClosedEvent(EntityId Owner, uint Chest)
    : SimEvent;
