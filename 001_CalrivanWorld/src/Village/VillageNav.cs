using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Village;

/// <summary>The village as a walkable graph, built once from the road and path polylines the layouts declare. Points near a door face snap to its doorstep; loose ends join the nearest path they can reach, and links that pass through a footprint box detour around it. Fence, wall and hedge lines are obstacles a segment may not cross.
/// The nodes, links, footprints, and lines are public so that the graph can be drawn.</summary>
public sealed class VillageNav
{
    /// <summary>Clearance kept around a footprint for a character's body.</summary>
    public const int BodyMm = 350;

    /// <summary>
    /// Merging within this distance lets polylines from different layouts share a node where their
    /// points meet.
    /// </summary>
    private const int MergeMm = 600;   // points this close are one place
    private const int JoinMm = 2500;   // a loose end this close to a path joins it
    private const int DoorSnapMm = 1300;

    public List<VPoint> Nodes { get; } = new();
    public List<(int A, int B)> Links { get; } = new();
    public List<(int MinX, int MinZ, int MaxX, int MaxZ)> Boxes { get; } = new(); // footprints grown by BodyMm
    public List<(VPoint, VPoint)> Lines { get; } = new();                     // fence, wall and hedge segments a body must not cross

    public static VillageNav Build(IReadOnlyList<string> layouts, IReadOnlyList<VPoint> doorSteps, IReadOnlyList<VPoint> doorFaces)
    {
        var nav = new VillageNav();

        var polys = new List<List<VPoint>>();
        foreach (var text in layouts)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.TryGetProperty("path", out var road) && road.ValueKind == System.Text.Json.JsonValueKind.Object) polys.Add(Points(road));
            if (root.TryGetProperty("dirt_paths", out var dirt)) foreach (var d in dirt.EnumerateArray()) polys.Add(Points(d));
            if (root.TryGetProperty("buildings", out var buildings)) foreach (var b in buildings.EnumerateArray()) nav.AddBox(b);
            if (root.TryGetProperty("cottage", out var cottage)) nav.AddBox(cottage);
            foreach (var key in new[] { "fence", "walls", "hedges" })
                if (root.TryGetProperty(key, out var lines))
                    foreach (var l in lines.EnumerateArray())
                    {
                        var pts = Points(l);
                        for (var i = 1; i < pts.Count; i++) nav.Lines.Add((pts[i - 1], pts[i]));
                    }
        }

        foreach (var poly in polys)
        {
            var prev = -1;
            foreach (var raw in poly)
            {
                var p = raw;
                for (var f = 0; f < doorFaces.Count; f++)
                    if (VPoint.Dist(p, doorFaces[f]) < DoorSnapMm) p = doorSteps[f];
                // The first node within MergeMm is reused, so two near points collapse into one
                // node.
                var n = nav.NodeAt(p);
                // Skipped when two points merged into one node, which would give a self-link.
                if (prev >= 0 && prev != n) nav.Link(prev, n);
                prev = n;
            }
        }

        // each loose end joins the nearest path it can reach in a straight line
        for (var i = 0; i < nav.Nodes.Count; i++)
        {
            // Nodes added by Split during this loop are visited too, because Nodes.Count is read
            // on every pass.
            if (nav.Degree(i) != 1) continue;
            // Only projections strictly closer than JoinMm count. With nothing in range, the end
            // stays loose.
            var bestIdx = -1; var best = JoinMm;
            for (var l = 0; l < nav.Links.Count; l++)
            {
                var (a, b) = nav.Links[l];
                // An end never joins a link it already belongs to.
                if (a == i || b == i) continue;
                var proj = Project(nav.Nodes[i], nav.Nodes[a], nav.Nodes[b]);
                var d = VPoint.Dist(nav.Nodes[i], proj);
                if (d < best && nav.Clear(nav.Nodes[i], proj)) { best = d; bestIdx = l; }
            }
            // Split may hand back an existing endpoint, and Link ignores a repeated or self link.
            if (bestIdx >= 0) nav.Link(i, nav.Split(bestIdx, nav.Nodes[i]));
        }

        // a link that passes through a footprint detours around it
        for (var l = 0; l < nav.Links.Count; l++)
        {
            var (a, b) = nav.Links[l];
            // Only footprints are tested here. Fence, wall and hedge lines are not.
            if (nav.Clear(nav.Nodes[a], nav.Nodes[b], false)) continue;
            var route = nav.Detour(nav.Nodes[a], nav.Nodes[b]);
            // l-- revisits this index. The detour legs are appended, so they are checked later in
            // this same loop.
            nav.Links.RemoveAt(l--);
            // With no way around, the link is simply dropped, which can leave its endpoints
            // unconnected.
            if (route == null) continue;
            var prev = a;
            foreach (var p in route) { var n = nav.NodeAt(p); nav.Link(prev, n); prev = n; }
            nav.Link(prev, b);
        }
        return nav;
    }

    /// <summary>Joins a point to the nearest link it can reach in a straight line and returns the node it lands on.</summary>
    public int Attach(VPoint p)
    {
        // Unlike the join of loose ends, there is no distance limit. Any clear link will do.
        var bestIdx = -1; var best = int.MaxValue;
        for (var l = 0; l < Links.Count; l++)
        {
            var (a, b) = Links[l];
            var proj = Project(p, Nodes[a], Nodes[b]);
            var d = VPoint.Dist(p, proj);
            if (d < best && Clear(p, proj)) { best = d; bestIdx = l; }
        }
        if (bestIdx < 0) throw new InvalidOperationException($"village: no clear path from ({p.X}, {p.Z})");
        return Split(bestIdx, p);
    }

    public bool Clear(VPoint a, VPoint b, bool lines = true)
    {
        // Samples about every 100 mm, both ends included. For example, 1000 mm gives 11 samples.
        // With a == b it tests the single point.
        var steps = IntMath.Max(1, VPoint.Dist(a, b) / 100);
        for (var i = 0; i <= steps; i++)
        {
            var x = a.X + (long)(b.X - a.X) * i / steps;
            var z = a.Z + (long)(b.Z - a.Z) * i / steps;
            foreach (var (mnx, mnz, mxx, mxz) in Boxes)
                if (x > mnx && x < mxx && z > mnz && z < mxz) return false;
        }
        if (lines)
            foreach (var (c, d) in Lines)
                if (Cross(a, b, c, d)) return false;
        return true;
    }

    private void AddBox(System.Text.Json.JsonElement b)
    {
        var p = b.GetProperty("p"); var h = b.GetProperty("half");
        var x = VillageData.Mm(p[0]); var z = VillageData.Mm(p[1]);
        // If Mm gives a centre of 10000 and a half of 3000, the box spans 6650 to 13350.
        var hx = VillageData.Mm(h[0]) + BodyMm; var hz = VillageData.Mm(h[1]) + BodyMm;
        Boxes.Add((x - hx, z - hz, x + hx, z + hz));
    }

    /// <summary>Route around the footprint boxes between two points.
    /// Returns the corners in between, or null when there is no way around.</summary>
    private List<VPoint>? Detour(VPoint a, VPoint b)
    {
        // Corners of every box, pushed out a little.
        var nodes = new List<VPoint>();
        foreach (var (mnx, mnz, mxx, mxz) in Boxes)
        {
            // The 250 mm push puts corners outside the grown box's strict interior.
            nodes.Add(new VPoint(mnx - 250, mnz - 250));
            nodes.Add(new VPoint(mxx + 250, mnz - 250));
            nodes.Add(new VPoint(mxx + 250, mxz + 250));
            nodes.Add(new VPoint(mnx - 250, mxz + 250));
        }

        // Keep the two points and the clear corners on the short way around.
        var visible = new List<VPoint> { a, b };
        foreach (var p in nodes)
        {
            // This keeps corners whose distances to a and b sum under 3·|ab| + 20000. For a and b
            // 4000 apart, the sum must be under 32000.
            if (VPoint.Dist(p, a) + VPoint.Dist(p, b) >= VPoint.Dist(a, b) * 3 + 20000) continue;
            // Clear(p, p) rejects a corner that sits inside another box.
            if (Clear(p, p)) visible.Add(p);
        }

        // Shortest path between them.
        var n = visible.Count;
        var dist = new int[n];
        var prev = new int[n];
        var done = new bool[n];
        Array.Fill(dist, int.MaxValue);
        Array.Fill(prev, -1);
        dist[0] = 0;
        for (var step = 0; step < n; step++)
        {
            var u = -1;
            for (var i = 0; i < n; i++) if (!done[i] && dist[i] != int.MaxValue && (u < 0 || dist[i] < dist[u])) u = i;
            // Index 1 is b. The search stops once b is settled or nothing more is reachable.
            if (u < 0 || u == 1) break;
            done[u] = true;
            for (var v = 0; v < n; v++)
            {
                if (done[v] || !Clear(visible[u], visible[v], false)) continue;
                var d = dist[u] + VPoint.Dist(visible[u], visible[v]);
                if (d < dist[v]) { dist[v] = d; prev[v] = u; }
            }
        }
        if (prev[1] < 0) return null;

        // Walk the chain and return the middle (endpts are already linked).
        var route = new List<VPoint>();
        // The walk stops at index 0, which is a. Inserting at the front puts the corners in order
        // from a to b.
        for (var i = prev[1]; i > 0; i = prev[i]) route.Insert(0, visible[i]);
        return route;
    }

    private int NodeAt(VPoint p)
    {
        for (var i = 0; i < Nodes.Count; i++) if (VPoint.Dist(Nodes[i], p) < MergeMm) return i;
        Nodes.Add(p);
        return Nodes.Count - 1;
    }

    private void Link(int a, int b)
    {
        if (a == b) return;
        foreach (var (ea, eb) in Links)
            if ((ea == a && eb == b) || (ea == b && eb == a)) return;
        Links.Add((a, b));
    }

    private int Degree(int n)
    {
        var d = 0;
        foreach (var (a, b) in Links) if (a == n || b == n) d++;
        return d;
    }

    private int Split(int l, VPoint p)
    {
        var (a, b) = Links[l];
        var q = Project(p, Nodes[a], Nodes[b]);
        // A foot within MergeMm of an end reuses that end instead of splitting.
        if (VPoint.Dist(q, Nodes[a]) < MergeMm) return a;
        if (VPoint.Dist(q, Nodes[b]) < MergeMm) return b;
        Nodes.Add(q);
        var n = Nodes.Count - 1;
        // Link l keeps the first half in place, and the second half is appended.
        Links[l] = (a, n);
        Links.Add((n, b));
        return n;
    }

    private static VPoint Project(VPoint p, VPoint a, VPoint b)
    {
        var dx = (long)b.X - a.X; var dz = (long)b.Z - a.Z;
        var len2 = dx * dx + dz * dz;
        if (len2 == 0) return a;
        // t is in thousandths of the segment, clamped to it. For a=(0,0), b=(1000,0), p=(250,400):
        // t=250 and q=(250,0).
        var t = ((p.X - a.X) * dx + (p.Z - a.Z) * dz) * 1000 / len2;
        t = IntMath.Clamp(t, 0L, 1000L);
        return new VPoint(
            a.X + (int)(dx * t / 1000),
            a.Z + (int)(dz * t / 1000));
    }

    private static bool Cross(VPoint a, VPoint b, VPoint c, VPoint d)
    {
        var s1 = Side(c, d, a); var s2 = Side(c, d, b);
        var s3 = Side(a, b, c); var s4 = Side(a, b, d);
        // Only a strict crossing counts. Touching or collinear segments do not block.
        return ((s1 > 0 && s2 < 0) || (s1 < 0 && s2 > 0))
            && ((s3 > 0 && s4 < 0) || (s3 < 0 && s4 > 0));
    }

    private static long Side(VPoint a, VPoint b, VPoint p) =>
        ((long)b.X - a.X) * ((long)p.Z - a.Z) - ((long)b.Z - a.Z) * ((long)p.X - a.X) is > 0 and var v ? 1
        : ((long)b.X - a.X) * ((long)p.Z - a.Z) - ((long)b.Z - a.Z) * ((long)p.X - a.X) is < 0 ? -1 : 0;

    private static List<VPoint> Points(System.Text.Json.JsonElement e)
    {
        var list = new List<VPoint>();
        foreach (var p in e.GetProperty("points").EnumerateArray()) list.Add(new VPoint(VillageData.Mm(p[0]), VillageData.Mm(p[1])));
        return list;
    }
}
