/*
 * Builds a single shared table of animation and rig data for actor models, backed by the shared
 * CozyKit for meshes, palette and shader. Load reads it once: it checks that the human and monster
 * meta files and four GLBs exist, then parses both clip tables plus the gear and look data; if any
 * file is missing, the kit stays empty and Available is false. Models other than the two fixed
 * rigs get their clip tables, bone names and socket rests read lazily from their own meta file,
 * with each result cached by model name. Everything else delegates straight to CozyKit.Shared.
 */
using System.Collections.Generic;
using Godot;
using Calrivan.Client.World;
using Json = System.Text.Json;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Loads the Cozy character kit (client/tools/build_models.sh): per-actor GLBs
/// from the humanoid and quadruped rigs, with each clip's contact and foot-plant
/// frames as written by the tool, and the palette.
/// </summary>
public sealed class ActorKit
{
    /// <summary>
    /// These paths are passed through CozyKit.ModelFile before they are checked or read.
    /// </summary>
    public const string HumanMeta = "res://models/anim_meta_human.json";
    public const string MonsterMeta = "res://models/anim_meta_monster.json";

    // Which model: player/npc = the humanoid rig, monsters = the quadruped rig.
    public IReadOnlyDictionary<string, ClipMeta> HumanClips { get; private set; } =
        new Dictionary<string, ClipMeta>();
    public IReadOnlyDictionary<string, ClipMeta> MonsterClips { get; private set; } =
        new Dictionary<string, ClipMeta>();
    public GearMeta Gear { get; private set; } = new();
    public LookPresets Looks { get; private set; } = new();
    /// <summary>
    /// Cache of per-model clip tables filled by ClipsFor; entries are never removed here, so a
    /// missing file's empty table stays cached too.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, ClipMeta>> _modelClips = new();
    /// <summary>
    /// Cache of per-model bone and socket data filled by RigOf, kept separate from the clip cache,
    /// so a model's meta file can be parsed once for each.
    /// </summary>
    private readonly Dictionary<string, ModelRig> _modelRigs = new();

    sealed record ModelRig(
        Dictionary<string, string> Bones,
        Dictionary<string, Quaternion> SocketRests);

    /// <summary>
    /// Private, so instances come only from Read through Load.
    /// </summary>
    ActorKit() { }

    public CozyKit Cozy => CozyKit.Shared;

    /// <summary>
    /// The clip table of the model an actor stands in, cached, so an actor
    /// keeps animating whichever rig it uses.
    /// </summary>
    public IReadOnlyDictionary<string, ClipMeta> ClipsFor(string model)
    {
        // This model skips the per-model lookup and shares the quadruped table read at load.
        if (model == "rootwolf") return MonsterClips;
        if (!_modelClips.TryGetValue(model, out var clips))
        {
            var meta = CozyKit.AnimMetaFile(model);
            // A missing meta file yields an empty table rather than an error, so callers must
            // handle lookups that find no clip.
            clips = Godot.FileAccess.FileExists(meta)
                ? ReadClips(meta)
                : new Dictionary<string, ClipMeta>();
            _modelClips[model] = clips;
        }
        return clips;
    }

    /// <summary>Real bone names for the model's logical bones (`_bones`).</summary>
    public IReadOnlyDictionary<string, string> BonesFor(string model) =>
        RigOf(model).Bones;

    /// <summary>
    /// The tool's attachment rests: the `_socket_rest` rotations of the model's
    /// meta, cached per model.
    /// </summary>
    public IReadOnlyDictionary<string, Quaternion> SocketRestsFor(string model) =>
        RigOf(model).SocketRests;

    /// <summary>
    /// Bone and socket data are read from the same per-model meta file but parsed on their own, and
    /// an empty rig is cached when the file is absent.
    /// </summary>
    ModelRig RigOf(string model)
    {
        if (_modelRigs.TryGetValue(model, out var rig)) return rig;
        rig = new ModelRig(
            new Dictionary<string, string>(),
            new Dictionary<string, Quaternion>());
        var path = CozyKit.AnimMetaFile(model);
        if (Godot.FileAccess.FileExists(path))
        {
            using var doc = Json.JsonDocument.Parse(
                Godot.FileAccess.GetFileAsString(path));
            if (doc.RootElement.TryGetProperty("_bones", out var bones))
                foreach (var pair in bones.EnumerateObject())
                    rig.Bones[pair.Name] = pair.Value.GetString() ?? pair.Name;
            if (doc.RootElement.TryGetProperty("_socket_rest", out var rests))
                foreach (var pair in rests.EnumerateObject())
                {
                    var q = pair.Value;
                    // The four array entries are taken in Godot's x, y, z, w constructor order.
                    rig.SocketRests[pair.Name] = new Quaternion(
                        q[0].GetSingle(), q[1].GetSingle(),
                        q[2].GetSingle(), q[3].GetSingle());
                }
        }
        _modelRigs[model] = rig;
        return rig;
    }

    public bool Available { get; private set; }

