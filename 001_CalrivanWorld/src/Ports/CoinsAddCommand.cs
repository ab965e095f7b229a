using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Credits coins to an entity. Rejected past the wallet's cap.
/// </summary>
public sealed record CoinsAddCommand(EntityId Entity, long Amount, CoinReason Reason, uint Subject = 0) : Command;
