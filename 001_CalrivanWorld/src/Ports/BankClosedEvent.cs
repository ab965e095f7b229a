namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// <summary>
/// <paramref name="Npc"/> turned away <paramref name="Player"/>'s bank request.
/// </summary>
public sealed record BankClosedEvent(int Player, EntityId Npc) : SimEvent;
