using Godot;
using System;
using System.Collections.Generic;

namespace Calrivan.Client.World;

/// <summary>
/// Decides which models hide the player behind a circular cutaway
/// (`see_through.gdshaderinc`) and holds the occluding variant of their
/// shared materials.
///
/// A model is marked when it is tall and wide enough and is not foliage.
/// The mark is one-way: models only ever gain it.
/// </summary>
public static class SeeThroughMarks
{
    /// <summary>Models at least this tall (metres) can hide the
    /// player.</summary>
    public const float MinHeightM = 3f;

    /// <summary>Models must also be at least this wide (metres) to hide
    /// the player.</summary>
    public const float MinWidthM = 1.5f;

    /// <summary>
    /// Set to true only on the variant copies. Parent materials are never changed.
    /// </summary>
    private static readonly StringName s_param = "occluder";

    // Lighting uniforms copied from each parent material to its occluding
    // variant so both render alike.
    private static readonly StringName[] s_synced = {
        "night", "glow_energy", "influence_on", "blight_map",
        "canopy_map", "influence_rect",
    };

    // Parent material to its occluding variant, for the session.
    private static readonly Dictionary<ShaderMaterial, ShaderMaterial> s_variants = new();

    // Whether a material's shader includes the see-through code, per
    // shader, for the session: surfaces share a handful of shaders, so the
    // check runs once per shader rather than once per surface.
    private static readonly Dictionary<Shader, bool> s_fades = new();

    private static readonly string[] s_foliage = {
        "tree_", "bush", "hedge", "thicket", "shrub_",
    };

    public static bool IsFoliage(string name)
    {
        foreach (string prefix in s_foliage)
        {
            // The match is an ordinal, case-sensitive prefix match. "bush" and "hedge" carry no
            // underscore, so any name starting with them counts as foliage.
            if (name.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Both bars are inclusive. For example, 3 m tall and 1.5 m wide is marked, but 2.9 m tall is
    /// not.
    /// </summary>
    public static bool Hides(string name, float heightM, float widthM) =>
        heightM >= MinHeightM && widthM >= MinWidthM && !IsFoliage(name);

    /// <summary>The occluding copy of a material: the same shader with the
    /// occluder parameter set. Materials whose shader has no see-through
    /// code pass through.</summary>
    public static Material VariantOf(Material material)
    {
        // Null, non-shader, shaderless, and non-fading materials come back unchanged.
        if (material is not ShaderMaterial parent || parent.Shader is not Shader shader
            || !Fades(shader))
            return material;
        // There is one copy per parent, so every surface sharing a material also shares its
        // variant.
        if (!s_variants.TryGetValue(parent, out var copy))
        {
            // This is a shallow duplicate, so textures and other sub-resources stay shared with
            // the parent.
            copy = (ShaderMaterial)parent.Duplicate(false);
            copy.SetShaderParameter(s_param, true);
            s_variants[parent] = copy;
        }
        return copy;
    }

    /// <summary>Marks the model's meshes occluding when its measured size
    /// clears the bars; true when it did. <paramref name="force"/> marks
    /// unconditionally.</summary>
    public static bool Mark(Node3D model, string name, bool force = false)
    {
        if (!force)
        {
            Vector3 size = SizeOf(model);
            if (!Hides(name, size.Y, Mathf.Max(size.X, size.Z)))
                return false;
        }
        MarkAll(model);
        return true;
    }

    /// <summary>Copies the synced lighting uniforms from each parent
    /// material to its occluding variant where they differ.</summary>
    public static void Sync()
    {
        foreach (var (parent, copy) in s_variants)
        {
            foreach (var uniform in s_synced)
            {
                var value = parent.GetShaderParameter(uniform);
                // A Nil parent value never clears the copy. Values that are already equal are not
                // set again, so repeated calls stay cheap.
                if (value.VariantType != Variant.Type.Nil && !value.Equals(copy.GetShaderParameter(uniform)))
                    copy.SetShaderParameter(uniform, value);
            }
        }
    }

    /// <summary>Frees the session's occluding copies and forgets the
    /// per-shader checks.</summary>
    public static void Release()
    {
        foreach (var copy in s_variants.Values)
            copy.Dispose();
        s_variants.Clear();
        // The per-shader checks are cleared too, so shaders are checked again after release.
        s_fades.Clear();
    }

    /// <summary>World-scale size of the model's meshes, measured in the
    /// model's own space with its root scale applied at the end; zero when
    /// it has no meshes.</summary>
    public static Vector3 SizeOf(Node3D model)
    {
        Aabb bounds = default;
        bool any = false;
        Bounds(model, Transform3D.Identity, ref bounds, ref any);
        // Only the root's scale is applied. Its rotation and position are ignored. For example, a
        // 1×2×1 mesh under a root scale of 2 gives 2×4×2.
        return any ? bounds.Size * model.Scale : Vector3.Zero;
    }

    /// <summary>Whether the shader includes the see-through code,
    /// memoised per shader for the session.</summary>
    private static bool Fades(Shader shader)
    {
        if (!s_fades.TryGetValue(shader, out bool fades))
            s_fades[shader] = fades = shader.Code.Contains(
                "see_through.gdshaderinc", StringComparison.Ordinal);
        return fades;
    }

    private static void MarkAll(Node node)
    {
        if (node is GeometryInstance3D gi)
            gi.MaterialOverride = VariantOf(gi.MaterialOverride);
        foreach (Node child in node.GetChildren())
            MarkAll(child);
    }

    private static void Bounds(Node node, Transform3D xf,
                               ref Aabb bounds, ref bool any)
    {
        if (node is MeshInstance3D mi && mi.Mesh is { } mesh)
        {
            Aabb mine = xf * mesh.GetAabb();
            bounds = any ? bounds.Merge(mine) : mine;
            any = true;
        }
        foreach (Node child in node.GetChildren())
        {
            // Non-3D children pass their parent's transform through unchanged.
            Transform3D child_xf = child is Node3D c3d
                ? xf * c3d.Transform : xf;
            Bounds(child, child_xf, ref bounds, ref any);
        }
    }
}
