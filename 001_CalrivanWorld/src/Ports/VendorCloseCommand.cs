namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// Le joueur referme le shop (X) → ferme la fiche + l'inventaire.
public sealed record VendorCloseCommand : Command;
