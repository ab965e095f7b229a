using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A repair at a smith: <paramref name="Target"/> names what is
/// repaired, <paramref name="Slot"/> or <paramref name="ItemId"/> which one.
/// </summary>
public sealed record SmithRepairCommand(
  EntityId Npc,
  RepairTarget Target,
  byte Slot = 0,
  long ItemId = 0L) : Command;

/// <summary>
/// Using one bag-carried repair kit: restores up to
/// <see cref="DurabilityRules.KitRepair"/> clicks.
/// </summary>
public sealed record UseRepairKitCommand(byte BagSlot) : Command;
