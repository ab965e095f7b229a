namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// <summary>
/// Crédite des pièces au joueur local. Commande de TEST.
/// </summary>
public sealed record TestGrantCoinsCommand(long Amount) : Command;
