/*
 * Inspects a Node3D model tree for child meshes named "ShadowProxy" and reports counts and pass
 * flags as one line of text. Walk visits every node recursively and fills one shared Summary, and
 * CompareGeometry compares each proxy's mesh with its parent's mesh. ShadowMesh loads a single
 * model through CozyKit.Shared and reports whether its first mesh has a shadow mesh. CozyKit is
 * shut down when this node leaves the tree.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Net.Views;
using Calrivan.Client.World;

namespace Calrivan.Client.Tests;

/// <summary>
/// What pc-depth-shadow-proxies-587 does to a prop: one little ShadowProxy per
/// mesh, cast-only, welded without dropping the wall it casts.
/// </summary>
public partial class ShadowProxiesProbe : Node
{
    /// <summary>
    /// The counters start at zero, and the flags start true and are combined with AND, so a single
    /// failing proxy turns a flag false.
    /// </summary>
    private sealed class Summary
    {
        public int Meshes, Proxies, Casting, Only;
        public bool SameTris = true, Welded = true, CullMatch = true;
        public readonly List<string> Culls = new();
    }

    private const long AttributeBits = 8191L;

    /// <summary>A wrapper's CozyKit part with its proxies.</summary>
    public string Proxies(Node3D model)
    {
        var summary = new Summary();
        Walk(model, summary);
        // The cull modes are deduplicated and sorted ordinally, so the output does not depend on
        // tree order, for example "back,disabled".
        var culls = new SortedSet<string>(StringComparer.Ordinal);
        foreach (string c in summary.Culls) culls.Add(c);

        return $"meshes={summary.Meshes} proxies={summary.Proxies} casting={summary.Casting} only={summary.Only} "
            + $"same_tris={summary.SameTris} welded={summary.Welded} culls={string.Join(",", culls)} "
            + $"cull_match={summary.CullMatch}";
    }

    /// <summary>
    /// What one catalog entry's file reports as its auto shadow mesh — "missing",
    /// false, or true with its vertex attributes reduced to geometry.
    /// </summary>
    public string ShadowMesh(string model)
    {
        // Instance may return null, giving "missing"; otherwise the root is freed before
        // returning.
        Node3D? root = CozyKit.Shared.Instance(model);
        if (root is null) { return "missing"; }
        MeshInstance3D? part = NodeTree.First<MeshInstance3D>(root);
        string found = "shadow=False";
        if (part?.Mesh is ArrayMesh array && array.ShadowMesh is { } shadow)
        {
            bool positionsOnly = true;
            for (int surface = 0; surface < shadow.GetSurfaceCount(); surface++)
            {
                // Every surface's masked format must equal 4097 for positions_only to stay true.
                positionsOnly &= ((long)shadow.SurfaceGetFormat(surface) & AttributeBits) == 4097L;
            }
            found = $"shadow=True positions_only={positionsOnly}";
        }
        root.Free();
        return found;
    }

    private static void Walk(Node node, Summary s)
    {
        // Proxies are found by name and counted apart from Meshes, and their children are still
        // walked.
        if (node is MeshInstance3D mesh && mesh.Name == (StringName)"ShadowProxy")
        {
            s.Proxies++;
            if (mesh.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly) s.Only++;
            s.Culls.Add((mesh.MaterialOverride as BaseMaterial3D)?.CullMode is { } cull ? cull.ToString().ToLowerInvariant() : "none");
            // Geometry and cull are compared only when the parent is a MeshInstance3D and both
            // meshes are ArrayMeshes.
            if (mesh.GetParent() is MeshInstance3D facsimile
                && facsimile.Mesh is ArrayMesh visible
                && mesh.Mesh is ArrayMesh tiny)
            {
                CompareGeometry(visible, tiny, s);
                // The expected cull is Disabled when the parent uses CozyKit's SoftShader and Back
                // otherwise.
                bool wantsCutout = facsimile.MaterialOverride is ShaderMaterial { Shader: { } shader } && shader == CozyKit.Shared.SoftShader;
                s.CullMatch &= (mesh.MaterialOverride as BaseMaterial3D)?.CullMode == (wantsCutout ? BaseMaterial3D.CullModeEnum.Disabled : BaseMaterial3D.CullModeEnum.Back);
            }
        }
        else if (node is MeshInstance3D visible)
        {
            s.Meshes++;
            if (visible.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off) s.Casting++;
        }

        foreach (Node child in node.GetChildren())
        {
            Walk(child, s);
        }
    }

    /// <summary>
    /// When the surface counts differ, SameTris is set false and the per-surface Welded check is
    /// skipped.
    /// </summary>
    private static void CompareGeometry(ArrayMesh mesh, ArrayMesh shadow, Summary s)
    {
        if (mesh.GetSurfaceCount() != shadow.GetSurfaceCount())
        {
            s.SameTris = false;
            return;
        }

        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            // Equal index counts per surface mean the same number of triangles; a vertex count
            // that is not larger counts as welded.
            s.SameTris &= mesh.SurfaceGetArrayIndexLen(i) == shadow.SurfaceGetArrayIndexLen(i);
            s.Welded &= shadow.SurfaceGetArrayLen(i) <= mesh.SurfaceGetArrayLen(i);
        }
    }

    public override void _ExitTree() => CozyKit.Shutdown();
}
