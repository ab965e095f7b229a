/*
 * Command carrying an NPC, a bag slot, and Give and Want values.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record RenderPartsCommand(
    EntityId Npc,
    byte BagSlot,
    uint Give,
    uint Want
) : Command;
