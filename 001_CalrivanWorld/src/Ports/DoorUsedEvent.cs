/*
 * Immutable simulation event reporting that a player's entity used a door, with fade length and
 * direction.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record DoorUsedEvent(
    int Player,
    EntityId Entity,
    uint Door,
    int FadeTicks,
    bool Inward) : SimEvent;
