using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Tests;

/// <summary>
/// GEAR PROBE (T78). Dresses the three builds every worn-gear way and checks the
/// result against gear_meta.json rather than against itself, so a gear.py edit
/// or a refreshed rig cannot leave the game wrong while the probe agrees.
///
/// SpringBegin hangs a cloak on a build and samples its spring on every skeleton
/// update. SpringResult reports the worst offset of the cloak root from its rest
/// place on the chest, and how far in front of the hips the cloak root got.
/// </summary>
public partial class GearProbe : Node3D
{
    readonly List<CharacterActor> _actors = [];
    ActorKit _kit;
    /// <summary>
    /// Loaded on first use only, so a probe that never spawns anything never loads the kit.
    /// </summary>
    ActorKit Kit => _kit ??= ActorKit.Load();

    static readonly string[] Builds = ["lean", "average", "sturdy"];

    /// <summary>Seconds added before each tick, or the real frame's when 0.</summary>
    public float FixedDt { get; set; }

    public override void _Process(double delta)
    {
        // A FixedDt above zero makes every tick the same length, so spring and clip results repeat
        // from run to run.
        float step = FixedDt > 0f ? FixedDt : (float)delta;
        foreach (CharacterActor a in _actors)
        {
            a.Step(step, step);
        }
    }

    public override void _ExitTree()
    {
        // The null check keeps exit from loading the kit just to release it.
        _kit?.Release();
    }

