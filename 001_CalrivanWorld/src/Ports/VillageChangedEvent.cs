using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A board was brought to life. The village's Brought, and the set of lit
/// boards, changed in step (one transaction), before this event committed.</summary>
public sealed record VillageChangedEvent(int Village) : SimEvent;
