using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;

namespace Calrivan.Client.World;

/// <summary>
/// The cozy art kit's thin Godot boundary. Everything in it — naming
/// convention, palette, materials — lives in plain C# (CozyKit); this
/// bridge only marshals GDScript's variants to and from it.
/// </summary>
[Tool]
public partial class CozyKitBridge : RefCounted
{
    /// <summary>
    /// Evaluated on every access rather than stored, so each member uses whatever instance
    /// CozyKit.Shared returns at the time of that call.
    /// </summary>
    private static CozyKit Kit => CozyKit.Shared;

    /// <summary>A cozy "res://" asset path -> its CozyKit model file.</summary>
    public string ModelFile(string resPath) => CozyKit.ModelFile(resPath);

    /// <summary>A cozy model instanced by bare mesh name.</summary>
    public Node3D Instance(string name) => Kit.Instance(name);

    /// <summary>Mark a cozy model see-through.</summary>
    public bool MarkSeeThrough(Node3D model, string name, bool force) =>
        SeeThroughMarks.Mark(model, name, force);

    /// <summary>Attach shadow proxies to a model.</summary>
    public void AttachShadowProxies(Node model) => ShadowProxies.Attach(model);

    /// <summary>Classify a mesh name's shading role.</summary>
    public string Role(string meshName) =>
        CozyKit.RoleOf(meshName).ToString().ToLowerInvariant();

    /// <summary>The soft shader for a placed cozy mesh, or null if the mesh
    /// has no soft texture.</summary>
    public ShaderMaterial SoftFor(MeshInstance3D mesh)
    {
        // A mesh without a soft texture yields null, and that null goes back to GDScript in place
        // of a shared shader.
        var texture = CozyKit.SoftTexture(mesh);
        return texture == null ? null : Kit.SoftShared(texture);
    }

    /// <summary>The palette strip texture.</summary>
    public ImageTexture PaletteTexture() => Kit.PaletteTexture;

    /// <summary>Palette name -> Color swatch, in the kit's palette name order.</summary>
    public Dictionary Swatches()
    {
        var swatches = new Dictionary();
        // Walking PaletteNames rather than Swatches fixes the key order, since a Godot Dictionary
        // keeps insertion order.
        foreach (string name in Kit.PaletteNames)
        {
            // Only names listed in PaletteNames are copied, so swatches outside that list never
            // reach the result.
            swatches[name] = Kit.Swatches[name];
        }
        return swatches;
    }

    /// <summary>The flame's standard material.</summary>
    public StandardMaterial3D Flame() => Kit.Flame;

    /// <summary>The flow shader material.</summary>
    public ShaderMaterial Flow() => Kit.Flow;

    /// <summary>A new glow shader material from the kit.</summary>
    public ShaderMaterial NewGlow() => Kit.NewGlow();

    /// <summary>The void material.</summary>
    public StandardMaterial3D Void() => Kit.Void;

    /// <summary>A cozy ShaderMaterial from the kit.</summary>
    public ShaderMaterial Cozy() => Kit.Cozy();

    /// <summary>Shut the kit down.</summary>
    public void Shutdown() => CozyKit.Shutdown();

}
