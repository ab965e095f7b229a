using System;
using System.Collections.Generic;

namespace Calrivan.Client.World;

/// <summary>
/// A 2D cell, in the floor plane. The grid is on X/Z only.
/// </summary>
public readonly record struct CellId(int X, int Z) : IComparable<CellId>
{
    /// <summary>The cell a point falls in.</summary>
    public static CellId Of(double x, double z, double size) =>
        new((int)Math.Floor(x / size), (int)Math.Floor(z / size));

    /// <summary>Chebyshev distance, in cells: one ring outward is eight neighbours.</summary>
    public int Ring(CellId other) => Math.Max(Math.Abs(X - other.X), Math.Abs(Z - other.Z));

    /// <summary>
    /// Row-major order, Z before X, so sorting walks rows of the floor.
    /// </summary>
    public int CompareTo(CellId other)
    {
        var zz = Z.CompareTo(other.Z);
        return zz != 0 ? zz : X.CompareTo(other.X);
    }

    public static bool operator <(CellId a, CellId b) => a.CompareTo(b) < 0;

    public static bool operator >(CellId a, CellId b) => a.CompareTo(b) > 0;

    public static bool operator <=(CellId a, CellId b) => a.CompareTo(b) <= 0;

    public static bool operator >=(CellId a, CellId b) => a.CompareTo(b) >= 0;

    public override string ToString() => $"{X},{Z}";
}

/// <summary>
/// The load and unload rings around a centre cell: a square in cells, since fidelity falls off by ring
/// and a circle of cells buys nothing a square does not.
/// </summary>
public sealed class CellRing(int loadRadius, int unloadRadius)
{
    /// <summary>
    /// Loaded cells stay until they pass UnloadRadius, so 0 &lt;= load &lt;= unload keeps every
    /// loaded cell inside the unload ring. Either bad radius throws under the name unloadRadius.
    /// </summary>
    public int LoadRadius { get; } = unloadRadius >= loadRadius && loadRadius >= 0
        ? loadRadius
        : throw new ArgumentOutOfRangeException(nameof(unloadRadius));

    public int UnloadRadius { get; } = unloadRadius;

    /// <summary>
    /// The fidelity tier a ring falls in.
    /// </summary>
    public static CellTier TierAt(int ring) => ring switch
    {
        <= 1 => CellTier.Near,
        2 => CellTier.Mid,
        _ => CellTier.Far,
    };

    /// <summary>
    /// The cells to load around the centre, innermost first: a square in cells, since fidelity falls off
    /// by ring and a circle of cells buys nothing the square does not.
    /// </summary>
    public List<CellId> ToLoad(CellId centre, ICollection<CellId> have)
    {
        var missing = new List<CellId>();

        // Scans (2r + 1)^2 cells, 25 when LoadRadius is 2.
        for (var dz = -LoadRadius; dz <= LoadRadius; dz++)
        {
            for (var dx = -LoadRadius; dx <= LoadRadius; dx++)
            {
                var cell = new CellId(centre.X + dx, centre.Z + dz);

                if (!have.Contains(cell))
                {
                    missing.Add(cell);
                }
            }
        }

        missing.Sort((a, b) => Compare(centre, a, b));
        return missing;
    }

    /// <summary>
    /// The cells past the unload ring, outermost first.
    /// </summary>
    public List<CellId> ToUnload(CellId centre, IEnumerable<CellId> have)
    {
        var gone = new List<CellId>();

        foreach (var cell in have)
        {
            if (centre.Ring(cell) > UnloadRadius)
            {
                gone.Add(cell);
            }
        }

        // Swapping a and b reverses the order, giving outermost first.
        gone.Sort((a, b) => Compare(centre, b, a));
        return gone;
    }

    /// <summary>
    /// Sorts by ring, then squared distance, then row-major. In ring 2, (2,0) scores 4 and comes
    /// before the corner (2,2), which scores 8.
    /// </summary>
    private static int Compare(CellId centre, CellId a, CellId b)
    {
        var byRing = centre.Ring(a).CompareTo(centre.Ring(b));
        if (byRing != 0)
        {
            return byRing;
        }

        // Round within a ring: a square corner is the one place a bare ring is not one distance.
        var round = (sq(a.X - centre.X) + sq(a.Z - centre.Z))
            .CompareTo(sq(b.X - centre.X) + sq(b.Z - centre.Z));
        // The final CompareTo makes the order total, so equal-distance cells always sort the same
        // way.
        return round != 0 ? round : a.CompareTo(b);

        static int sq(int v) => v * v;
    }
}
