using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Spawn bootstrap: how many monsters to populate the village ring with.</summary>
public sealed record PopulateCommand(int Count) : Command;
