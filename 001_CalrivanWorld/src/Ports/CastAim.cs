using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A ranged cast's own direction, in IntGeometry's 1000-grid, carried from the press to the
/// shot; the zero vector means no aim was set, and the cast travels where its thrower is facing.
/// </summary>
public readonly record struct CastAim(short X, short Y)
{
    /// <summary>The normalised length: the grid's 1000.</summary>
    public const int Length = 1000;
    /// <summary>
    /// The zero vector (0, 0): no aim set.
    /// </summary>
    public static readonly CastAim Facing = default;

    /// <summary>
    /// The bitwise or is nonzero exactly when either component is.
    /// </summary>
    public bool IsSet => (X | Y) != 0;
    public static CastAim Toward(int dx, int dy)
    {
        // A zero offset returns Facing before scaling. A scaled result of zero is also mapped to
        // Facing, so a set aim is never the zero vector.
        if ((dx | dy) == 0) return Facing;
        IntGeometry.ScaleTo(dx, dy, Length, out var x, out var y);
        return (x | y) == 0 ? Facing : new CastAim((short)x, (short)y);
    }
    /// <summary>
    /// Squares are taken in long so large offsets do not overflow int, and the root is capped at
    /// int.MaxValue. For example, (3000, 4000) gives 5000.
    /// </summary>
    public static int LengthOf(int dx, int dy)
        => (int)IntMath.Min(int.MaxValue, IntGeometry.ISqrt((long)dx * dx + (long)dy * dy));

    /// <summary>
    /// An unset aim falls back to the thrower's facing octant.
    /// </summary>
    public void Direction(byte facing, out int x, out int y)
    {
        if (IsSet) { x = X; y = Y; }
        else IntGeometry.OctantVector(facing, out x, out y);
    }

    /// <summary>
    /// X then Y, 4 bytes in all; Read takes them back in the same order.
    /// </summary>
    public void Write(SimWriter w)
    {
        w.WriteInt16(X);
        w.WriteInt16(Y);
    }
    public static CastAim Read(ref SimReader r)
        => new(r.ReadInt16(), r.ReadInt16());
}
