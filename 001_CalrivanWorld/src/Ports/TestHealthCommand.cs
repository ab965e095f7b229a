using Obririx.Sim.Kernel;
namespace Calrivan.World.Ports;

/// Test command carrying a health percent.
public sealed record TestHealthCommand(int Percent) : Command;
