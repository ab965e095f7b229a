using System.Globalization;
using Godot;
using Calrivan.Client.Net.Views;
using Calrivan.Client.World;

namespace Calrivan.Client.Tests;

/// <summary>
/// Hosted proof that the client consumes Cozy Kit through one seam: every painter asks the kit for
/// its material or model instead of building its own, and the kit caches models. It returns
/// stable strings instead of asserting, so the debug runner is the reader: the material role of
/// a mesh, the state of a cached model, and whether the client still holds one kit.
/// </summary>
public partial class CozyKitProbe : Node
{
    /// <summary>What material a mesh resolves to, so a sweep can prove the wiring stayed.</summary>
    public string ForMeshChoices()
    {
        var kit = CozyKit.Shared;
        static string Pick(CozyKit k, string mesh)
        {
            var m = k.ForMesh(mesh);
            // Identity, not equality, proves that the kit's shared instance was handed out.
            // "other" means any material outside this set.
            return ReferenceEquals(m, k.GlowCore) ? "GlowCore"
                : ReferenceEquals(m, k.Glow) ? "Glow"
                : ReferenceEquals(m, k.Dryrot) ? "Dryrot"
                : ReferenceEquals(m, k.Flame) ? "Flame"
                : ReferenceEquals(m, k.Flow) ? "Flow"
                : ReferenceEquals(m, k.Solid) ? "Solid"
                : "other";
        }
        // Each name exercises one role. Leaves also report RoleOf, so the role and the material
        // can be compared.
        return $"glow={Pick(kit, "glow_pane")} glowcore={Pick(kit, "glowcore.001")} dryrotglow={Pick(kit, "dryrotglow_cap")} " +
            $"flame={Pick(kit, "flame")} stream={Pick(kit, "stream_spill")} leaves={Pick(kit, "leaves_0")}/{CozyKit.RoleOf("leaves_0").ToString().ToLowerInvariant()} wall={Pick(kit, "wall")}";
    }

    public string MaterialRecipes()
    {
        // Two decimals at most, with invariant digits: 1.5 gives "1.5" and 2 gives "2".
        static string F(Variant v) => v.AsSingle().ToString("0.##", CultureInfo.InvariantCulture);
        var kit = CozyKit.Shared;
        var glow = kit.Glow;
        var rot = kit.Dryrot;
        // NewGlow must return a new material on every call, never the shared Glow.
        var fresh = !ReferenceEquals(kit.NewGlow(), kit.NewGlow())
            && !ReferenceEquals(kit.NewGlow(), glow);
        // True only when Solid samples the kit's own palette texture.
        bool palette = kit.Solid.GetShaderParameter("palette").AsGodotObject() == kit.PaletteTexture;
        return $"glow={(glow.GetShaderParameter("glow_pane").AsBool() ? 1 : 0)}/{F(glow.GetShaderParameter("night"))}/{F(glow.GetShaderParameter("contact_ao"))} " +
            $"dryrot={F(rot.GetShaderParameter("night"))}/{F(rot.GetShaderParameter("glow_energy"))}/{F(rot.GetShaderParameter("contact_ao"))} " +
            $"fresh={fresh} palette={palette} flame={F(kit.Flame.EmissionEnergyMultiplier)} core={F(kit.GlowCore.EmissionEnergyMultiplier)}";
    }

    /// <summary>One kit, one actor factory, one bridge: no second copy of any of them.</summary>
    public string OneKit()
    {
        static string Same(bool c) => c ? "same" : "different";
        var bridge = new CozyKitBridge();
        // The bridge must hand back the kit's objects rather than copies.
        bool fromBridge = bridge.PaletteTexture() == CozyKit.Shared.PaletteTexture
            && bridge.Flame() == CozyKit.Shared.Flame;
        // Comparing Shared with itself shows whether each access builds a new kit.
        return $"kit={Same(ReferenceEquals(CozyKit.Shared, CozyKit.Shared))} " +
            $"actor={Same(ReferenceEquals(ActorKit.Load(), ActorKit.Load()))} " +
            $"cozy={Same(ReferenceEquals(ActorKit.Load().Cozy, CozyKit.Shared))} bridge={Same(fromBridge)}";
    }

    /// <summary>Two instances of one model are two copies of one cached scene.</summary>
    public string CacheReuse(string model)
    {
        var kit = CozyKit.Shared;
        var a = kit.Instance(model);
        var b = kit.Instance(model);
        if (a == null || b == null) return "missing";
        var ma = NodeTree.First<MeshInstance3D>(a);
        var mb = NodeTree.First<MeshInstance3D>(b);
        // The nodes should be distinct (copies=2) while the mesh resource is shared.
        bool shared = ma != null && mb != null && ReferenceEquals(ma.Mesh, mb.Mesh);
        string copies = ReferenceEquals(a, b) ? "1" : "2";
        string r = $"cached={kit.IsCached(model)} copies={copies} same_mesh={shared}";
        // The instances never enter the tree, so they are freed here after the result is built.
        a.Free();
        b.Free();
        return r;
    }

    public string Procedural(string model)
    {
        var node = CozyKit.Shared.Instance(model);
        if (node == null) return "missing";
        int meshes = 0, triangles = 0;
        bool ownedMaterials = true;
        foreach (var child in node.GetChildren())
        {
            // Only direct children holding an ArrayMesh count; deeper nodes are ignored.
            if (child is not MeshInstance3D mi || mi.Mesh is not ArrayMesh am) continue;
            meshes++;
            // This stays true when no mesh qualifies.
            ownedMaterials &= mi.HasMeta("own_material") && mi.MaterialOverride is ShaderMaterial;
            // Only surface 0 is counted: 36 indices give 12 triangles.
            triangles += am.SurfaceGetArrayIndexLen(0) / 3;
        }
        node.Free();
        return $"bush={ProceduralModels.Has("bush")} bush_b={ProceduralModels.Has("bush_b")} kit={ProceduralModels.Has("kiln_cold")} " +
            $"meshes={meshes} own={ownedMaterials} tris={triangles}";
    }

    public string Resolver(string model)
    {
        string glb = CozyKit.GlbFile(model);
        string pointer = System.IO.Path.Combine(OS.GetUserDataDir(), "cozy_kit_pointer.glb");
        // A Git LFS pointer text is written under a .glb name to test detection, then deleted. The
        // real file should report false.
        System.IO.File.WriteAllText(pointer, "version https://git-lfs.github.com/spec/v1\noid sha256:0\nsize 1\n");
        bool pointerDetected = CozyKit.IsLfsPointer(pointer);
        System.IO.File.Delete(pointer);
        // The ordinal suffix check requires the path to end in "/<model>.glb".
        return $"found={FileAccess.FileExists(glb)} glb={glb.EndsWith("/" + model + ".glb", System.StringComparison.Ordinal)} " +
            $"pointer={pointerDetected} real={CozyKit.IsLfsPointer(glb)}";
    }

    public string ModelFile(string resPath) => CozyKit.ModelFile(resPath);

    public string SceneSeam()
    {
        // The node is never added to the tree, so it has no scene, and it is freed directly.
        var detached = new Node3D();
        string r = CozyScene.Of(detached) == null ? "scene=null" : "scene=found";
        detached.Free();
        return r;
    }

    public override void _ExitTree()
    {
        CozyKit.Shutdown();
    }
}
