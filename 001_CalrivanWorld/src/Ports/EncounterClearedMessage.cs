/*
 * Message that the encounter in a slot was cleared, with its level.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct EncounterClearedMessage(uint Slot)
{
    public int Level { get; init; }
}
