namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// Le joueur ouvre le shop d'un NPC marchand → lance la fiche + l'inventaire.
public sealed record VendorOpenCommand(EntityId Npc) : Command;
