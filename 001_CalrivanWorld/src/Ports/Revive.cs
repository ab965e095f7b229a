using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/////
// THE HELPERS' REVIVE
/////

/// <summary>A player's intent to revive the fallen player the command names.</summary>
public sealed record ReviveCommand(EntityId Target) : Command;

/// <summary>A player has been brought back up by a reviver, with the helpers left and the hp it
/// stands on.</summary>
public sealed record PlayerRevivedEvent(int Player, int Reviver, int Helpers, int Hp) : SimEvent;
