namespace Calrivan.World.Ports;

/// <summary>The surface the bearer carries and the shape it lays.</summary> <param name="SizeMm">Zero lays nothing, whatever the shape.</param>
public readonly record struct SurfaceSpec(SurfaceType Type, SurfaceShape Shape, int SizeMm, int DurationTicks)
{
    /// <summary>
    /// A type of None, or a size of zero or less, lays nothing.
    /// </summary>
    public bool Lays => Type != SurfaceType.None && SizeMm > 0;
}
