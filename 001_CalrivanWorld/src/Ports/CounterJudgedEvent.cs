/*
 * Event recording a counter judgement; Inside holds when a land tick was matched.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record CounterJudgedEvent(
    int Player, EntityId Monster, long JudgedMs, long LandTick) : SimEvent
{
    public bool Inside => LandTick != CommitWindow.NoLandTick;
}
