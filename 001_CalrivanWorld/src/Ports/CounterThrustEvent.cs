using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A player's counter-thrust on a monster.
/// </summary>
public sealed record CounterThrustEvent(int Player, EntityId Monster, long AtMs) : SimEvent
{
    /// <summary>The counter-<b>chop</b> rather than the thrust.</summary>
    public bool Chop { get; init; }
}
