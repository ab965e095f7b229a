/*
 * Test command; ViewMs defaults to NoLandTick, so unset reads as -1.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record TestCounterCommand : Command
{
    public long ViewMs { get; init; } = CommitWindow.NoLandTick;
}
