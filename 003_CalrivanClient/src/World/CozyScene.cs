using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Calrivan.Client.World.Water;
using Array = Godot.Collections.Array;

namespace Calrivan.Client.World;

/// <summary>
/// The render-only world contract over a cozy scene script: which build
/// entry points exist, where the terrain altitude is and how to ask it,
/// the look presets, and the zone layer's props, numbers and water.
/// </summary>
public sealed class CozyScene
{
    /// <summary>
    /// These names must match the scene script's members exactly; entries guarded by HasMethod
    /// quietly read as absent when a name drifts.
    /// </summary>
    private static readonly StringName ModelFn = "_model";
    private static readonly StringName ApplyFn = "_apply_materials";
    private static readonly StringName SocketsFn = "_sockets";
    private static readonly StringName InstanceArtFn = "build_instance_art";
    private static readonly StringName OpenArtFn = "open_instance_art";
    private static readonly StringName ComposeFn = "compose";
    private const string DescentArtPath = "res://scene/descent_art.gd";
    private static readonly StringName HeightField = "hf";
    private static readonly StringName SampleFn = "sample";
    private static readonly StringName LayerField = "pilot";
    private static readonly StringName ZoneKeyField = "zone_key";
    private static readonly StringName LookOverrideFn = "set_look_override";
    private static readonly StringName LookAllField = "look_all";
    private static readonly StringName LookNameField = "preset_name";

    private CozyScene(GodotObject script) => Script = script;

    public GodotObject Script { get; }

    /// <summary>
    /// Only a live object exposing _model counts as a cozy scene; a freed or foreign object gives
    /// null, so callers check for null.
    /// </summary>
    public static CozyScene Of(GodotObject world) =>
        world == null || !GodotObject.IsInstanceValid(world) || !world.HasMethod(ModelFn)
            ? null
            : new CozyScene(world);

    public Node3D Model(string name) =>
        Script.Call(ModelFn, name).AsGodotObject() as Node3D;

    public void ApplyMaterials(Node node) => Script.Call(ApplyFn, node);

    public void Sockets(Node3D model, bool shadow)
    {
        // Sockets are optional: scenes without the method are skipped without error.
        if (Script.HasMethod(SocketsFn)) Script.Call(SocketsFn, model, shadow);
    }

    public bool HasInstanceArt => Script.HasMethod(InstanceArtFn);

    /// <summary>
    /// The one-shot instance art entry (build_instance_art); null where the
    /// scene has no such entry.
    /// </summary>
    public Node3D BuildInstanceArt(string key, string[] skip)
    {
        if (!HasInstanceArt) return null;
        return Script.Call(InstanceArtFn, key, skip).As<Node3D>();
    }

    /// <summary>
    /// The budgeted instance art entry (open_instance_art): its owner drains
    /// the returned builder step by step. Null where the scene has no such
    /// entry or it returns nothing.
    /// </summary>
    public InstanceArtBuilder OpenInstanceArt(string key, string[] skip)
    {
        if (!Script.HasMethod(OpenArtFn)) return null;
        var builder = Script.Call(OpenArtFn, key, skip).AsGodotObject();
        return builder == null ? null : new InstanceArtBuilder(builder);
    }

    /// <summary>
    /// The budgeted art for a level composed from its pieces by the descent
    /// art script. Null where the scene has no budgeted entry, the descent
    /// art script is missing, or no builder is returned.
    /// </summary>
    public InstanceArtBuilder OpenLevelArt(Array pieces, string[] skip)
    {
        if (!Script.HasMethod(OpenArtFn)) return null;
        // Reuse mode serves the descent art script from the resource cache after its first load.
        var descentArt = ResourceLoader.Load<GDScript>(DescentArtPath, null, ResourceLoader.CacheMode.Reuse);
        if (descentArt == null) return null;
        // The composed pieces go to the same open_instance_art entry that otherwise receives a
        // zone key.
        var composed = descentArt.Call(ComposeFn, pieces);
        var builder = Script.Call(OpenArtFn, composed, skip).AsGodotObject();
        return builder == null ? null : new InstanceArtBuilder(builder);
    }

    // The render-only ground altitude, sampled from the scene's height
    // field; null where the scene has none.
    public System.Func<float, float, float> GroundHeight()
    {
        var field = Script.Get(HeightField).AsGodotObject();
        if (field == null) return null;
        // The closure keeps the field object read here, so a later replacement of the script's
        // height field is not seen; every sample is a script call.
        return (x, z) => field.Call(SampleFn, x, z).AsSingle();
    }

    public void LookOverride(Dictionary values, string baseLook)
    {
        if (Script.HasMethod(LookOverrideFn)) Script.Call(LookOverrideFn, values, baseLook);
    }

    /// <summary>
    /// The named preset from the scene's look table, or null where the
    /// table, its presets or the preset are missing.
    /// </summary>
    public Dictionary Preset(string name)
    {
        // A look table that is not a dictionary, or that has no "presets" entry, reads null.
        if (Script.Get(LookAllField).VariantType != Variant.Type.Dictionary) return null;
        if (!Script.Get(LookAllField).AsGodotDictionary().TryGetValue("presets", out var presets)) return null;
        return presets.AsGodotDictionary().TryGetValue(name, out var preset) ? preset.AsGodotDictionary() : null;
    }

