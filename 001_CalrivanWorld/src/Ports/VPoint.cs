/*
 * Integer plane distance: Dist squares the coordinate differences in 64-bit and takes a floor
 * square root by Newton iteration, so no floating point is involved.
 */
namespace Calrivan.World.Ports;

/// <summary>One point in the plane, in mm.</summary>
public readonly record struct VPoint(int X, int Z)
{
    public static int Dist(VPoint a, VPoint b)
    {
        long dx = a.X - b.X;
        long dz = a.Z - b.Z;
        return (int)ISqrt(dx * dx + dz * dz);
    }

    public static long ISqrt(long n)
    {
        if (n <= 0) return 0;
        long x = n;
        long y = (x + 1) / 2;
        // Newton steps shrink x until they stop falling, leaving floor(sqrt(n)); for n = 10, x
        // goes 10, 5, 3.
        while (y < x)
        {
            x = y;
            y = (x + n / x) / 2;
        }
        return x;
    }
}
