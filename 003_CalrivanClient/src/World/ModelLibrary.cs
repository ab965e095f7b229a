using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calrivan.Client.World;

/// <summary>
/// Loads and caches GLB models, each flattened into plain mesh parts whose
/// transforms are relative to the model's own root, so a single cell
/// transform places every model.
/// <para>
/// Decoding the mesh bytes is the expensive part, and it is pure CPU: on a
/// threaded library each GLB is handed to <see cref="CozyKit.Decode"/> on a
/// worker. The material overrides and the flattening of the decoded root
/// are applied back on the main thread.
/// </para>
/// </summary>
public sealed class ModelLibrary
{
    // Applies the shared materials to each decoded root; may be null.
    private readonly CozyScene? _materials;
    /// <summary>
    /// Pending loads by name. A name moves from here to _ready only once, in Get, on the main
    /// thread.
    /// </summary>
    private readonly Dictionary<string, Task<Node?>> _loading = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ModelEntry?> _ready = new(StringComparer.Ordinal);

    public ModelLibrary(GodotObject materialHost)
    {
        _materials = CozyScene.Of(materialHost);
    }

    /// <summary>False decodes inline, on the main thread (the default when
    /// running headless). Procedural names are always built inline.</summary>
    public bool Threaded { get; init; } = DisplayServer.GetName() != "headless";

    /// <summary>Number of models resolved so far, empty entries
    /// included.</summary>
    public int Loaded => _ready.Count;

    /// <summary>Every model already <see cref="Get"/>-ed — a subset of the
    /// catalog, possibly empty.</summary>
    public IEnumerable<ModelEntry> Entries => _ready.Values;

    /// <summary>Ensures <paramref name="name"/> is decoding so a later
    /// <see cref="Get"/> finds it ready; a no-op once requested.</summary>
    public void Request(string name)
    {
        // A name that is already resolved or in flight is never queued again, so each model
        // decodes at most once.
        if (_ready.ContainsKey(name) || _loading.ContainsKey(name))
            return;
        if (!Threaded || ProceduralModels.Has(name))
        {
            // Procedural builders must run on the main thread, so these load inline. The result is
            // wrapped in a finished task so Get handles inline and threaded loads the same way.
            _loading[name] = Task.FromResult(CozyKit.Load(name));
            return;
        }
        // The path is resolved on the calling thread. Only Decode runs on the worker.
        string path = CozyKit.GlbFile(name);
        _loading[name] = Task.Run(() => CozyKit.Decode(path));
    }

    /// <summary>The model, flattened into parts, or null while it is still
    /// decoding. A name that produced nothing yields an empty entry after
    /// an error is logged. Main thread only: this is the half that
    /// touches nodes and materials.</summary>
    public ModelEntry? Get(string name)
    {
        if (_ready.TryGetValue(name, out var entry))
            return entry;
        if (!_loading.TryGetValue(name, out var task))
        {
            Request(name);
            return null;
        }
        // Still decoding: the caller asks again later, and nothing here blocks.
        if (!task.IsCompleted)
            return null;
        _loading.Remove(name);

        // A faulted task counts as missing. Its exception is dropped and the name is never
        // retried.
        var root = task.IsCompletedSuccessfully ? task.Result : null;
        if (root == null)
        {
            GD.PushError($"world: model {name} missing or unreadable (models/{name}.glb); run make client (bash client/tools/build_models.sh)");
            // The empty entry is cached, so the error is logged once per name and callers stop
            // waiting. All three sizes are zero.
            return _ready[name] = new ModelEntry(name, Array.Empty<ModelPart>(), 0f, 0f, 0f);
        }
        // This runs before Flatten so the parts read each mesh instance after the shared materials
        // are applied.
        _materials?.ApplyMaterials(root);

        var parts = new List<ModelPart>();
        Aabb bounds = default;
        bool any = false;
        Flatten(root, Transform3D.Identity, parts, ref bounds, ref any, true);
        // The parts keep only the Mesh and Material resources, not the nodes, so they outlive the
        // freed tree.
        root.Free();
        Vector3 size = bounds.Size;
        // Sizes are the largest extent, the height, and the larger horizontal extent. For example,
        // a 2×4×1 box gives 4, 4, 2.
        return _ready[name] = new ModelEntry(name, parts.ToArray(),
            Mathf.Max(size.X, Mathf.Max(size.Y, size.Z)),
            size.Y, Mathf.Max(size.X, size.Z));
    }

