/*
 * Integer-only geometry for positions and velocities: a square root, squared distance, scaling a
 * vector to a length, snapping a direction to one of eight octants and back, and interpolation.
 * Octant 0 is +x and each step turns 45 degrees toward +y. OctantVector returns directions scaled
 * to length 1000, and the diagonals are 707 per axis.
 */
using System.Numerics;
using Obririx.Sim.Kernel;
namespace Calrivan.World.Ports;

public static class IntGeometry
{
    public const int OctantScale = 1000;

    public static long ISqrt(long v)
    {
        if (v <= 0) return 0;
        var bits = 64 - BitOperations.LeadingZeroCount((ulong)v);
        // This is Newton's method started at a power of two above the root, stopped once a step no
        // longer decreases; the two loops below correct any remaining off-by-one so r is the floor
        // root.
        var x = 1UL << ((bits + 1) / 2);
        for (ulong c = (ulong)v; ;)
        {
            var y = (x + c / x) >> 1;
            if (y >= x) break;
            x = y;
        }
        var r = (long)x;
        while (r * r > v) r--;
        while ((r + 1) * (r + 1) <= v) r++;
        return r;
    }

    public static long DistSq(int ax, int ay, int bx, int by)
    {
        var dx = (long)ax - bx; var dy = (long)ay - by;
        return dx * dx + dy * dy;
    }

    public static void ScaleTo(int dx, int dy, int speed, out int vx, out int vy)
    {
        var m = ISqrt((long)dx * dx + (long)dy * dy);
        if (m == 0) { vx = 0; vy = 0; return; }
        vx = (int)((long)dx * speed / m);
        vy = (int)((long)dy * speed / m);
    }

    public static byte Octant(int dx, int dy)
    {
        var ax = IntMath.Abs((long)dx); var ay = IntMath.Abs((long)dy);
        // 53/128 is about 0.414, close to tan 22.5 degrees, so a direction within that angle of an
        // axis snaps to that axis's octant.
        if (ay * 128 <= ax * 53) return (byte)(dx >= 0 ? 0 : 4);
        if (ax * 128 <= ay * 53) return (byte)(dy >= 0 ? 2 : 6);
        if (dx >= 0) return (byte)(dy >= 0 ? 1 : 7);
        return (byte)(dy >= 0 ? 3 : 5);
    }

    public static void OctantVector(byte octant, out int x, out int y)
    {
        switch (octant & 7)
        {
            case 0: x = 1000; y = 0; break;
            case 1: x = 707; y = 707; break;
            case 2: x = 0; y = 1000; break;
            case 3: x = -707; y = 707; break;
            case 4: x = -1000; y = 0; break;
            case 5: x = -707; y = -707; break;
            case 6: x = 0; y = -1000; break;
            default: x = 707; y = -707; break;
        }
    }

    /// <summary>
    /// A non-positive den yields b, so a zero-length span lands at the end.
    /// </summary>
    public static int Lerp(int a, int b, long num, long den) =>
        den <= 0 ? b : a + (int)((b - a) * num / den);
}
