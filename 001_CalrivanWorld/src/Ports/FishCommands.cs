using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Cast the line at a spot. The answer is a <see cref="FishCastEvent"/>.
/// </summary>
public sealed record FishCastCommand(int Spot) : Command;

/// <summary>
/// Plays one turn of the fight that is on right now.
/// </summary>
public sealed record FishPressCommand : Command
{
    /// <summary>How long after the view the press came, in milliseconds; -1 when unknown.</summary>
    public long ViewMs { get; init; } = -1;
}

/// <summary>
/// Reports a cast: who cast, from which entity, at which spot, the fish and the fight's setup.
/// </summary>
public sealed record FishCastEvent(
    int Player,
    EntityId Entity,
    int Spot,
    uint Fish,
    FishSetup Setup) : SimEvent;
