namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// <summary>
/// Débite des pièces d'une entité. `Rejeté` si solde insuffisant.
/// </summary>
public sealed record CoinsTakeCommand(EntityId Entity, long Amount, CoinReason Reason, uint Subject = 0) : Command;
