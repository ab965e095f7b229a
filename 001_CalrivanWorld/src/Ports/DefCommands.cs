using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Spawns the nodes.
public sealed record SpawnNodesCommand : Command;

// The gather minigame.

/// Take the node in front of the player.
public sealed record GatherStartCommand(int Node) : Command;

/// Fired from the view when the swing's midpoint lands on the target. Carries
/// the view's clock, because a swing the tick timed out has to miss.
public sealed record GatherSwingCommand : Command
{
    /// <summary>
    /// Stays -1 unless the view stamps its clock on the swing.
    /// </summary>
    public long ViewMs { get; init; } = -1;
}
