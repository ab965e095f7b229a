using Godot;
using System;
using System.Collections.Generic;

namespace Calrivan.Client.World;

/// <summary>
/// Cheap depth-only shadow casting. Imported meshes get a welded,
/// position-only shadow mesh (<see cref="Build"/>), and opaque casters get
/// a sibling instance that draws that shadow mesh with a shared unshaded
/// material while the drawn mesh stops casting (<see cref="Attach"/>).
/// </summary>
public static class ShadowProxies
{
    /// <summary>Off when the HG_SHADOW_PROXIES environment variable is
    /// "0".</summary>
    public static readonly bool Enabled = System.Environment.GetEnvironmentVariable(
        "HG_SHADOW_PROXIES") != "0";

    /// <summary>Name of the proxy child <see cref="Attach"/> adds.</summary>
    public const string ProxyName = "ShadowProxy";

    // Shared depth-only materials, one per sidedness, created on first use.
    private static StandardMaterial3D? _oneSided, _twoSided;

    /// <summary>Gives the imported mesh a shadow mesh: every surface welded
    /// by position, triangles and LODs unchanged.</summary>
    public static void Build(ImporterMesh source)
    {
        // Nothing to do when disabled, for blend-shape meshes, or for
        // meshes without surfaces.
        if (!Enabled || source.GetBlendShapeCount() > 0 || source.GetSurfaceCount() == 0)
            return;
        var shadow = new ArrayMesh();
        for (int s = 0; s < source.GetSurfaceCount(); s++)
        {
            var arrays = source.GetSurfaceArrays(s);
            // A skinned surface returns before the shadow mesh is assigned, so surfaces welded
            // earlier are dropped as well.
            if (arrays[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil
                || arrays[(int)Mesh.ArrayType.Weights].VariantType != Variant.Type.Nil)
                // Skinned surfaces: the mesh gets no shadow mesh at all.
                return;
            AddWelded(shadow, source, s, arrays);
        }
        // If no ArrayMesh comes back, the welded shadow mesh is discarded.
        var patched = source.GetMesh();
        if (patched is not null)
            patched.ShadowMesh = shadow;
    }

    /// <summary>One welded surface on the shadow mesh: position-deduped,
    /// triangles unchanged, every LOD the draw has.</summary>
    private static void AddWelded(ArrayMesh shadow, ImporterMesh source, int s, Godot.Collections.Array arrays)
    {
        var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var remap = new int[verts.Length];
        // Only exactly equal positions merge. Vertices split only by normal or UV collapse into
        // one, since position is all a shadow needs.
        var seen = new System.Collections.Generic.Dictionary<Vector3, int>(verts.Length);
        var welded = new System.Collections.Generic.List<Vector3>(verts.Length);
        for (int i = 0; i < verts.Length; i++)
        {
            int v;
            if (!seen.TryGetValue(verts[i], out v))
            {
                v = welded.Count;
                seen[verts[i]] = v;
                welded.Add(verts[i]);
            }
            // remap takes each original vertex index to its welded index.
            remap[i] = v;
        }
        var indices = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
        var lods = new Godot.Collections.Dictionary();
        for (int l = 0; l < source.GetSurfaceLodCount(s); l++)
            lods[source.GetSurfaceLodSize(s, l)] = Remapped(source.GetSurfaceLodIndices(s, l), remap);
        var out_arrays = new Godot.Collections.Array();
        out_arrays.Resize((int)Mesh.ArrayType.Max);
        out_arrays[(int)Mesh.ArrayType.Vertex] = welded.ToArray();
        // For an unindexed surface, remap itself becomes the index list. For example, vertices A B
        // C A weld to A B C with indices 0 1 2 0.
        out_arrays[(int)Mesh.ArrayType.Index] = indices.Length == 0 ? remap : Remapped(indices, remap);
        shadow.AddSurfaceFromArrays(source.GetSurfacePrimitiveType(s), out_arrays, null, lods);
    }

    private static int[] Remapped(int[] indices, int[] remap)
    {
        var out_ = new int[indices.Length];
        for (int i = 0; i < indices.Length; i++)
            out_[i] = remap[indices[i]];
        return out_;
    }

    /// <summary>The proxy's (mesh, material) for a drawn surface, or null
    /// when it gets none. The mesh must carry a shadow mesh and cast
    /// shadows, and its material must be the kit's shader without sway
    /// (sidedness follows the cast setting) or the kit's soft shader
    /// (always two-sided).</summary>
    public static (Mesh, Material)? For(Mesh mesh, Material? material, GeometryInstance3D.ShadowCastingSetting cast)
    {
        if (!Enabled || mesh is not ArrayMesh arrays || arrays.ShadowMesh is not {} shadow)
            return null;
        // Off and ShadowsOnly casters get no proxy.
        if (cast is not (GeometryInstance3D.ShadowCastingSetting.On or GeometryInstance3D.ShadowCastingSetting.DoubleSided))
            return null;
        if (material is not ShaderMaterial sm)
            return null;
        var kit = CozyKit.Shared;
        bool twoSided = cast is GeometryInstance3D.ShadowCastingSetting.DoubleSided;
        // The soft shader always gets the two-sided material, whatever the cast setting.
        if (sm.Shader == kit.SoftShader)
            twoSided = true;
        else if (sm.Shader != kit.Shader || sm.GetShaderParameter("sway").AsSingle() > 0f)
            return null;
        return (shadow, twoSided ? TwoSided : OneSided);
    }

    private static StandardMaterial3D OneSided => _oneSided ??= DepthOnly(BaseMaterial3D.CullModeEnum.Back);

    private static StandardMaterial3D TwoSided => _twoSided ??= DepthOnly(BaseMaterial3D.CullModeEnum.Disabled);

    /// <summary>Frees the shared materials; the next use creates them
    /// again.</summary>
    public static void Release()
    {
        _oneSided?.Dispose();
        _twoSided?.Dispose();
        _twoSided = _oneSided = null;
    }

    private static StandardMaterial3D DepthOnly(BaseMaterial3D.CullModeEnum cull)
    {
        var material = new StandardMaterial3D();
        // Unshaded, because the proxy only ever draws into shadow depth.
        material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        material.CullMode = cull;
        return material;
    }

    /// <summary>Walks the tree: each mesh instance that qualifies
    /// (<see cref="For"/>) gets a shadows-only <see cref="ProxyName"/>
    /// child on the same layers, and stops casting itself.</summary>
    public static void Attach(Node node)
    {
        // The children are read before the proxy is added, so the walk never descends into the new
        // proxy.
        var children = node.GetChildren();
        if (node is MeshInstance3D mi
            && For(mi.Mesh, mi.MaterialOverride, mi.CastShadow) is (var mesh, var material))
        {
            var proxy = new MeshInstance3D();
            proxy.Name = ProxyName;
            proxy.Mesh = mesh;
            proxy.MaterialOverride = material;
            proxy.CastShadow = GeometryInstance3D.ShadowCastingSetting.ShadowsOnly;
            // The proxy uses the same layers, so it casts for the same lights as the mesh.
            proxy.Layers = mi.Layers;
            mi.AddChild(proxy);
            // The drawn mesh stops casting so the shadow is not cast twice.
            mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
        foreach (Node child in children)
            Attach(child);
    }
}
