using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Set the gear tier cap to `Tier`.
public sealed record SetGearTierCapCommand(int Tier) : Command;
