/*
 * Builds a flat ring mesh for a lane's rim on the XZ plane: two half-circle arcs at z = ±l/2,
 * joined by straight sides, with rim thickness between the inner and outer outlines. Each outline
 * edge becomes quads, about 5 cm long when cuts exist, and a quad whose centre lies inside any
 * RimCut capsule is dropped.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>One burnt-in cut on a lane's rim: a straight cut line with a
/// burnt semicircular tip.</summary>
public readonly record struct RimCut(Vector2 A, Vector2 B, float Radius)
{
    /// <summary>
    /// True when p lies closer than Radius to segment AB; t projects p onto the segment, clamped to
    /// its ends. E.g. A=(0,0), B=(2,0), Radius 1, p=(3,0.5): t clamps from 1.5 to 1, nearest point
    /// is (2,0), squared distance 1.25, so it is not covered.
    /// </summary>
    public bool Covers(Vector2 p)
    {
        var edge = B - A;
        var d = edge.LengthSquared();
        // A zero-length cut (A equal to B) skips the division and acts as a circle about A.
        var t = d > 0 ? Mathf.Clamp((p - A).Dot(edge) / d, 0f, 1f) : 0f;
        return (A + edge * t).DistanceSquaredTo(p) < Radius * Radius;
    }
}

/// <summary>A lane's rim — two cylinder arcs welded into one wall.
/// Bilateral cuts (one point each side of an endpoint) cut both arcs at
/// once.</summary>
public static class LaneRim
{
    private const int ArcSegments = 14;
    private const float CutStepMetres = 0.05f;

    public static ArrayMesh Mesh(
        float r,
        float l,
        float rim,
        IReadOnlyList<RimCut> cuts)
    {
        var inner = new List<Vector3>();
        var outer = new List<Vector3>();
        float half = l * 0.5f;
        for (int end = 0; end < 2; end++)
        {
            float nz = end == 0 ? half : -half;
            for (int i = 0; i <= ArcSegments; i++)
            {
                // The second arc starts at pi, so the 30 points run once round the outline, and
                // the edges between the two arcs' ends become the straight sides.
                float ang = Mathf.Pi * i / ArcSegments
                              + (end == 0 ? 0f : Mathf.Pi);
                var n = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                inner.Add(new Vector3(0f, 0f, nz) + n * r);
                outer.Add(new Vector3(0f, 0f, nz) + n * (r + rim));
            }
        }

        var verts = new List<Vector3>();
        int count = inner.Count;
        for (int i = 0; i < count; i++)
        {
            int j = (i + 1) % count;
            // Without cuts, one quad spans each edge. With cuts, a 0.2 m edge gets 4 steps, so
            // gaps follow the cut shape.
            int steps = cuts.Count == 0
                ? 1
                : Math.Max(1, Mathf.CeilToInt(
                    inner[i].DistanceTo(inner[j]) / CutStepMetres));
            for (int st = 0; st < steps; st++)
            {
                float t0 = (float)st / steps, t1 = (float)(st + 1) / steps;
                var i0 = inner[i].Lerp(inner[j], t0);
                var i1 = inner[i].Lerp(inner[j], t1);
                var o0 = outer[i].Lerp(outer[j], t0);
                var o1 = outer[i].Lerp(outer[j], t1);
                // Cut on the quad's midpoint — bilateral cuts overlap at
                // the joint, and ownership must not flicker between them
                var mid = (i0 + i1 + o0 + o1) * 0.25f;
                if (Inside(new Vector2(mid.X, mid.Z), cuts))
                {
                    continue;
                }
                verts.AddRange(new[]
                {
                    o0, o1, i1, o0, i1, i0,
                });
            }
        }

        var surface = new Godot.Collections.Array();
        surface.Resize((int)Godot.Mesh.ArrayType.Max);
        surface[(int)Godot.Mesh.ArrayType.Vertex] = verts.ToArray();
        var mesh = new ArrayMesh();
        // A fully cut rim returns a mesh with no surface rather than one built from an empty
        // vertex array.
        if (verts.Count > 0)
        {
            mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, surface);
        }
        return mesh;
    }

    private static bool Inside(Vector2 p, IReadOnlyList<RimCut> cuts)
    {
        for (int i = 0; i < cuts.Count; i++)
        {
            if (cuts[i].Covers(p))
            {
                return true;
            }
        }
        return false;
    }
}
