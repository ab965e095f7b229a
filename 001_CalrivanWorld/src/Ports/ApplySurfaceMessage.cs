using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Cast a surface spell: ignite whatever sits in a shape, then lay the surface.</summary>
public readonly record struct ApplySurfaceMessage(
    SurfaceShape Shape, int X, int Y, int X1, int Y1, int SizeMm, SurfaceType Type,
    int DurationTicks, SurfaceSource Source)
{
    /// <summary>
    /// Init-only, so positional construction leaves it false.
    /// </summary>
    public bool IgniteOnly { get; init; }
}
