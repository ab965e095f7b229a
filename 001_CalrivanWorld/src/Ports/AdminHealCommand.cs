using Obririx.Sim.Kernel;
namespace Calrivan.World.Ports;

/// Admin command to heal the player.
public sealed record AdminHealCommand : Command;
