using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Fact: BARK said <Line>. Carries the definition so the relay reads its lines
/// without asking anyone.
public sealed record NpcBarkEvent(
    EntityId Npc,
    uint NpcDef,
    int Line
) : SimEvent;
