using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Fact: state became OPEN, showing <Node>. Seq echoes the command's client seq:
/// the opener needs to tell its own answer from a concurrent one.
public sealed record DialogueOpenedEvent(
    int Player,
    EntityId Npc,
    uint NpcDef,
    int Node,
    byte Seq
) : SimEvent;
