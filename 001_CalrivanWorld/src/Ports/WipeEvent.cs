using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/////
// THE TEAM IS GONE
/////

/// <summary>The keyframe that says every player on the floor is gone. It carries the player that
/// went down last, its killer, the tick the rise-again window closes, and the player count.</summary>
public sealed record WipeEvent(int Player, EntityId Killer, long RiseAtTick, int Players) : SimEvent;
