namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// Le joueur achète `Count` exemplaire(s) de l'article de fiche `Item` (Def) chez
/// le marchand `Npc`.
public sealed record VendorBuyCommand(EntityId Npc, uint Item, ushort Count) : Command;
