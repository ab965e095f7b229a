namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// Le joueur vend `Count` exemplaire(s) du **cas** (par `Slot`+`ItemId` d'instance)
/// au marchand `Npc`.
public sealed record VendorSellCommand(EntityId Npc, byte Slot, long ItemId, ushort Count) : Command;
