/*
 * Command carrying a bag slot and an item id for salvage.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record SalvageCommand(
    byte BagSlot,
    long ItemId
) : Command;
