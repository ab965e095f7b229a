using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>The day's log counter ticked.</summary>
public sealed record FishLogEvent(int Player, EntityId Entity) : SimEvent;
