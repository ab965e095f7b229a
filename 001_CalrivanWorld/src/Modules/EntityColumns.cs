using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// EntityTable column structure: capacity starts at one scene's worth
/// and DOUBLES, so the column arrays are sized to the LIVE set rather
/// than to a worst case.
/// </summary>
/// <remarks>
/// The doubling starts at one scene's worth — the first index past
/// it grows ONCE to 512.
/// </remarks>
internal static class EntityColumns
{
    /// <summary>The first capacity, and the floor of doubling.</summary>
    public const int InitialCapacity = 256;

    /// <summary>
    /// First capacity (one initial scene's worth, doubling) strictly
    /// greater than <paramref name="index"/>.
    /// </summary>
    public static int GrownCapacity(int current, int index)
    {
        // A current below 256, zero included, starts from the floor. For example, current 256 with
        // index 256 gives 512, and index 1000 gives 1024.
        var capacity = current < InitialCapacity ? InitialCapacity : current;
        // The test is less-or-equal, so the result is always strictly greater than index and index
        // becomes a valid slot.
        while (capacity <= index)
            capacity *= 2;
        return capacity;
    }

    /// <summary>Grow one column to at least <paramref name="capacity"/>.</summary>
    public static void Grow<T>(ref T[] column, int capacity)
    {
        // This only grows. A column already at or past capacity is left as it is.
        if (column.Length < capacity)
            Array.Resize(ref column, capacity);
    }

    // Integer geometry (one formula, cannot differ — Ports.IntGeometry)
    public static long ISqrt(long v) => IntGeometry.ISqrt(v);

    public static void ScaleTo(int dx, int dy, int speed, out int vx,
        out int vy) => IntGeometry.ScaleTo(dx, dy, speed, out vx, out vy);

    public static byte Octant(int dx, int dy) => IntGeometry.Octant(dx, dy);

    public static void OctantVector(byte octant, out int x, out int y)
        => IntGeometry.OctantVector(octant, out x, out y);
}
