/*
 * Pairs the current and previous land tick; None marks both with NoLandTick.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct LandTicks(long Tick, long PrevTick)
{
    public static readonly LandTicks None = new(Tick: CommitWindow.NoLandTick, PrevTick: CommitWindow.NoLandTick);
}
