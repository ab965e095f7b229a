using System;
using System.Collections.Generic;

namespace Calrivan.Client.World.Water;

/// <summary>
/// The zone's rivers as a wading map: how deep a point is in whatever water lies near it, as a
/// ratio from 0 at the bank (and on dry ground) to 1 at the river's middle.
/// </summary>
public sealed class WaterMap
{
    /// <summary>A map with no rivers: every point is dry.</summary>
    public static readonly WaterMap None = new(Array.Empty<River>());

    private readonly River[] _rivers;

    private WaterMap(River[] rivers) => _rivers = rivers;

    public int Rivers => _rivers.Length;

    /// <summary><paramref name="rivers"/> as lists of points [x, z, left, right] (metres, and
    /// metres from the middle out to each bank); rivers with fewer than two points are skipped.</summary>
    public static WaterMap FromRivers(IEnumerable<IReadOnlyList<float[]>> rivers)
    {
        var all = new List<River>();
        foreach (var river in rivers)
            if (river.Count >= 2) all.Add(new River(river));
        // An empty result shares None rather than allocating a second empty map.
        return all.Count > 0 ? new WaterMap(all.ToArray()) : None;
    }

    /// <summary>0 dry to 1 out in the middle; the deepest of the rivers near the point.</summary>
    public float Wade(float x, float z)
    {
        // Starts dry, so a point outside every river's bounds reads 0.
        float wade = 0f;
        foreach (var river in _rivers)
            if (river.Near(x, z)) wade = Math.Max(wade, river.Wade(x, z));
        return wade;
    }

    /// <summary>One river, with its bounds so that points far from it are rejected cheaply.</summary>
    private sealed class River
    {
        private readonly float[] _x, _z, _left, _right;
        private readonly float _minX, _minZ, _maxX, _maxZ;

        public River(IReadOnlyList<float[]> points)
        {
            int n = points.Count;
            _x = new float[n]; _z = new float[n]; _left = new float[n]; _right = new float[n];
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                var p = points[i];
                _x[i] = p[0]; _z[i] = p[1]; _left[i] = p[2]; _right[i] = p[3];
                // The wider bank sets the margin so the box covers both sides of the centreline.
                float reach = Math.Max(p[2], p[3]);
                minX = Math.Min(minX, p[0] - reach); maxX = Math.Max(maxX, p[0] + reach);
                minZ = Math.Min(minZ, p[1] - reach); maxZ = Math.Max(maxZ, p[1] + reach);
            }
            _minX = minX; _minZ = minZ; _maxX = maxX; _maxZ = maxZ;
        }

        public bool Near(float x, float z) => x >= _minX && x <= _maxX && z >= _minZ && z <= _maxZ;

        /// <summary>1 at the centreline falling to 0 at the bank, at the leg nearest (x,z);
        /// 0 beside no leg though inside the bounds.</summary>
        public float Wade(float x, float z)
        {
            // Starting at 1 makes a point beside no leg, or beyond every bank, read 0.
            float best = 1f;
            for (int i = 0; i + 1 < _x.Length; i++)
            {
                float dx = _x[i + 1] - _x[i], dz = _z[i + 1] - _z[i];
                float len = dx * dx + dz * dz;
                // Repeated points make a zero-length leg; skipping it avoids dividing by zero.
                if (len <= 0f) continue;
                float t = ((x - _x[i]) * dx + (z - _z[i]) * dz) / len;
                // The 5% margin past each end keeps points at a bend from falling between two
                // legs.
                if (t < -0.05f || t > 1.05f) continue;          // only points alongside this leg
                t = Math.Clamp(t, 0f, 1f);
                float nx = x - (_x[i] + dx * t), nz = z - (_z[i] + dz * t);
                // The sign of the cross product picks which bank width applies.
                bool left = nx * dz - nz * dx > 0f;             // which side of the centreline
                float h = left ? _left[i] + (_left[i + 1] - _left[i]) * t : _right[i] + (_right[i + 1] - _right[i]) * t;
                if (h <= 0f) continue;
                // Distance over bank width; 2 m out with an 8 m bank gives 0.25, so wade 0.75.
                best = Math.Min(best, MathF.Sqrt(nx * nx + nz * nz) / h);
            }
            return 1f - best;
        }
    }
}
