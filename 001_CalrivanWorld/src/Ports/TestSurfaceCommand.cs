using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Dev-harness command: lay a surface of <see cref="Type"/> with radius <see cref="RadiusMm"/>.
/// </summary>
public sealed record TestSurfaceCommand(SurfaceType Type, int RadiusMm) : Command;
