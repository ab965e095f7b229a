using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A player opened a port's market.</summary>
public sealed record MarketOpenedEvent(int Player, EntityId Npc, uint Market) : SimEvent;

/// <summary>A player's market window closed.</summary>
public sealed record MarketClosedEvent(int Player, EntityId Npc) : SimEvent;

/// <summary>A market's book changed for an item.</summary>
public sealed record MarketBookChangedEvent(uint Market, uint Item) : SimEvent;

/// <summary>An owner's state in a market changed.</summary>
public sealed record MarketOwnerChangedEvent(uint Market, long Owner) : SimEvent;
