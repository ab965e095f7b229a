using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Fact: the player's dialogue with the NPC closed.
public sealed record DialogueClosedEvent(
    int Player,
    EntityId Npc
) : SimEvent;
