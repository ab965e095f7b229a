using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Fact: the owner's part was hunted.
public sealed record PartHuntedEvent(
    EntityId Owner,
    uint Part
) : SimEvent;
