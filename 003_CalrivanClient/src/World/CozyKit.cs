/*
 * Loads a palette JSON into a small RGB image and texture, hands out materials picked by mesh-name
 * prefix, and keeps model templates decoded from glTF files, some of them decoded ahead of time on
 * background tasks. CozyKit is reached through the lazily built Shared instance. Prefetch starts
 * Decode tasks, and Template either takes a finished prefetch or loads on the calling thread. It
 * caches the result, and Instance hands out duplicates of that cached result. Release frees only
 * the cached models, while Shutdown also disposes materials and clears the singleton so the next
 * Shared access builds a fresh kit.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

namespace Calrivan.Client.World;

public sealed class CozyKit
{
    public const string ShaderPath = "res://cozy.gdshader";
    public const string PalettePath = "res://palette.json";
    public const string FlowShaderPath = "res://flow.gdshader";
    public const string SoftShaderPath = "res://soft.gdshader";

    /// <summary>
    /// Keyed weakly by albedo texture, so an entry does not keep its texture alive; SoftTexture
    /// fills it and Soft reads it.
    /// </summary>
    static readonly ConditionalWeakTable<Texture2D, Texture2D> SoftNormals = [];
    /// <summary>
    /// Read once when the type initializes, and only the exact value "tripo" turns it on.
    /// </summary>
    public static readonly bool TripoArt = System.Environment.GetEnvironmentVariable("HG_ART") == "tripo";
    /// <summary>
    /// Names in this set never resolve to the soft model variant in GlbFile.
    /// </summary>
    public static readonly IReadOnlySet<string> KitOnly = new HashSet<string>(StringComparer.Ordinal) { "garden" };

    public const string ModelMeta = "hg_model";

    static CozyKit? _shared;
    /// <summary>
    /// The first access runs the constructor, which loads the shader and palette files.
    /// </summary>
    public static CozyKit Shared => _shared ??= new CozyKit();

    Shader? _soft;
    ShaderMaterial? _solid, _glow, _dryrot, _flow;
    StandardMaterial3D? _flame, _glowCore, _void;

    /// <summary>
    /// The singleton is cleared first, so a later Shared call starts over. Each material is
    /// disposed through a null-conditional call because it may never have been created.
    /// </summary>
    public static void Shutdown()
    {
        var kit = _shared;
        if (kit == null) return;
        _shared = null;
        kit.Release();
        ProceduralModels.Release();
        foreach (var resource in new GodotObject?[] {
            kit._solid, kit._glow, kit._dryrot, kit._flow, kit._flame, kit._glowCore, kit._void,
            kit.PaletteTexture, kit.Palette, kit.Shader })
            resource?.Dispose();
        kit._solid = kit._glow = kit._dryrot = kit._flow = null;
        kit._flame = kit._glowCore = kit._void = null;
        foreach (var m in kit._softShared.Values) m.Dispose();
        kit._softShared.Clear();
        kit._soft?.Dispose();
        kit._soft = null;
        SeeThroughMarks.Release();
        ShadowProxies.Release();
    }

    public static void ReleaseModels() => _shared?.Release();

    CozyKit()
    {
        Shader = GD.Load<Shader>(ShaderPath);
        // The JSON needs "columns", "rows" and a "swatches" object. Swatches are laid out
        // row-major in the object's order, so with 8 columns the tenth swatch (index 9) lands at
        // pixel (1, 1).
        using var doc = JsonDocument.Parse(FileAccess.GetFileAsString(PalettePath));
        var root = doc.RootElement;
        int columns = root.GetProperty("columns").GetInt32();
        int rows = root.GetProperty("rows").GetInt32();
        var image = Image.CreateEmpty(columns, rows, false, Image.Format.Rgb8);
        var names = new List<string>();
        var swatches = new Dictionary<string, Color>(StringComparer.Ordinal);
        foreach (var entry in root.GetProperty("swatches").EnumerateObject())
        {
            // A swatch whose value is not a string becomes magenta.
            var color = Color.FromHtml(entry.Value.GetString() ?? "#ff00ff");
            image.SetPixel(names.Count % columns, names.Count / columns, color);
            // Records each swatch's slot so PaletteWith can overwrite the same pixel later.
            _index[entry.Name] = names.Count;
            names.Add(entry.Name);
            swatches[entry.Name] = color;
        }
        Palette = image;
        PaletteNames = names;
        Swatches = swatches;
        PaletteTexture = ImageTexture.CreateFromImage(image);
    }

    public Shader Shader { get; }
    public Image Palette { get; }
    public ImageTexture PaletteTexture { get; }
    public IReadOnlyList<string> PaletteNames { get; }
    public IReadOnlyDictionary<string, Color> Swatches { get; }

    public Color Swatch(string name, Color fallback) =>
        Swatches.TryGetValue(name, out var c) ? c : fallback;

    /// <summary>
    /// Each of these properties builds its material on first use and then shares it. Cozy, NewGlow
    /// and Soft return a fresh material on every call.
    /// </summary>
    public ShaderMaterial Solid => _solid ??= Cozy();
    public ShaderMaterial Glow => _glow ??= NewGlow();
    public ShaderMaterial Dryrot => _dryrot ??= NewDryrot();
    public StandardMaterial3D Flame => _flame ??= new StandardMaterial3D
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        AlbedoColor = new Color("ff9a3c"),
        EmissionEnabled = true,
        Emission = new Color("ff7a28"),
        EmissionEnergyMultiplier = 4.0f,
        DisableFog = true,
    };
    public StandardMaterial3D Void => _void ??= new StandardMaterial3D
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        AlbedoColor = new Color("1c1513"),
    };
    public ShaderMaterial Flow => _flow ??= NewFlow();
    public StandardMaterial3D GlowCore => _glowCore ??= NewGlowCore();

    /// <summary>
    /// MeshRole.Foliage has no case here, so foliage meshes get Solid.
    /// </summary>
    public Material ForMesh(string meshName) => RoleOf(meshName) switch
    {
        MeshRole.Flow => Flow,
        MeshRole.Glow => Glow,
        MeshRole.GlowCore => GlowCore,
        MeshRole.DryrotGlow => Dryrot,
        MeshRole.Flame => Flame,
        MeshRole.Void => Void,
        _ => Solid,
    };

    /// <summary>
    /// The order of the checks matters: "glowcore" must be tested before "glow", which would
    /// otherwise match it. Meshes whose names start with "stream" get the Flow role.
    /// </summary>
    public static MeshRole RoleOf(string meshName)
    {
        if (meshName.StartsWith("glowcore", StringComparison.Ordinal)) return MeshRole.GlowCore;
        if (meshName.StartsWith("glow", StringComparison.Ordinal)) return MeshRole.Glow;
        if (meshName.StartsWith("dryrotglow", StringComparison.Ordinal)) return MeshRole.DryrotGlow;
        if (meshName.StartsWith("flame", StringComparison.Ordinal)) return MeshRole.Flame;
        if (meshName.StartsWith("stream", StringComparison.Ordinal)) return MeshRole.Flow;
        if (meshName.StartsWith("void", StringComparison.Ordinal)) return MeshRole.Void;
        if (meshName.StartsWith("leaves", StringComparison.Ordinal)
            || meshName.StartsWith("flowers", StringComparison.Ordinal)
            || meshName.StartsWith("plants", StringComparison.Ordinal)) return MeshRole.Foliage;
        return MeshRole.Solid;
    }

    /// <summary>
    /// Turns a base cozy material into a lit pane at full night intensity with contact AO switched
    /// off.
    /// </summary>
    public ShaderMaterial NewGlow()
    {
        var material = Cozy();
        material.SetShaderParameter("glow_pane", true);
        material.SetShaderParameter("night", 1.0f);
        material.SetShaderParameter("contact_ao", 0.0f);
        return material;
    }

    public ShaderMaterial Cozy()
    {
        var material = new ShaderMaterial { Shader = Shader };
        material.SetShaderParameter("palette", PaletteTexture);
        return material;
    }

    public Shader SoftShader => _soft ??= GD.Load<Shader>(SoftShaderPath);

    /// <summary>
    /// Returns the albedo texture of the first surface's BaseMaterial3D, or null. As a side effect
    /// it records that material's normal map, so it must run before Soft for the normal map to be
    /// used.
    /// </summary>
    public static Texture2D? SoftTexture(MeshInstance3D mesh)
    {
        var surface = mesh.Mesh;
        if (surface == null || surface.GetSurfaceCount() == 0
            || surface.SurfaceGetMaterial(0) is not BaseMaterial3D source)
            return null;
        if (source.AlbedoTexture is { } texture && source.NormalTexture is { } normal)
            SoftNormals.AddOrUpdate(texture, normal);
        return source.AlbedoTexture;
    }

    /// <summary>
    /// has_normal is set only when SoftTexture recorded a normal map for this texture.
    /// </summary>
    public ShaderMaterial Soft(Texture2D texture)
    {
        var material = new ShaderMaterial { Shader = SoftShader };
        material.SetShaderParameter("albedo_tex", texture);
        if (SoftNormals.TryGetValue(texture, out var normal))
        {
            material.SetShaderParameter("normal_tex", normal);
            material.SetShaderParameter("has_normal", true);
        }
        return material;
    }

    readonly Dictionary<Texture2D, ShaderMaterial> _softShared = [];
    /// <summary>
    /// Keeps one material per texture. These materials are disposed at Shutdown.
    /// </summary>
    public ShaderMaterial SoftShared(Texture2D texture) =>
        _softShared.TryGetValue(texture, out var m) ? m : (_softShared[texture] = Soft(texture));

    /// <summary>
    /// Works on a copy of the palette, so the shared palette never changes. Unknown slot names are
    /// skipped, a null map gives a plain copy, and each call makes a new texture.
    /// </summary>
    public ImageTexture PaletteWith(IReadOnlyDictionary<string, string>? slots)
    {
        var image = (Image)Palette.Duplicate(false);
        if (slots != null)
        {
            int columns = image.GetWidth();
            foreach (var (name, hex) in slots)
                if (_index.TryGetValue(name, out int index))
                    image.SetPixel(index % columns, index / columns, Color.FromHtml(hex));
        }
        return ImageTexture.CreateFromImage(image);
    }

    readonly Dictionary<string, Node3D> _templates = new(StringComparer.Ordinal);
    readonly Dictionary<string, Task<Node>> _prefetch = new(StringComparer.Ordinal);
    readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);

    /// <summary>
    /// Either swatch may be missing, and then the glow material's shader default stays in place.
    /// </summary>
    ShaderMaterial NewDryrot()
    {
        var m = NewGlow();
        if (Swatches.TryGetValue("dryrot_glow", out var w)) m.SetShaderParameter("glow_color", w);
        if (Swatches.TryGetValue("dryrot", out var r)) m.SetShaderParameter("glass_color", r);
        m.SetShaderParameter("glow_energy", 2.2f);
        return m;
    }

    ShaderMaterial NewFlow()
    {
        var material = new ShaderMaterial { Shader = GD.Load<Shader>(FlowShaderPath) };
        material.SetShaderParameter("palette", PaletteTexture);
        material.SetShaderParameter("shallow_color", Swatch("glass_dark", new Color("3e4a52")));
        material.SetShaderParameter("streak_color", Swatch("flower_blue", new Color("6f8fc4")));
        material.SetShaderParameter("foam_color", Swatch("white", new Color("f2ece0")));
        return material;
    }

    StandardMaterial3D NewGlowCore()
    {
        var color = Swatch("glow", new Color("ffcf78"));
        // The albedo is the glow color moved 45% toward white: the fallback ffcf78 gives green
        // 0.81 + 0.45 × 0.19 ≈ 0.90 and blue 0.47 + 0.45 × 0.53 ≈ 0.71.
        return new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = color.Lerp(Colors.White, 0.45f),
            EmissionEnabled = true,
            Emission = color,
            EmissionEnergyMultiplier = 5.0f,
            DisableFog = true,
        };
    }

    /// <summary>
    /// Returns null when the template failed to load or is not a Node3D.
    /// </summary>
    public Node3D? Instance(string name) => Template(name)?.Duplicate() as Node3D;
    public bool IsCached(string name) => _templates.ContainsKey(name);

    /// <summary>
    /// The cache can hold null for failed loads, hence the check. A prefetch still pending has its
    /// result freed with a deferred call once the task finishes.
    /// </summary>
    public void Release()
    {
        foreach (var template in _templates.Values)
            if (template != null && GodotObject.IsInstanceValid(template)) template.Free();
        _templates.Clear();
        foreach (var task in _prefetch.Values)
            task.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result?.CallDeferred(GodotObject.MethodName.Free); });
        _prefetch.Clear();
    }

    public void Prefetch(IEnumerable<string> names)
    {
        // Under a headless display nothing is prefetched, so Template decodes on the calling
        // thread.
        if (DisplayServer.GetName() == "headless") return;
        foreach (var name in names)
        {
            // Skips names that are already cached, already pending, or built procedurally.
            if (_templates.ContainsKey(name) || _prefetch.ContainsKey(name) || ProceduralModels.Has(name)) continue;
            string file = GlbFile(name);
            // The file path is resolved here on the calling thread, and only the decode runs on
            // the thread pool.
            _prefetch[name] = Task.Run<Node>(() => Decode(file));
        }
    }

    /// <summary>
    /// Names that were never prefetched count as finished.
    /// </summary>
    public bool Decoding(IEnumerable<string> names)
    {
        foreach (var name in names)
            if (_prefetch.TryGetValue(name, out var task) && !task.IsCompleted) return true;
        return false;
    }

    /// <summary>
    /// A null result is cached too, so a failed load is not retried until Release clears the cache.
    /// </summary>
    Node3D? Template(string name)
    {
        if (!_templates.TryGetValue(name, out var template))
        {
            template = Prefetched(name) ?? Load(name) as Node3D;
            template?.SetMeta(ModelMeta, name);
            _templates[name] = template;
        }
        return template;
    }

    /// <summary>
    /// Removes the task from the table. If the task is still running, its eventual result is
    /// scheduled to be freed and null is returned. A failed task also gives null, so Template falls
    /// back to Load.
    /// </summary>
    Node3D? Prefetched(string name)
    {
        if (!_prefetch.Remove(name, out var task)) return null;
        if (!task.IsCompleted)
        {
            task.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result?.CallDeferred(GodotObject.MethodName.Free); });
            return null;
        }
        return task.IsCompletedSuccessfully ? task.Result as Node3D : null;
    }

    public static Node Load(string name) =>
        ProceduralModels.Has(name) ? ProceduralModels.Build(name) : Decode(GlbFile(name));

    /// <summary>
    /// Logs and returns null when the file cannot be read. Otherwise it generates LODs on each mesh
    /// with 60° and 25° normal merge and split angles and adds mipmaps to images that lack them. It
    /// then builds the scene, and after that shadow proxies from the importer meshes.
    /// </summary>
    public static Node? Decode(string file)
    {
        var document = new GltfDocument();
        var state = new GltfState();
        var err = document.AppendFromFile(file, state);
        if (err != Error.Ok)
        {
            GD.PushError($"cozy kit: cannot load {file} ({err}); run make client (bash client/tools/build_models.sh)");
            return null;
        }
        var meshes = state.GetMeshes();
        foreach (var gltfMesh in meshes) gltfMesh.Mesh?.GenerateLods(60f, 25f, new Godot.Collections.Array());
        foreach (var img in state.GetImages())
            if (img is ImageTexture texture && texture.GetImage() is { } image && !image.HasMipmaps())
            {
                image.GenerateMipmaps();
                texture.SetImage(image);
            }
        var root = document.GenerateScene(state);
        foreach (var gltfMesh in meshes)
            if (gltfMesh.Mesh is { } importerMesh)
                ShadowProxies.Build(importerMesh);
        return root;
    }

    public static string GlbFile(string name)
    {
        if (TripoArt)
        {
            string tripo = ModelFile($"res://models/soft/tripo/{name}.glb");
            if (FileAccess.FileExists(tripo)) return tripo;
        }

        if (!KitOnly.Contains(name))
        {
            string soft = ModelFile($"res://models/soft/{name}.glb");
            if (FileAccess.FileExists(soft)) return soft;
        }
        return ModelFile($"res://models/{name}.glb");
    }

    /// <summary>
    /// A soft metadata file is considered only when a soft model exists for the name. TripoArt and
    /// KitOnly are not consulted here.
    /// </summary>
    public static string AnimMetaFile(string name)
    {
        if (FileAccess.FileExists(ModelFile($"res://models/soft/{name}.glb")))
        {
            string soft = ModelFile($"res://models/soft/anim_meta_{name}.json");
            if (FileAccess.FileExists(soft)) return soft;
        }
        return ModelFile($"res://models/anim_meta_{name}.json");
    }

    public static string ModelFile(string resPath)
    {
        string global = ProjectSettings.GlobalizePath(resPath);
        string file = FileAccess.FileExists(global)
            ? global
            : System.IO.Path.Combine(Calrivan.Client.Update.UpdateApply.BuildFolder,
                resPath.StartsWith("res://", StringComparison.Ordinal) ? resPath["res://".Length..] : resPath);
        if (file.EndsWith(".glb", StringComparison.Ordinal) && IsLfsPointer(file))
            GD.PushError($"{file} is not a glTF binary (a Git LFS pointer? run git lfs pull)");
        return file;
    }

    /// <summary>
    /// A binary glTF starts with the ASCII magic "glTF". Missing files and files shorter than four
    /// bytes return false.
    /// </summary>
    public static bool IsLfsPointer(string file)
    {
        if (!FileAccess.FileExists(file)) return false;
        using var handle = FileAccess.Open(file, FileAccess.ModeFlags.Read);
        return handle != null && handle.GetLength() >= 4 && handle.GetBuffer(4).GetStringFromAscii() != "glTF";
    }

    /// <summary>
    /// Holds the project directory and the build folder with empty entries skipped, so there are
    /// zero to two roots.
    /// </summary>
    public static string[] DataRoots()
    {
        var roots = new List<string>(2);
        foreach (string root in new[] { ProjectSettings.GlobalizePath("res://"), Calrivan.Client.Update.UpdateApply.BuildFolder })
            if (!string.IsNullOrEmpty(root)) roots.Add(root);
        return roots.ToArray();
    }
}
