using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>First time the watching player steps onto a place point this life (<c>Place</c> is the bit).</summary>
public sealed record PlaceDiscoveredEvent(int Player, EntityId Entity, uint Place) : SimEvent;