    public Shader Shader => Cozy.Shader;
    public Image Palette => Cozy.Palette;
    public IReadOnlyList<string> PaletteNames => Cozy.PaletteNames;
    public IReadOnlyDictionary<string, Color> Swatches => Cozy.Swatches;
    public Color Swatch(string name, Color fallback) => Cozy.Swatch(name, fallback);

    static ActorKit? _shared;

    // One kit, read from disk once.
    public static ActorKit Load() => _shared ??= Read();

    static ActorKit Read()
    {
        var k = new ActorKit();
        // All six files must exist; any single missing one leaves every table empty and keeps the
        // default Gear and Looks.
        bool ok = Godot.FileAccess.FileExists(CozyKit.ModelFile(HumanMeta))
               && Godot.FileAccess.FileExists(CozyKit.ModelFile(MonsterMeta));
        foreach (string glb in new[] { "human_average", "rootwolf", "weapon_sword", "weapon_shield" })
            ok &= Godot.FileAccess.FileExists(CozyKit.GlbFile(glb));
        if (!ok)
        {
            GD.PushWarning("views: character GLBs missing (bash client/tools/build_models.sh all); drawing placeholders");
            return k;
        }

        // Contact and foot-plant frames: written by the tool, no thresholds here.
        k.HumanClips = ReadClips(HumanMeta);
        k.MonsterClips = ReadClips(MonsterMeta);
        k.Gear = GearMeta.Read("res://models/gear_meta.json", "res://models/gear_items.json", "res://models/npc_looks.json");
        k.Looks = LookPresets.Read("res://models/npc_looks.json");
        // Available also needs both clip tables to hold at least one clip after the underscore
        // keys are skipped.
        k.Available = k.HumanClips.Count > 0 && k.MonsterClips.Count > 0;
        return k;
    }

    public Node3D? Instance(string name) => Cozy.Instance(name);
    public void Release() => CozyKit.ReleaseModels();
    public ImageTexture PaletteWith(IReadOnlyDictionary<string, string> slots) => Cozy.PaletteWith(slots);

    static Dictionary<string, ClipMeta> ReadClips(string path)
    {
        var clips = new Dictionary<string, ClipMeta>();
        using var doc = Json.JsonDocument.Parse(Godot.FileAccess.GetFileAsString(CozyKit.ModelFile(path)));
        foreach (var pair in doc.RootElement.EnumerateObject())
        {
            // Underscore keys such as the rig entries hold rig data, not clips.
            if (pair.Name.StartsWith('_')) continue;
            Dictionary<string, float>? speed = null;
            if (pair.Value.TryGetProperty("speed", out var s)
                && s.ValueKind == Json.JsonValueKind.Object)
            {
                speed = new Dictionary<string, float>();
                foreach (var g in s.EnumerateObject())
                    speed[g.Name] = g.Value.GetSingle();
            }
            // Absent contact, trail or draw entries become -1; trail and draw need exactly two
            // elements, so "trail": [4, 9] gives 4 and 9, while [4] gives -1 and -1.
            int contact = pair.Value.TryGetProperty("contact", out var c) ? c.GetInt32() : -1;
            bool hasTrail = pair.Value.TryGetProperty("trail", out var tr)
                && tr.GetArrayLength() == 2;
            bool hasDraw = pair.Value.TryGetProperty("draw", out var dw)
                && dw.GetArrayLength() == 2;
            clips[pair.Name] = new ClipMeta(
                pair.Value.GetProperty("frames").GetInt32(),
                pair.Value.GetProperty("loop").GetBoolean(),
                speed,
                contact,
                hasTrail ? tr[0].GetInt32() : -1,
                hasTrail ? tr[1].GetInt32() : -1,
                hasDraw ? dw[0].GetInt32() : -1,
                hasDraw ? dw[1].GetInt32() : -1)
            {
                TravelMm = pair.Value.TryGetProperty("travel_mm", out var tv)
                    ? ReadInts(tv) : null,
                Planted = pair.Value.TryGetProperty("planted", out var pl)
                    ? ReadPlanted(pl) : null,
            };
        }
        return clips;
    }

    static int[]? ReadInts(Json.JsonElement e)
    {
        var a = new int[e.GetArrayLength()];
        // Each element must be an integer, or GetInt32 throws.
        for (int i = 0; i < a.Length; i++) a[i] = e[i].GetInt32();
        return a;
    }

    // Per boot (L, then R), its planted points flattened as pairs.
    static float[][]? ReadPlanted(Json.JsonElement e)
    {
        // Both slots are always filled, and a missing boot gives an empty array, so L points
        // [[0.1,0.2],[0.3,0.4]] become feet[0] = [0.1,0.2,0.3,0.4] with only the first two numbers
        // of each point kept.
        var feet = new float[2][];
        for (int i = 0; i < 2; i++)
        {
            var list = new List<float>();
            if (e.TryGetProperty(i == 0 ? "L" : "R", out var boot))
                foreach (var p in boot.EnumerateArray())
                    list.AddRange(new[] { p[0].GetSingle(), p[1].GetSingle() });
            feet[i] = list.ToArray();
        }
        return feet;
    }
}