    /// <summary>A skinned actor in a build dressed with the named pieces.</summary>
    public Node3D Spawn(string model, string build, string pieces)
    {
        CharacterActor a = new() { Name = $"Gear{_actors.Count}" };
        AddChild(a);
        if (!a.Setup(Kit, model, null, Colors.White, 0f))
        {
            return null;
        }
        // Empty entries are dropped, so "" or a trailing comma equips nothing. A piece that fails
        // to equip is logged, and the actor still spawns without it.
        foreach (string id in pieces.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!a.Equip(Kit, build, id))
            {
                GD.PushError("GEAR cannot equip " + id + " on " + build);
            }
        }
        a.BuildTree(Kit.HumanClips, "idle", "run", []);
        _actors.Add(a);
        return a;
    }

    /// <summary>
    /// A townsperson in full dress (T79): build, hair, worn gear and held items
    /// from looks.json, with its idle clip if it has one. Returns null for an
    /// unknown look so the harness can say so instead of crashing.
    /// </summary>
    public Node3D SpawnLook(string id, string clip = "", float seconds = 0f)
    {
        if (!Kit.Looks.TryGet(id, out LookPreset look))
        {
            return null;
        }
        CharacterActor a = new() { Name = $"Look{_actors.Count}" };
        AddChild(a);
        // A look that fails to dress is logged and still spawned, so the harness can show what did
        // dress.
        if (!LookPresets.Dress(a, Kit, look))
        {
            GD.PushError("NPC LOOKS cannot dress " + id);
        }
        a.BuildTree(Kit.HumanClips, look.Idle, "walk", []);
        // The idle clip is already playing from BuildTree, so it is not restarted.
        if (clip != "" && clip != look.Idle)
        {
            a.Play(clip);
        }
        // Runs at least 0.05 s. With seconds 0 that is two ticks (t = 0 and 1/30), and with
        // seconds 1 about thirty.
        for (float t = 0f; t < Mathf.Max(seconds, 0.05f); t += 1f / 30f)
        {
            a.Step(1f / 30f, 1f / 30f, false);
        }
        _actors.Add(a);
        return a;
    }

    /// <summary>Look ids sorted, P LOOKS steps through them one keypress each.</summary>
    public string[] LookIds() => [.. Kit.Looks.Looks.Keys.OrderBy(k => k, StringComparer.Ordinal)];

    /// <summary>
    /// Dresses every look and checks it holds: each piece of gear it names is
    /// worn, each prop is carried, a dyed hood hides the hair, and every clip the
    /// look names is in anim_meta_human.json and plays. Returns OK or the failures.
    /// </summary>
    public string CheckLooks()
    {
        List<string> fails = [];
        // Too few looks is one failure line, and the looks that exist are still checked.
        if (Kit.Looks.Looks.Count < 12)
        {
            fails.Add(Kit.Looks.Looks.Count + " looks, want at least 12 (T79)");
        }
        foreach (string id in LookIds())
        {
            LookPreset look = Kit.Looks.Looks[id];
            // Not added to _actors, so _Process never steps it. Only the explicit Step below moves
            // it.
            CharacterActor a = new();
            AddChild(a);
            if (!LookPresets.Dress(a, Kit, look))
            {
                fails.Add(id + ": does not dress");
            }
            foreach (string w in look.Wear)
            {
                // A piece missing from the catalogue counts as not worn. So does a slot that holds
                // some other piece.
                if (!Kit.Gear.Pieces.TryGetValue(w, out GearMeta.Piece p) || !a.Worn.TryGetValue(p.Slot, out string one) || one != w)
                {
                    fails.Add(id + ": " + w + " not worn");
                }
            }
            foreach (string item in look.Props.Values)
            {
                if (!a.Items.ContainsKey(item))
                {
                    fails.Add(id + ": prop " + item + " missing");
                }
            }
            // A hooded look must not show its hair.
            if (look.Wear.Contains("head_hood_dyed"))
            {
                if (Meshes(a, "hair").Any(m => m.Visible))
                {
                    fails.Add(id + ": hair shows under the hood");
                }
            }
            a.BuildTree(Kit.HumanClips, look.Idle, "walk", []);
            // A wanted clip the meta file no longer lists would otherwise be skipped
            // without a sound.
            foreach (string wanted in new[] { look.Idle, look.Talk, look.Work })
            {
                if (wanted == "")
                {
                    continue;
                }
                if (!Kit.HumanClips.ContainsKey(wanted))
                {
                    fails.Add(id + ": clip " + wanted + " not in anim_meta_human.json");
                }
                else if (wanted != look.Idle)
                {
                    a.Play(wanted);
                    a.Step(0.2f, 0.2f);
                    if (a.State != wanted)
                    {
                        fails.Add(id + $": {wanted} does not play (state {a.State})");
                    }
                }
            }
            GD.Print($"NPC LOOKS {id} build={look.Build} wear={string.Join(",", look.Wear)} props={string.Join(",", look.Props.Values)}");
            a.QueueFree();
        }
        return fails.Count == 0 ? "OK" : string.Join("\n", fails);
    }

    /// <summary>
    /// Every default outfit dressed three ways - as spawned, with every piece
    /// equipped, and toggled off and back on - checked against the build's piece
    /// list. Returns OK, or one line per failure.
    /// </summary>
    public string Check()
    {
        List<string> fails = [];
        GearMeta meta = Kit.Gear;
        // With no catalogue every check below would pass or fail for the wrong reason, so stop
        // here.
        if (meta.Pieces.Count == 0)
        {
            return "gear_meta.json missing or empty";
        }
        foreach (string build in Builds)
        {
            CharacterActor a = new();
            AddChild(a);
            if (!a.Setup(Kit, "human_" + build, null, Colors.White, 0f))
            {
                fails.Add(build + ": setup failed");
                continue;
            }

            // Default dressing.
            string worn = string.Join(",", a.Worn.Values.OrderBy(v => v, StringComparer.Ordinal));
            string want = string.Join(",", meta.Default.OrderBy(v => v, StringComparer.Ordinal));
            if (worn != want)
            {
                fails.Add($"{build}: default outfit {worn}, want {want}");
            }
            // For a shown prefix, Expect only fails when meshes with that prefix exist and all are
            // hidden. A prefix with no meshes passes.
            Expect(fails, a, build, "default", ["under_torso", "under_legs", "feet"], ["hair", "hands", "brows"]);

            // Every piece at once, each one a part the body is meant to hide.
            string tunicBinds = Binds(a, "gear_chest_tunic");
            foreach (string id in meta.Pieces.Keys)
            {
                if (!a.Equip(Kit, build, id))
                {
                    fails.Add(build + ": equip " + id + " failed");
                }
            }
            Expect(fails, a, build, "all gear", ["under_torso", "under_legs", "feet", "hair", "hands"], ["brows", "skin"]);

            // Off and on again: the tunic comes back whole, binding the same bones.
            a.Unequip("chest");
            a.Equip(Kit, build, "chest_tunic");
            string again = Binds(a, "gear_chest_tunic");
            if (tunicBinds != again)
            {
                fails.Add($"{build}: tunic binds differ: {tunicBinds} vs {again}");
            }

            // A cloak over plate is fully cleared, over a tunic not at all.
            a.Equip(Kit, build, "cloak_wool");
            // Plate goes on first and the tunic second, so the tunic is the chest piece for every
            // later step. Both clear shapes are compared exactly, 1 and 0.
            foreach ((string over, float shape) in new[] { ("chest_ridge_steel_plate", 1f), ("chest_tunic", 0f) })
            {
                a.Equip(Kit, build, over);
                if (a.ClearShape("cloak") != shape)
                {
                    fails.Add($"{build}: cloak clear shape {a.ClearShape("cloak")} over {over}, want {shape}");
                }
            }

            // Each mesh rides the actor's skeleton with every bind resolvable.
            foreach (MeshInstance3D m in Meshes(a, "gear_"))
            {
                if (m.GetNodeOrNull<Skeleton3D>(m.Skeleton) != a.Skeleton)
                {
                    fails.Add($"{build}: {m.Name} not on the actor's skeleton");
                }
                if (m.Skin is Skin s)
                {
                    for (int i = 0; i < s.GetBindCount(); i++)
                    {
                        StringName bone = s.GetBindName(i);
                        // A bind with no name refers to a bone by index, which must be below the
                        // bone count. A named bind must resolve to a bone.
                        if (!(bone.IsEmpty ? s.GetBindBone(i) < a.Skeleton.GetBoneCount() : a.Skeleton.FindBone(bone) >= 0))
                        {
                            fails.Add($"{build}: {m.Name} bind {i} '{bone}' unknown");
                        }
                    }
                }
            }
            if (a.Skeleton.GetNodeOrNull("GearSpring") is not SpringBoneSimulator3D)
            {
                fails.Add(build + ": cloak has no spring");
            }

            // The hood comes back out and takes the hair back with it.
            a.Unequip("head");
            Expect(fails, a, build, "hood off", [], ["hair"]);
            a.Unequip("chest");
            Expect(fails, a, build, "tunic off", [], ["under_torso"]);
            // Meshes skips nodes queued for deletion, so an unequipped tunic still waiting to be
            // freed does not count here.
            if (Meshes(a, "gear_chest").Count > 0)
            {
                fails.Add(build + ": tunic still drawn after unequip");
            }
            a.Unequip("cloak");
            // A spring already queued for deletion counts as removed.
            if (a.Skeleton.GetNodeOrNull("GearSpring") is Node springs && !springs.IsQueuedForDeletion())
            {
                fails.Add(build + ": spring left after cloak off");
            }

            GD.Print($"GEAR {build} worn={worn} tunic_binds={again.Split(',').Length}");
            a.QueueFree();
        }
        return fails.Count == 0 ? "OK" : string.Join("\n", fails);
    }

    CharacterActor _swing;
    Vector3 _restRel;
    float _maxDev;
    /// <summary>
    /// Starts at float.MinValue so the first sample always sets it. With no samples the report
    /// shows that value.
    /// </summary>
    float _maxFront = float.MinValue;
    int _samples;

    /// <summary>A worn cloak on a build, sampling the spring from the next tick.</summary>
    public Node3D SpringBegin(string build)
    {
        // Unhook the last actor's skeleton first, or it would keep feeding samples into the
        // freshly zeroed stats.
        if (_swing?.Skeleton is Skeleton3D was)
        {
            was.SkeletonUpdated -= Sample;
        }
        _maxDev = 0f;
        _maxFront = float.MinValue;
        _samples = 0;
        _swing = Spawn("human_" + build, build, "cloak_wool") as CharacterActor;
        if (_swing?.Skeleton is not Skeleton3D skel)
        {
            return null;
        }
        // Attached after the spring's modifier, so it sees the bones it just wrote.
        skel.SkeletonUpdated += Sample;
        _restRel = Rel(_swing, skel);
        return _swing;
    }

    /// <summary>The spring result on one line, for MONITOR.TXT.</summary>
    public string SpringResult() =>
        string.Create(CultureInfo.InvariantCulture, $"max={_maxDev:F3} front={_maxFront:F3} samples={_samples}");

    void Sample()
    {
        if (_swing?.Skeleton is not Skeleton3D skel)
        {
            return;
        }
        // Measured in the chest frame, so moving or turning the whole body adds nothing, only
        // cloak swing does.
        _maxDev = Mathf.Max(_maxDev, (Rel(_swing, skel) - _restRel).Length());
        // The cloak-root-minus-hips difference along skeleton-space Z. The largest value seen is
        // kept.
        _maxFront = Mathf.Max(_maxFront, (skel.GetBoneGlobalPose(skel.FindBone("cloak.2")).Origin - skel.GetBoneGlobalPose(_swing.FindBone("hips")).Origin).Z);
        _samples++;
    }

    /// <summary>Where the spring's root sits relative to this actor's chest.</summary>
    static Vector3 Rel(CharacterActor actor, Skeleton3D skel) =>
        skel.GetBoneGlobalPose(actor.FindBone("chest")).AffineInverse()
        * skel.GetBoneGlobalPose(skel.FindBone("cloak.2")).Origin;

    static void Expect(List<string> fails, CharacterActor a, string build, string when, string[] hidden, string[] shown)
    {
        foreach (string prefix in hidden)
        {
            if (Meshes(a, prefix).Any(m => m.Visible))
            {
                fails.Add($"{build} {when}: {prefix} should be hidden");
            }
        }
        foreach (string prefix in shown)
        {
            List<MeshInstance3D> ms = Meshes(a, prefix);
            if (ms.Count > 0 && !ms.Any(m => m.Visible))
            {
                fails.Add($"{build} {when}: {prefix} should show");
            }
        }
    }

    static string Binds(CharacterActor a, string prefix)
    {
        // Only the first mesh with the prefix is read.
        Skin s = Meshes(a, prefix).FirstOrDefault()?.Skin;
        if (s is null)
        {
            return "";
        }
        List<string> names = [];
        for (int i = 0; i < s.GetBindCount(); i++)
        {
            string n = s.GetBindName(i);
            // Unnamed binds are reported by the bone name at their index, or "?" when the actor
            // has no skeleton.
            names.Add(n.Length > 0 ? n : a.Skeleton?.GetBoneName(s.GetBindBone(i)) ?? "?");
        }
        return string.Join(",", names);
    }

    /// <summary>Every mesh under n with this name prefix, hidden ones included.</summary>
    static List<MeshInstance3D> Meshes(Node n, string prefix)
    {
        List<MeshInstance3D> found = [];
        void Walk(Node x)
        {
            // Queued-for-deletion meshes are skipped so a just-removed piece is not counted before
            // the end of the frame frees it.
            if (x is MeshInstance3D m && !m.IsQueuedForDeletion() && m.Name.ToString().StartsWith(prefix, StringComparison.Ordinal))
            {
                found.Add(m);
            }
            foreach (Node child in x.GetChildren())
            {
                Walk(child);
            }
        }
        Walk(n);
        return found;
    }

    CharacterActor _fighter;
    Node3D _shield;
    readonly List<Skinning> _cloak = [];
    readonly List<Skinning> _chest = [];
    Vector3[] _cloakRest = [];
    ShieldCut.Disc _disc;
    float _boardFront;
    float _moved;
    int _face;
    int _chestFace;
    int _clipFace;
    int _clipChestFace;
    int _shieldSamples;

    /// <summary>
    /// The counted band is 5 cm deep, starting at the board's front face.
    /// </summary>
    const float FaceDepthM = 0.05f;
    /// <summary>
    /// With a disc Size.X of 0.4, OnFace counts points within 0.36 of the axis.
    /// </summary>
    const float RimShare = 0.90f;

    /// <summary>
    /// A fighter with a sword and a shield worn over the named cloak, sampling
    /// from the next tick how far the cloak moves on the chest and how many cloak
    /// and chest points poke through the board's face.
    /// </summary>
    public Node3D ShieldBegin(string build, string cloak)
    {
        // The old fighter is unhooked and dropped from _actors before it is freed, so _Process
        // never steps a freed node.
        if (_fighter is not null)
        {
            if (_fighter.Skeleton is Skeleton3D was)
            {
                was.SkeletonUpdated -= SampleShield;
            }
            _actors.Remove(_fighter);
            _fighter.QueueFree();
        }
        _cloak.Clear();
        _chest.Clear();
        _moved = 0;
        _face = _chestFace = _clipFace = _clipChestFace = 0;
        _shieldSamples = 0;
        _fighter = Spawn("human_" + build, build, cloak) as CharacterActor;
        if (_fighter?.Skeleton is not Skeleton3D skel)
        {
            return null;
        }
        if (_fighter.LoadItem(Kit, "sword") is Node3D sword)
        {
            _fighter.Attach(sword, "grip.R", Transform3D.Identity);
        }
        _shield = _fighter.LoadItem(Kit, "shield");
        if (_shield is null)
        {
            return null;
        }
        _fighter.Attach(_shield, "shield.L", Transform3D.Identity);
        // Only skinned meshes directly under the skeleton are read. Cloak meshes are told apart by
        // their gear_ + cloak name, and every other gear_chest mesh counts as chest.
        foreach (Node child in skel.GetChildren())
        {
            if (child is not MeshInstance3D mi || mi.Skin is null)
            {
                continue;
            }
            if (mi.Name.ToString().StartsWith("gear_" + cloak, StringComparison.Ordinal))
            {
                _cloak.Add(Skin(mi, skel));
            }
            else if (mi.Name.ToString().StartsWith("gear_chest", StringComparison.Ordinal))
            {
                _chest.Add(Skin(mi, skel));
            }
        }
        _disc = ShieldCut.Measure(_shield);
        // Returning here leaves SampleShield unhooked, so no counts are taken for this fighter.
        if (_cloak.Count == 0 || !_disc.On)
        {
            return null;
        }
        // Measured once in the disc's own frame, and reused for every later pose of the disc.
        _boardFront = BoardFront(ShieldCut.Points(_shield));
        // Rest points are taken before the first Step, and _moved is measured against them.
        _cloakRest = ChestLocal(skel, Skinned(skel, _cloak));
        // One tick so the spring and the correction run, then sample after they have.
        _fighter.Step(0, 0, false);
        skel.SkeletonUpdated += SampleShield;
        return _fighter;
    }

    /// <summary>MOVED, FACE, CHEST and SAMPLES on one line, for MONITOR.TXT.</summary>
    public string ShieldResult() =>
        string.Create(CultureInfo.InvariantCulture,
            $"moved={_moved:F2} face={_face} chest={_chestFace} samples={_shieldSamples}");

    /// <summary>
    /// The largest FACE and CHEST counts seen since the last call, as FACE/CHEST,
    /// clearing them so the next clip starts from zero. ShieldResult keeps its own
    /// counts for the whole hold.
    /// </summary>
    public string ShieldClip()
    {
        string result = $"{_clipFace}/{_clipChestFace}";
        _clipFace = _clipChestFace = 0;
        return result;
    }

    void SampleShield()
    {
        if (_fighter?.Skeleton is not Skeleton3D skel || _shield is null)
        {
            return;
        }
        Vector3[] cloak = Skinned(skel, _cloak);
        Vector3[] chestLocal = ChestLocal(skel, cloak);
        for (int i = 0; i < chestLocal.Length; i++)
        {
            // Index i lines up with _cloakRest because the cloak mesh list is fixed once
            // ShieldBegin fills it.
            _moved = Mathf.Max(_moved, chestLocal[i].DistanceTo(_cloakRest[i]));
        }
        ShieldCut.Disc now = _disc.Moved(_fighter.ItemPose(_shield));
        Transform3D world = skel.GlobalTransform;
        // Cloak points cut away by the morph are dropped first. Chest points are all counted.
        int face = OnFace(world, Drawn(skel, cloak), now.Centre, now.Normal);
        int chestFace = OnFace(world, Skinned(skel, _chest), now.Centre, now.Normal);
        // Worst frame of this clip and the report's own, so every count survives
        // until some report clears it in ShieldClip.
        _face = Math.Max(_face, face);
        _clipFace = Math.Max(_clipFace, face);
        _chestFace = Math.Max(_chestFace, chestFace);
        _clipChestFace = Math.Max(_clipChestFace, chestFace);
        _shieldSamples++;
    }

    /// <summary>
    /// Points that poke through the board's face: only in front of it, no deeper
    /// than FaceDepthM past it, and only within RimShare of the rim.
    /// </summary>
    int OnFace(Transform3D toWorld, Vector3[] points, Vector3 centre, Vector3 front)
    {
        int hit = 0;
        foreach (Vector3 w in points)
        {
            Vector3 rel = toWorld * w - centre;
            float depth = rel.Dot(front);
            // Points behind the board front, or more than FaceDepthM in front of it, are ignored.
            if (depth < _boardFront || depth > _boardFront + FaceDepthM)
            {
                continue;
            }
            // The distance from the disc axis, found by taking the depth component out of rel.
            if ((rel - front * depth).Length() < _disc.Size.X * RimShare)
            {
                hit++;
            }
        }
        return hit;
    }

    /// <summary>
    /// A mesh with what it needs to reproduce Godot's linear-blend skinning by
    /// hand: rest positions, per-vertex bone slots and weights, and the Skin's own
    /// bind poses resolved with ITS binds.
    /// </summary>
    sealed record Skinning(MeshInstance3D Mesh, Vector3[] Points, int[] Bones, float[] Weights, int Per, int[] BindBone, Transform3D[] Bind);

    static Skinning Skin(MeshInstance3D m, Skeleton3D skel)
    {
        // Only surface 0 is read. Other surfaces are left out of every count.
        Godot.Collections.Array arrays = m.Mesh.SurfaceGetArrays(0);
        Vector3[] pts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        int[] bones = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
        Skin skin = m.Skin;
        int[] binds = new int[skin.GetBindCount()];
        Transform3D[] pose = new Transform3D[binds.Length];
        for (int i = 0; i < binds.Length; i++)
        {
            // An unnamed bind uses its index. A named bind is looked up and is -1 when the
            // skeleton lacks it.
            binds[i] = skin.GetBindName(i).IsEmpty ? skin.GetBindBone(i) : skel.FindBone(skin.GetBindName(i));
            pose[i] = skin.GetBindPose(i);
        }
        return new(
            m,
            pts,
            bones,
            arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array(),
            bones.Length / Math.Max(pts.Length, 1),
            binds,
            pose);
    }

    /// <summary>The skinned points in skeleton space.</summary>
    static Vector3[] Skinned(Skeleton3D skel, List<Skinning> meshes)
    {
        int count = 0;
        foreach (Skinning g in meshes)
        {
            count += g.Points.Length;
        }
        Vector3[] outPts = new Vector3[count];
        int o = 0;
        foreach (Skinning g in meshes)
        {
            Transform3D[] t = new Transform3D[g.Bind.Length];
            for (int i = 0; i < t.Length; i++)
            {
                // An unresolved bind becomes the all-zero default transform, so weight on that
                // bone contributes nothing.
                t[i] = g.BindBone[i] < 0 ? default : skel.GetBoneGlobalPose(g.BindBone[i]) * g.Bind[i];
            }
            for (int v = 0; v < g.Points.Length; v++)
            {
                Vector3 w = Vector3.Zero;
                for (int b = 0; b < g.Per; b++)
                {
                    float weight = g.Weights[v * g.Per + b];
                    // Zero weights fill unused slots, and skipping them also skips their bone
                    // index.
                    if (weight > 0f)
                    {
                        // Linear blend: each vertex is the weighted sum of bone pose × bind pose ×
                        // rest point. Weights are used as stored, not renormalised.
                        w += t[g.Bones[v * g.Per + b]] * g.Points[v] * weight;
                    }
                }
                outPts[o++] = w;
            }
        }
        return outPts;
    }

    /// <summary>The points in the chest bone's frame, where the board is anchored.</summary>
    Vector3[] ChestLocal(Skeleton3D skel, Vector3[] points)
    {
        Transform3D chest = skel.GetBoneGlobalPose(_fighter.FindBone("chest")).AffineInverse();
        Vector3[] outPts = new Vector3[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            outPts[i] = chest * points[i];
        }
        return outPts;
    }

    /// <summary>
    /// The board's front in the disc's own frame - the largest depth among points
    /// that stick out past half the disc's width.
    /// </summary>
    float BoardFront(List<Vector3> points)
    {
        // Stays float.MinValue when no point lies past half of Size.X. Then every point in front
        // of the centre plane passes the depth test.
        float front = float.MinValue;
        foreach (Vector3 p in points)
        {
            Vector3 rel = p - _disc.Centre;
            float depth = rel.Dot(_disc.Normal);
            if ((rel - _disc.Normal * depth).Length() > _disc.Size.X / 2f)
            {
                front = Mathf.Max(front, depth);
            }
        }
        return front;
    }

    /// <summary>Points of a cloak mesh not cut away by its morph, in skel space.</summary>
    Vector3[] Drawn(Skeleton3D skel, Vector3[] cloak)
    {
        List<Vector3> drawn = new(cloak.Length);
        // o walks the array Skinned built from _cloak in this same order, which is the only thing
        // pairing cloak[o] with mesh g.
        int o = 0;
        foreach (Skinning g in _cloak)
        {
            ShieldCut.Disc cut = _fighter.CutOn(g.Mesh);
            for (int v = 0; v < g.Points.Length; v++)
            {
                // Hides takes a world point, so the skeleton-space point is converted first. The
                // kept point stays in skeleton space for OnFace.
                if (!ShieldCut.Hides(skel.GlobalTransform * cloak[o], cut))
                {
                    drawn.Add(cloak[o]);
                }
                o++;
            }
        }
        return [.. drawn];
    }
}
