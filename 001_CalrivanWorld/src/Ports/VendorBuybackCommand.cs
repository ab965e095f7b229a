namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// Le joueur rachète l'entrée de buyback `Index` de `Def` chez le marchand `Npc`.
public sealed record VendorBuybackCommand(EntityId Npc, byte Index, uint Def) : Command;