    public string LookName => Script.Get(LookNameField).AsString();

    public string ZoneKey => Script.Get(ZoneKeyField).AsString();

    /// <summary>
    /// Every zone key except well_shaft counts as in the vale.
    /// </summary>
    public bool InVale => ZoneKey != "well_shaft";

    /// <summary>
    /// The zone layer's props list, or an empty list where the layer or its
    /// props are missing.
    /// </summary>
    public Array LayerProps()
    {
        // A missing layer or a non-array props value gives a fresh empty array, so callers can
        // iterate without a null check.
        if (Script.Get(LayerField).VariantType != Variant.Type.Dictionary) return new Array();
        return Script.Get(LayerField).AsGodotDictionary().TryGetValue("props", out var props)
            && props.VariantType == Variant.Type.Array
            ? props.AsGodotArray()
            : new Array();
    }

    /// <summary>
    /// The zone layer's per-entry number tables under the given key: absent
    /// (or not of this shape) reads null.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, float[]> LayerNumbers(string key)
    {
        // Unlike LayerProps, a missing table reads null rather than empty.
        if (Script.Get(LayerField).VariantType != Variant.Type.Dictionary) return null;
        if (!Script.Get(LayerField).AsGodotDictionary().TryGetValue(key, out var raw)
            || raw.VariantType != Variant.Type.Dictionary) return null;
        var map = new System.Collections.Generic.Dictionary<string, float[]>(System.StringComparer.Ordinal);
        foreach (var (village, values) in raw.AsGodotDictionary())
        {
            // A bare number 2 becomes [2], an array [1, 0.5] stays [1, 0.5], and any other value
            // keeps its key with an empty array.
            float[] floats = values.VariantType switch
            {
                Variant.Type.Int or Variant.Type.Float => new[] { values.AsSingle() },
                Variant.Type.Array => Floats(values.AsGodotArray()),
                _ => System.Array.Empty<float>(),
            };
            // Keys are stringified, so two keys with the same text collapse and the later one
            // wins.
            map[village.AsString()] = floats;
        }
        return map;
    }

    private static float[] Floats(Array list)
    {
        var floats = new float[list.Count];
        for (var i = 0; i < floats.Length; i++) floats[i] = list[i].AsSingle();
        return floats;
    }

    /// <summary>
    /// The zone's water map from its layer: "water" entries of kind "river"
    /// become rivers of four-number points; reading it allocates.
    /// </summary>
    public WaterMap Water()
    {
        // A missing layer or a non-array water value gives WaterMap.None rather than an empty map.
        if (Script.Get(LayerField).VariantType != Variant.Type.Dictionary) return WaterMap.None;
        if (!Script.Get(LayerField).AsGodotDictionary().TryGetValue("water", out var raw)
            || raw.VariantType != Variant.Type.Array) return WaterMap.None;
        var rivers = new List<System.Collections.Generic.IReadOnlyList<float[]>>();
        foreach (var entry in raw.AsGodotArray())
        {
            var lake = entry.AsGodotDictionary();
            // Entries without a kind, or of any kind but "river", are skipped.
            if (!lake.TryGetValue("kind", out var kind) || kind.AsString() != "river") continue;
            var desc = new List<float[]>();
            var points = lake["points"];
            foreach (var point in points.AsGodotArray())
            {
                var cell = point.AsGodotArray();
                // Only the first four numbers of each point are kept; any extras are dropped.
                desc.Add(new float[] { cell[0].AsSingle(), cell[1].AsSingle(), cell[2].AsSingle(), cell[3].AsSingle() });
            }
            // A river with no points is still added, as an empty list.
            rivers.Add(desc);
        }
        return WaterMap.FromRivers(rivers);
    }
}

/// <summary>
/// Drives the cozy scene's instance-art builder one step at a time (Step),
/// serves its progress (Progress), its root and its models.
/// </summary>
public sealed class InstanceArtBuilder
{
    private readonly GodotObject _builder;
    private static readonly StringName StepFn = "step";
    private static readonly StringName ProgressFn = "progress";
    private static readonly StringName RootField = "root";
    private static readonly StringName ModelsField = "models";

    internal InstanceArtBuilder(GodotObject builder) => _builder = builder;

    /// <summary>
    /// Root and Models are read from the builder on each access, so they reflect its state at that
    /// moment.
    /// </summary>
    public Node3D Root => _builder.Get(RootField).As<Node3D>();

    public string[] Models => _builder.Get(ModelsField).AsStringArray();

    public bool Step(long budgetUs) => _builder.Call(StepFn, budgetUs).AsBool();

    /// <summary>
    /// Progress is a method call, so the script works it out anew on each read.
    /// </summary>
    public string Progress => _builder.Call(ProgressFn).AsString();
}
