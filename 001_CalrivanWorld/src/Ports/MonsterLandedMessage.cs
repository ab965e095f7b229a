using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A player took a monster hit — presentation-only (hit-stun, aggro) for clients.</summary>
public readonly record struct MonsterLandedMessage(EntityId Player);
