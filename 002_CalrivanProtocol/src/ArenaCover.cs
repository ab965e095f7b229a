using System;

namespace Calrivan.Protocol;

// A prop standing in an arena: a cylinder of RadiusMm when RadiusMm > 0,
// else a box of HalfX by HalfZ.

public readonly record struct ArenaCover(string Look, int X, int Z, int RadiusMm, int HalfX, int HalfZ, bool Tall)
{
    public bool IsCircle => RadiusMm > 0;

    /// <summary>
    /// True when a circle of radius mm at (x, z) stays off the prop. Touching counts as clear.
    /// Longs keep the squares from overflowing.
    /// </summary>
    public bool Clear(int x, int z, int mm)
    {
        long dx = Math.Abs((long)x - X), dz = Math.Abs((long)z - Z);
        if (IsCircle)
        {
            long reach = (long)RadiusMm + mm;
            return dx * dx + dz * dz >= reach * reach;
        }
        // These are the gaps outside the box on each axis. With half 1000 by 500, a point 2000
        // away on x and mm 1000, the gap is 1000, which is clear.
        long gx = Math.Max(0, dx - HalfX), gz = Math.Max(0, dz - HalfZ);
        return gx * gx + gz * gz >= (long)mm * mm;
    }

    /// <summary>
    /// A circle's bounding half-size, as used by the wall check.
    /// </summary>
    public (int X, int Z) Half => IsCircle ? (RadiusMm, RadiusMm) : (HalfX, HalfZ);
}
