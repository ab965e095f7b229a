using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Cancel an outstanding order.</summary>
public sealed record MarketCancelCommand(EntityId Npc, long Owner, long OrderId) : Command;

/// <summary>Collect the proceeds of a market line.</summary>
public sealed record MarketCollectCommand(EntityId Npc, long Owner, byte Line) : Command;

/// <summary>Load port markets from a snapshot.</summary>
public sealed record LoadMarketCommand(byte[] Data) : Command;
