using System;
using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>One deterministic collision primitive of a zone's static solid layer.</summary>
public readonly struct ZoneCollider
{
    /// <summary>
    /// Q16 fixed-point 1.0. Cos and Sin are scaled by it, so a box's rotation components lie in
    /// -One..One.
    /// </summary>
    public const int One = 65536;

    public readonly ColliderKind Kind;
    /// <summary>Center x (millimetres).</summary>
    public readonly int X;
    public readonly int Y;
    /// <summary>Segment end point.</summary>
    public readonly int X1;
    public readonly int Y1;
    /// <summary>Circle radius / segment half-width (mm).</summary>
    public readonly int R;
    /// <summary>Box half-extents along the box's own (rotated) axes, mm.</summary>
    public readonly int HalfX;
    public readonly int HalfY;
    /// <summary>Box rotation as a Q16 cos/sin pair.</summary>
    public readonly int Cos;
    public readonly int Sin;

    /// <summary>
    /// Low and Material default to false and Stone, so every factory yields a plain stone collider.
    /// WithLow and WithMaterial then return adjusted copies.
    /// </summary>
    private ZoneCollider(
        ColliderKind kind, int x, int y, int x1, int y1, int r,
        int halfX, int halfY, int cos, int sin,
        bool low = false, SurfaceMaterial material = SurfaceMaterial.Stone)
    {
        Low = low;
        Material = material;
        Kind = kind;
        X = x;
        Y = y;
        X1 = x1;
        Y1 = y1;
        R = r;
        HalfX = halfX;
        HalfY = halfY;
        Cos = cos;
        Sin = sin;
    }

    public static ZoneCollider Circle(int x, int y, int r)
    {
        if (r < 0)
            throw new ArgumentOutOfRangeException(nameof(r));
        return new ZoneCollider(ColliderKind.Circle, x, y, 0, 0, r, 0, 0, 0, 0);
    }

    public static ZoneCollider Box(
        int x, int y, int halfX, int halfY, int cos = One, int sin = 0)
    {
        if (halfX < 0 || halfY < 0)
            throw new ArgumentOutOfRangeException(nameof(halfX));
        // Each rotation component is range-checked on its own; the pair is not tested against One.
        if (cos < -One || cos > One || sin < -One || sin > One)
            throw new ArgumentOutOfRangeException(nameof(cos));
        return new ZoneCollider(ColliderKind.Box, x, y, 0, 0, 0, halfX, halfY, cos, sin);
    }

    public static ZoneCollider Segment(
        int x0, int y0, int x1, int y1, int halfWidth)
    {
        if (halfWidth < 0)
            throw new ArgumentOutOfRangeException(nameof(halfWidth));
        return new ZoneCollider(
            ColliderKind.Segment, x0, y0, x1, y1, halfWidth, 0, 0, 0, 0);
    }

    /// <summary>Low passability. Part of identity: persisted and hashed through
    /// <see cref="Flags"/>.</summary>
    public readonly bool Low;

    /// <summary>What surface this collider is made of. Defaults to
    /// <see cref="SurfaceMaterial.Stone"/>. Part of identity, like
    /// <see cref="Low"/>.</summary>
    public readonly SurfaceMaterial Material;

    /// <summary>The collider's identity bits, persisted and hashed by the zone
    /// snapshot &#8212; the <see cref="Low"/> bit in bit 0 and the material in
    /// the bits above it.</summary>
    public byte Flags
        => (byte)((Low ? 1 : 0) | ((byte)Material << 1));

    public ZoneCollider WithLow(bool low)
        => new(Kind, X, Y, X1, Y1, R, HalfX, HalfY, Cos, Sin, low, Material);

    public ZoneCollider WithMaterial(SurfaceMaterial material)
        => new(Kind, X, Y, X1, Y1, R, HalfX, HalfY, Cos, Sin, Low, material);

    /// <summary>Inflated AABB for spatial hashing / broad rejection (mm).</summary>
    public void Bounds(int pad, out int minX, out int minY, out int maxX, out int maxY)
    {
        // The result is for broad-phase rejection only: it must contain the shape, but it need not
        // be tight.
        switch (Kind)
        {
            case ColliderKind.Circle:
                minX = X - R - pad;
                maxX = X + R + pad;
                minY = Y - R - pad;
                maxY = Y + R + pad;
                break;
            case ColliderKind.Box:
            {
                // world half-extent of a rotated box: |hx*cos|+|hy*sin|,
                // rounded up so it is never tight
                long ex = ((long)HalfX * IntMath.Abs(Cos)
                            + (long)HalfY * IntMath.Abs(Sin) + One - 1) >> 16;
                // Adding One - 1 before the shift rounds up. A box with HalfX 1000 and HalfY 500
                // turned a quarter (Cos 0, Sin One) gives ex 500 and ey 1000. At Cos = Sin = 46341
                // it gives ex (69511500 + 65535) >> 16 = 1061.
                long ey = ((long)HalfX * IntMath.Abs(Sin)
                            + (long)HalfY * IntMath.Abs(Cos) + One - 1) >> 16;
                minX = X - (int)ex - pad;
                maxX = X + (int)ex + pad;
                minY = Y - (int)ey - pad;
                maxY = Y + (int)ey + pad;
                break;
            }
            // Segment: the box spanning both end points, widened on every side by the half-width
            // R.
            default:
                minX = IntMath.Min(X, X1) - R - pad;
                maxX = IntMath.Max(X, X1) + R + pad;
                minY = IntMath.Min(Y, Y1) - R - pad;
                maxY = IntMath.Max(Y, Y1) + R + pad;
                break;
        }
    }

    public override string ToString()
    {
        // Only the kind's own fields are shown; X1, Y1, HalfX and friends are zero for the other
        // kinds.
        string shape = Kind switch
        {
            ColliderKind.Circle => $"circle({X},{Y} r{R})",
            ColliderKind.Box => $"box({X},{Y} h{HalfX}x{HalfY} rot{Cos}/{Sin})",
            _ => $"segment({X},{Y}-{X1},{Y1} hw{R})",
        };
        // Stone is the default material and is left out of the text, so the common case prints
        // just the shape.
        return (Low ? shape + " low" : shape)
            + (Material != SurfaceMaterial.Stone ? " " + Material : "");
    }
}