    /// <summary>True once every named model is ready; requests any that
    /// were not requested yet.</summary>
    public bool AllReady(IEnumerable<string> names)
    {
        bool all = true;
        foreach (string name in names)
            all &= Get(name) != null;
        return all;
    }

    private static void Flatten(Node node, Transform3D parent,
                                List<ModelPart> parts, ref Aabb bounds, ref bool any, bool root)
    {
        Transform3D xf = parent;
        // The root's own transform is skipped, so parts are relative to the root and the cell
        // transform takes its place.
        if (node is Node3D node3d && !root)
            xf = parent * node3d.Transform;
        if (node is MeshInstance3D mi && mi.Mesh != null)
        {
            parts.Add(new ModelPart(mi.Mesh, xf, mi.MaterialOverride, mi.CastShadow));
            Aabb b = xf * mi.Mesh.GetAabb();
            // The first mesh seeds the box. Merging into the default box would stretch it to
            // include the origin.
            bounds = any ? bounds.Merge(b) : b;
            any = true;
        }
        foreach (Node child in node.GetChildren())
            Flatten(child, xf, parts, ref bounds, ref any, false);
    }
}

/// <summary>
/// Procedural models: plants built at load by GDScript builders instead of
/// being shipped as GLBs. They enter the library like any other model and
/// are flattened the same way.
/// </summary>
public static class ProceduralModels
{
    /// <summary>The builder scripts; <see cref="Has"/> reads the names
    /// they support from each script's KINDS constant.</summary>
    public static readonly string[] BuilderPaths = {
        "res://scene/foliage/lobe_bushes.gd",
        "res://scene/foliage/card_trees.gd",
    };

    // The method each builder instance exposes.
    private static readonly StringName BuildFn = "build";

    // One instance per builder, created on first (main-thread) use and kept
    // until Release.
    private static readonly GodotObject[] _builders = new GodotObject[BuilderPaths.Length];

    /// <summary>Supported names, parsed out of the builders' KINDS tables,
    /// mapped to the builder's index.</summary>
    private static Dictionary<string, int>? _kinds;

    /// <summary>True for a name a builder knows.</summary>
    public static bool Has(string name) => Kinds.ContainsKey(name);

    /// <summary>Builds the named model. Each builder is created once, on
    /// first use, with the kit's swatches.</summary>
    public static Node3D Build(string name)
    {
        // An unknown name throws KeyNotFoundException, so callers check Has first.
        int kind = Kinds[name];
        // This takes a ref into the array so ??= stores the new builder in its slot.
        ref var builder = ref _builders[kind];
        builder ??= GD.Load<GDScript>(BuilderPaths[kind])
            .New(new CozyKitBridge().Swatches()).AsGodotObject();
        return builder.Call(BuildFn, name).As<Node3D>();
    }

    /// <summary>Drops the builders; the next use creates them again.</summary>
    public static void Release()
    {
        for (int i = 0; i < _builders.Length; i++)
        {
            _builders[i]?.Dispose();
            _builders[i] = null;
        }
    }

    /// <summary>Name to builder index, read once from each builder's KINDS
    /// constant.</summary>
    private static Dictionary<string, int> Kinds => _kinds ??= ReadKinds();

    private static Dictionary<string, int> ReadKinds()
    {
        var kinds = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int which = 0; which < BuilderPaths.Length; which++)
        {
            var decl = GD.Load<GDScript>(BuilderPaths[which]);
            // Add throws if two builders declare the same kind, so names map to exactly one
            // builder.
            foreach (var name in decl.GetScriptConstantMap()["KINDS"].AsGodotDictionary().Keys)
                kinds.Add(name.AsString(), which);
        }
        return kinds;
    }
}
