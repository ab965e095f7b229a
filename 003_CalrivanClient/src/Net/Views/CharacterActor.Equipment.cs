/*
 * Drives how the actor looks on top of its animation. It fades hit and crit flashes, turns sway
 * bones for a flinch, and pushes cue and stipple shader values. It gives meshes their materials,
 * hangs items on bone sockets, and moves worn gear pieces onto the body skeleton with an optional
 * spring-bone chain. It also blends a newly keyed pose over from the last drawn one. Apply fills
 * _mats and resets the _set* caches to NaN so the next StepCue pushes fresh values, and Unequip
 * takes its materials back out. Per frame, TakeShown must run before a pose jump is drawn and
 * ApplyHandover after it.
 */
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

public partial class CharacterActor : Node3D
{
    /// <summary>
    /// Restarts the normal flash at full, then pins a fixed crit level for holdS seconds. The level
    /// is mix scaled by 1/0.4, so a mix of 0.2 gives 0.5.
    /// </summary>
    public void CritFlash(float mix, float holdS)
    {
        _flash = FlashSeconds;
        _critFlash = mix / 0.4f;
        _critFlashLeft = holdS;
    }

    /// <summary>
    /// While crit hold time remains it only counts that down and returns the pinned level, leaving
    /// _flash untouched. Once the hold has run out, the normal flash decays from full.
    /// </summary>
    float FlashLevel(float realDt)
    {
        if (_critFlashLeft > 0) { _critFlashLeft = Mathf.Max(_critFlashLeft - realDt, 0); return _critFlash; }
        if (_flash > 0) _flash = Mathf.Max(_flash - realDt, 0);
        // Returns the square of the remaining fraction, so with half of FlashSeconds left the
        // level is 0.25.
        float t = Mathf.Clamp(_flash / FlashSeconds, 0, 1);
        return t * t;
    }

    /// <summary>
    /// Reports the last flash value pushed to the materials, which Apply resets to NaN.
    /// </summary>
    public float FlashNow => _setFlash;
    public float HitFlashNow { get; private set; }

    /// <summary>
    /// Builds a new ordinal slot-to-piece dictionary on every read, so callers get a copy and
    /// changing it does not touch _worn.
    /// </summary>
    public IReadOnlyDictionary<string, string> Worn
    {
        get
        {
            var dict = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var (slot, gear) in _worn) dict[slot] = gear.Piece;
            return dict;
        }
    }

    public bool Flinching => _flinchLeft > 0f;

    /// <summary>
    /// Restarts the 0.18 s flinch even when one is already running.
    /// </summary>
    public void Flinch() => _flinchLeft = 0.18f;

    // Hold the full turn for the first 20%, then over the last 80% glide the turn
    // fraction 100% → 0.
    void ApplyFlinch(float dt)
    {
        if (_flinchLeft <= 0f || _skel == null || Model == null) return;
        FindSwayBones();
        // u runs from 0 to 1 as the time left counts down from 0.18 s. With a hold share of 0.2, u
        // = 0.6 gives a turn of 0.5, and 0.25 is passed after squaring.
        float u = 1f - _flinchLeft / 0.18f;
        float turn = u <= FlinchHoldShare ? 1f : 1f - (u - FlinchHoldShare) / (1f - FlinchHoldShare);
        TurnSwayBones(FlinchTurn, turn * turn);
        // Counts down after turning the bones, so the first frame of a flinch applies the full
        // turn.
        _flinchLeft = Mathf.Max(_flinchLeft - dt, 0f);
    }

    public void SetCue(Color colour, float amount) { _cueColour = colour; _cue = amount; }
    public float Cue => _cue;
    public float Stipple { get; set; }

    /// <summary>
    /// Writes shader parameters only when a value differs from what was last pushed. The cue amount
    /// is rewritten when the amount or the colour changes, while the colour is rewritten only when
    /// it changes. Caches set to NaN by Apply never compare equal, which forces a push.
    /// </summary>
    void StepCue()
    {
        bool retint = _cueColour != _setCueColour;
        if (_cue != _setCue || retint)
        {
            _setCue = _cue;
            _setCueColour = _cueColour;
            foreach (var m in _mats)
            {
                m.SetShaderParameter(s_cue, _cue);
                if (retint) m.SetShaderParameter(s_cueColor, _cueColour);
            }
        }
        if (Stipple != _setStipple)
        {
            _setStipple = Stipple;
            foreach (var m in _mats) m.SetShaderParameter(s_stipple, Stipple);
        }
    }

    public void Flash() => _flash = FlashSeconds;

    /// <summary>
    /// Gives every mesh under node a material on render layer 4 and records it in _mats. Meshes
    /// with a soft texture share that texture's material; every other mesh gets a fresh shader
    /// material with the palette and AO settings.
    /// </summary>
    void Apply(Node node, Shader shader, Color glowColor, float glowEnergy)
    {
        foreach (var mi in NodeTree.Descendants<MeshInstance3D>(node))
        {
            var tex = Calrivan.Client.World.CozyKit.SoftTexture(mi);
            if (tex != null)
            {
                // One material per texture, shared by every limb that wears it.
                var soft = Calrivan.Client.World.CozyKit.Shared.Soft(tex);
                Body(soft);
                mi.MaterialOverride = soft;
                mi.Layers = 4;
                _mats.Add(soft);
                continue;
            }
            var role = Calrivan.Client.World.CozyKit.RoleOf(mi.Name);
            // Eye-white and glow meshes also get the glow parameters and are tracked in _glowMats.
            bool emissive = role is Calrivan.Client.World.MeshRole.EyesWhite or Calrivan.Client.World.MeshRole.Glow;
            var mat = new ShaderMaterial { Shader = shader };
            if (_palette != null) mat.SetShaderParameter("palette", _palette);
            mat.SetShaderParameter("contact_ao", 0.12f);
            mat.SetShaderParameter("ao_strength", 0.45f);
            if (emissive)
            {
                mat.SetShaderParameter("glow_pane", true);
                mat.SetShaderParameter("night", 1.0f);
                mat.SetShaderParameter("glow_color", glowColor);
                mat.SetShaderParameter("glow_energy", glowEnergy);
                _glowMats.Add(mat);
            }
            Body(mat);
            mi.MaterialOverride = mat;
            mi.Layers = 4;
            _mats.Add(mat);
        }
        // Resetting every cache to NaN makes each later change check see a difference, so the new
        // materials receive the current flash, cue, stipple and surface values.
        _setFlash = float.NaN;
        _setCue = _setStipple = float.NaN;   // fresh materials know nothing of the cue
        _setCueColour = new Color(float.NaN, float.NaN, float.NaN, float.NaN);
        _setTar = _setWet = _setRot = _setBurn = _setRim = float.NaN;
    }

    /// <summary>
    /// Linear scan using string equality, which is ordinal.
    /// </summary>
    static bool Contains(IReadOnlyCollection<string> list, string value)
    {
        foreach (var entry in list) if (entry == value) return true;
        return false;
    }

    // --- items -------------------------------------------------------------

    // Where each foot is actually drawn, in world space, for the lab's IK overlay,
    // so it is the pose rather than the clip that it compares against.
    public Vector3[]? DrawnFeet()
    {
        // The first call with a skeleton looks up both foot bones, hooks ReadDrawnFeet to skeleton
        // updates and returns null. Later calls return the array that handler fills.
        if (_skel == null) return null;
        if (_labFoot != null) return _drawnFoot;
        _labFoot = [FindBone("foot.L"), FindBone("foot.R")];
        if (_labFoot[0] < 0 || _labFoot[1] < 0) return null;
        _skel.SkeletonUpdated += ReadDrawnFeet;
        return null;
    }

    void ReadDrawnFeet()
    {
        // Turns each foot bone's skeleton-space pose origin into world space through the skeleton
        // node's transform.
        for (int i = 0; i < 2; i++)
            _drawnFoot[i] = ((Node3D)_skel!).GlobalTransform * _skel.GetBoneGlobalPose(_labFoot![i]).Origin;
    }

    public bool FeetPlanted => _legIk is { Active: true };
    public bool FootLocked(int leg) => _footLocked[leg];
    public Vector3 ClipFoot(int leg) => _clipFoot[leg];
    /// <summary>
    /// Zero when that leg has no target node.
    /// </summary>
    public Vector3 FootTarget(int leg) => _footTarget[leg]?.GlobalPosition ?? Vector3.Zero;
    public float LegStretch(int leg) => _stretch[leg];

    public int LockReleases { get; private set; }
    public float TravelLead { get; set; }
    public bool StepOver { get; set; }

    /// <summary>
    /// Fraction of the current cross-fade still to run at clipS. With an XfadeTime of 0.25 s, clipS
    /// 0.1 gives 0.6, and there is no fade when there is no transition or its time is zero.
    /// </summary>
    public float FadeOutAt(float clipS)
    {
        if (_transition is not { XfadeTime: > 0d } transition) return 0f;
        return Mathf.Clamp(1f - clipS / (float)transition.XfadeTime, 0f, 1f);
    }

    /// <summary>
    /// Instantiates the kit's "weapon_" scene for name, gives it white glow at zero energy, and
    /// stores it in Items, replacing any earlier entry of that name.
    /// </summary>
    public Node3D? LoadItem(ActorKit kit, string name)
    {
        var instance = kit.Instance($"weapon_{name}");
        if (instance is null) return null;
        instance.Name = name;
        Apply(instance, kit.Shader, Colors.White, 0f);
        Items[name] = instance;
        return instance;
    }

    /// <summary>
    /// Reuses one BoneAttachment3D per bone name. The item transform cancels the bone's rest basis
    /// (or a rest rotation from _socketRests) before applying offset, so offset is measured from
    /// the rest orientation.
    /// </summary>
    public void Attach(Node3D item, string bone, Transform3D offset)
    {
        if (_skel == null) return;
        int index = _skel.FindBone(bone);
        if (index < 0) return;
        if (!_sockets.TryGetValue(bone, out var socket))
        {
            socket = new BoneAttachment3D { BoneName = bone, Name = $"Socket_{bone.Replace('.', '_')}" };
            _skel.AddChild(socket);
            _sockets[bone] = socket;
        }
        // A Godot node can only be added to one parent, so it is detached first.
        item.GetParent()?.RemoveChild(item);
        socket.AddChild(item);
        var rest = _socketRests.TryGetValue(bone, out var restRot) ? new Basis(restRot) : _skel.GetBoneGlobalRest(index).Basis;
        item.Transform = new Transform3D(rest.Inverse(), Vector3.Zero) * offset;
    }

    public Vector3 PointOn(Node3D item, Vector3 local) => ItemPose(item) * local;

    // Built from the current bone poses rather than the socket's own transform.
    public Transform3D ItemPose(Node3D item)
    {
        // Items not hanging on a socket, or on a bone the skeleton lacks, fall back to their
        // scene-tree transform.
        if (_skel == null || item.GetParent() is not BoneAttachment3D socket) return item.GlobalTransform;
        int bone = _skel.FindBone(socket.BoneName);
        if (bone < 0) return item.GlobalTransform;
        var pose = Transform3D.Identity;
        // Walks from the bone up to the root, multiplying each parent's pose onto the left, which
        // gives the bone's current skeleton-space pose.
        for (int i = bone; i >= 0; i = _skel.GetBoneParent(i)) pose = _skel.GetBonePose(i) * pose;
        return _skel.GlobalTransform * pose * item.Transform;
    }

    // Clothing: every node whose name starts "gear_" keeps its own skin, but the
    // piece was exported from its own armature instance, so bind names are
    // re-resolved against this body's skeleton before it joins the tree.
    void FindWorn(GearMeta gear)
    {
        // Records the gear table even with no body. Each piece found under the model as
        // "gear_"-named meshes is stored in its slot, and a later piece for the same slot
        // overwrites an earlier one.
        _gear = gear;
        if (Model == null) return;                    // the lab has no body to wear anything
        foreach (var (name, piece) in gear.Pieces)
        {
            var found = new List<MeshInstance3D>();
            Collect(Model, $"gear_{name}", found);
            if (found.Count > 0) _worn[piece.Slot] = (name, found);
        }
        UpdateCovers();
    }

    void WearDefaults(ActorKit kit, string model)
    {
        // Only "human_" models wear defaults; "human_tall" gives the build "tall". Slots already
        // filled, whether found on the model or by an earlier default, are skipped.
        if (!model.StartsWith("human_", System.StringComparison.Ordinal)) return;
        var build = model["human_".Length..];
        foreach (var name in _gear.Default)
            if (_gear.Pieces.TryGetValue(name, out var piece) && !_worn.ContainsKey(piece.Slot))
                Equip(kit, build, name);
    }

    public bool Equip(ActorKit kit, string build, string piece)
    {
        // Fails with no skeleton or an unknown piece, and succeeds at once when that piece already
        // fills its slot.
        if (_skel == null || !_gear.Pieces.TryGetValue(piece, out var meta)) return false;
        if (_worn.TryGetValue(meta.Slot, out var current) && current.Piece == piece) return true;

        var file = GearMeta.File(piece, build);
        // Recorded before loading, so UpdateClear resolves clear shapes for this build even when
        // loading then fails.
        _clearBuild = build;
        var instance = kit.Instance(file);
        if (instance == null) return false;
        var gearSkel = NodeTree.First<Skeleton3D>(instance);
        var nodes = new List<MeshInstance3D>();
        Collect(instance, $"gear_{piece}", nodes);
        // The file must contain matching meshes, a skeleton, and only bones the body has.
        // Otherwise the instance is freed and the current piece stays worn.
        if (nodes.Count == 0 || gearSkel == null || !SameRig(gearSkel))
        {
            instance.Free();
            return false;
        }

        // The old piece comes off only after the new one has passed every check.
        Unequip(meta.Slot);
        foreach (var node in nodes)
        {
            // Each piece arrives on its own duplicate of the skin: re-resolve
            // bind names against the body's bones, then move it under the body.
            if (node.Skin?.Duplicate(false) is Skin skin)
            {
                for (int i = 0; i < skin.GetBindCount(); i++)
                {
                    // Binds that refer to a bone only by index get the gear skeleton's bone name,
                    // so they resolve by name on the body, whose indices SameRig never compared.
                    if (skin.GetBindName(i).IsEmpty && skin.GetBindBone(i) >= 0)
                        skin.SetBindName(i, gearSkel.GetBoneName(skin.GetBindBone(i)));
                }
                node.Skin = skin;
            }
            node.GetParent().RemoveChild(node);
            // The old owner is no longer an ancestor once the node moves under the body skeleton,
            // so it is cleared.
            node.Owner = null;
            _skel.AddChild(node);
            // Set after AddChild so the relative path to the skeleton resolves.
            node.Skeleton = node.GetPathTo(_skel);
            Apply(node, kit.Shader, Colors.White, 0f);
        }
        // The meshes have already moved out, so freeing the instance only drops the rest of the
        // loaded file.
        instance.Free();
        _worn[meta.Slot] = (piece, nodes);
        if (_gear.Springs.TryGetValue(piece, out var chain)) AddSpring(chain);
        UpdateCovers();
        UpdateClear();
        return true;
    }

    public void Unequip(string slot)
    {
        // Does nothing for an empty slot. Removing the materials from _mats stops StepCue writing
        // to meshes being freed.
        if (!_worn.Remove(slot, out var gear)) return;
        foreach (var node in gear.Nodes)
        {
            if (node.MaterialOverride is ShaderMaterial sm) _mats.Remove(sm);
            _cut.Remove(node);
            node.GetParent()?.RemoveChild(node);
            node.QueueFree();
        }
        if (_gear.Springs.ContainsKey(gear.Piece))
            _skel?.GetNodeOrNull(SpringName)?.QueueFree();
        UpdateCovers();
        UpdateClear();
    }

    /// <summary>
    /// Hides every region that any worn piece covers and shows all the others. For example, a worn
    /// piece covering "arms" leads to ShowParts("arms", false).
    /// </summary>
    void UpdateCovers()
    {
        var covered = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var (piece, _) in _worn.Values)
            if (_gear.Pieces.TryGetValue(piece, out var meta))
                covered.UnionWith(meta.Covers);
        foreach (var region in _gear.Regions) ShowParts(region, !covered.Contains(region));
    }

    // --- sway --------------------------------------------------------------
    // A gear spring bone: one axis, colliders shaped out of the skeleton's own
    // rest geometry so the chain cannot swing through the body.
    void AddSpring(GearMeta.Chain chain)
    {
        // At most one gear chain exists: any old simulator is freed at once so the new one can
        // take its name.
        if (_skel == null) return;
        _skel.GetNodeOrNull(SpringName)?.Free();
        int root = _skel.FindBone(chain.Root), end = _skel.FindBone(chain.End);
        if (root < 0 || end < 0) return;
        var sim = new SpringBoneSimulator3D { Name = SpringName };
        sim.SettingCount = 1;
        sim.SetRootBoneName(0, chain.Root);
        sim.SetEndBoneName(0, chain.End);
        sim.SetExtendEndBone(0, true);
        sim.SetEndBoneLength(0, 0.12f);
        sim.SetRadius(0, 0.03f);
        sim.SetRotationAxis(0, SkeletonModifier3D.RotationAxis.X);
        sim.SetStiffness(0, 1.2f);
        sim.SetDrag(0, 0.5f);
        sim.SetGravity(0, 0.5f);
        var joints = new List<Vector3>();
        // Collects rest positions from the end bone up to the root; if the root is not an
        // ancestor, the walk runs to the top of the skeleton.
        for (int bone = end; bone >= 0; bone = _skel.GetBoneParent(bone))
        {
            joints.Add((_skel.GetBoneGlobalRest(bone)).Origin);
            if (bone == root) break;
        }
        // Torso colliders can reach 0.18 m in radius and thigh colliders 0.11 m.
        AddCollider(sim, "hips", "spine", joints, 0.18f);
        AddCollider(sim, "spine", "chest", joints, 0.18f);
        AddCollider(sim, "chest", "neck", joints, 0.18f);
        AddCollider(sim, "thigh.L", "shin.L", joints, 0.11f);
        AddCollider(sim, "thigh.R", "shin.R", joints, 0.11f);
        _skel.AddChild(sim);
        var colliders = sim.GetChildren();
        // Colliders are listed by path only after the simulator is in the tree, and child
        // collisions are turned off so only these listed paths count.
        sim.SetEnableAllChildCollisions(0, false);
        sim.SetCollisionCount(0, colliders.Count);
        for (int i = 0; i < colliders.Count; i++)
            sim.SetCollisionPath(0, i, sim.GetPathTo(colliders[i]));
    }

    /// <summary>
    /// Treats a real frame of 0.1 s or more, a move over 1.5 m, or a turn over TeleportRadians
    /// since the last frame as a jump, and resets the springs so chains do not whip across. The
    /// first frame only records the place.
    /// </summary>
    void StepGear(float realDt)
    {
        if (!IsInsideTree()) return;
        var here = GlobalTransform;
        if (_lastPlace is { } before && _skel != null)
        {
            bool jumped = realDt >= 0.1f
                || before.Origin.DistanceTo(here.Origin) > 1.5f
                || before.Basis.GetRotationQuaternion().AngleTo(here.Basis.GetRotationQuaternion())
                    > TeleportRadians;
            if (jumped) ResetSprings();
        }
        _lastPlace = here;
        StepSprings(realDt);
    }

    // Spring bones are stepped by hand from `realDt`, the visual frame's own time,
    // rather than in the engine's scaled seconds.
    void StepSprings(float realDt)
    {
        // Skeleton modifiers run manually while a gear or tail spring exists and go back to Idle
        // otherwise. The mode is assigned only when it changes.
        if (_skel == null) return;
        bool needed = _skel.GetNodeOrNull(SpringName) != null || HasTailSpring;
        var mode = needed ? Skeleton3D.ModifierCallbackModeProcessEnum.Manual
            : Skeleton3D.ModifierCallbackModeProcessEnum.Idle;
        if (_skel.ModifierCallbackModeProcess != mode) _skel.ModifierCallbackModeProcess = mode;
        if (!needed) return;
        // Driven from real time, so capped: a blocked frame must not reach the force solve.
        _skel.Advance(Mathf.Clamp(realDt, 0, 0.05f));
    }

    public void ResetSprings()
    {
        (_skel?.GetNodeOrNull(SpringName) as SpringBoneSimulator3D)?.Reset();
        (_skel?.GetNodeOrNull(TailSpringName) as SpringBoneSimulator3D)?.Reset();
    }

    /// <summary>
    /// Places three spheres along bone toward child in rest pose. Their radius is shrunk so they
    /// stay clear of the chain's own rest joints.
    /// </summary>
    void AddCollider(SpringBoneSimulator3D sim, string bone, string child,
        List<Vector3> joints, float maxRadius)
    {
        if (_skel == null) return;
        int a = FindBone(bone), b = FindBone(child);
        if (a < 0 || b < 0) return;
        Transform3D pa = _skel.GetBoneGlobalRest(a);
        Vector3 pc = pa.Origin, tip = _skel.GetBoneGlobalRest(b).Origin;
        // The child's offset in the bone's local rest frame, so sphere offsets move with the bone.
        Vector3 offset = pa.Basis.Inverse() * (tip - pc);
        float clearance = float.MaxValue;
        foreach (var j in joints)
        {
            Vector3 seg = tip - pc;
            // Projects each joint onto the bone segment, clamped to its ends, and keeps the
            // nearest distance.
            float t = Mathf.Clamp((j - pc).Dot(seg) / seg.LengthSquared(), 0, 1);
            clearance = Mathf.Min(clearance, j.DistanceTo(pc + seg * t));
        }
        // Leaves room for the chain and tail radii. The result never drops below SpringRadius and
        // never exceeds maxRadius, so a roomy clearance simply yields maxRadius.
        float r = Mathf.Clamp(clearance - SpringRadius - TailRadius, SpringRadius, maxRadius);
        // Three spheres spaced along the bone.
        for (int i = 0; i < 3; i++)
        {
            var sphere = new SpringBoneCollisionSphere3D
            {
                Name = $"Sphere_{bone.Replace('.', '_')}_{i}",
                BoneName = _skel.GetBoneName(a),
                Radius = r,
                PositionOffset = offset * (0.15f + 0.35f * i),
            };
            sim.AddChild(sphere);
        }
    }

    /// <summary>
    /// Every gear bone must exist by name on the body; extra body bones are fine. The first missing
    /// bone logs a warning and fails the check.
    /// </summary>
    bool SameRig(Skeleton3D gearSkel)
    {
        if (_skel == null) return false;
        for (int i = 0; i < gearSkel.GetBoneCount(); i++)
        {
            if (_skel.FindBone(gearSkel.GetBoneName(i)) >= 0) continue;
            GD.PushWarning($"gear: {gearSkel.GetBoneName(i)} is not on this body's skeleton; piece skipped");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Prefix match, so "gear_hat" also collects "gear_hat_brim".
    /// </summary>
    static void Collect(Node node, string prefix, List<MeshInstance3D> into)
    {
        foreach (var mi in NodeTree.Descendants<MeshInstance3D>(node))
            if (mi.Name.ToString().StartsWith(prefix, System.StringComparison.Ordinal)) into.Add(mi);
    }

    /// <summary>
    /// For each worn piece that has clear unlocks under its file for _clearBuild, sets its "clear"
    /// blend shape to 1 when any worn piece appears in that list and to 0 otherwise.
    /// </summary>
    void UpdateClear()
    {
        // The same piece worn in a different build is a different mesh, so each build's shapes
        // come from its own meta — resolved against the one the piece was last built for.
        foreach (var (piece, meta) in _worn.Values)
            if (_gear.Clear.TryGetValue(GearMeta.File(piece, _clearBuild), out var unlocks))
            {
                bool clear = false;
                foreach (var other in _worn.Values) clear |= unlocks.Contains(other.Piece);
                foreach (var node in meta)
                {
                    int i = node.FindBlendShapeByName("clear");
                    if (i >= 0) node.SetBlendShapeValue(i, clear ? 1f : 0f);
                }
            }
    }

    // The clear shape a worn node is on, for the diagnostics overlay; -1 when the
    // slot isn't worn or has no clear shape.
    public float ClearShape(string slot)
    {
        // Returns the value from the first node that has a "clear" shape.
        if (!_worn.TryGetValue(slot, out var gear)) return -1f;
        foreach (var node in gear.Nodes)
        {
            int i = node.FindBlendShapeByName("clear");
            if (i >= 0) return node.GetBlendShapeValue(i);
        }
        return -1f;
    }

    public bool Handover { get; init; }
    public int Handovers { get; private set; }
    public float HandoverWeight { get; private set; }
    public float HandoverS => _handCount > 0 ? _handS : 0f;

    // Taken before the pose is drawn, so the body is still on the last pose of the clip it left.
    void TakeShown(float askedS)
    {
        // Nothing is taken before the first ApplyHandover. The largest requested duration is kept
        // until the next handover starts, and the snapshot is taken once per draw.
        if (!_drawn) return;
        _askedS = Mathf.Max(_askedS, askedS);
        if (_shownTaken || _skel == null) return;
        int n = _skel.GetBoneCount();
        if (_shownRot.Length != n) { _shownRot = new Quaternion[n]; _shownPos = new Vector3[n]; }
        for (int i = 0; i < n; i++)
        {
            _shownRot[i] = _skel.GetBonePoseRotation(i).Normalized();
            _shownPos[i] = _skel.GetBonePosePosition(i);
        }
        _shownTaken = true;
    }

    void ApplyHandover(float dt, float realDt)
    {
        // A pose was taken since the last draw, so the body jumped: blend from what was shown.
        if (_shownTaken) StartHandover();
        _drawn = true;

        if (_handCount == 0 || _skel == null) return;
        // Age follows dt on clocked steps; otherwise it takes the smaller of dt and realDt.
        _handAge += _clockedStep ? dt : Mathf.Min(dt, realDt);
        float u = _handAge / _handS;
        if (u >= 1f) { EndHandover(); return; }
        // The weight starts at 1 and falls to 0: u = 0.5 gives 0.25 × 1.25 = 0.3125.
        float w = (1f - u) * (1f - u) * (1f + u / 2f);
        HandoverWeight = w;
        for (int j = 0; j < _handCount; j++)
        {
            int i = _handBones[j];
            var keyed = _skel.GetBonePoseRotation(i).Normalized();
            var keyedPos = _skel.GetBonePosePosition(i);
            // The keyed rotations are kept for the lab's overlay.
            _keyedRot[j] = keyed;
            _overlayBase.Add((i, keyed));
            _overlayPosBase.Add((i, keyedPos));
            // Slerp from identity scales the stored offset, so w = 1 draws the snapshot and w = 0
            // draws the keyed pose.
            _skel.SetBonePoseRotation(i, Quaternion.Identity.Slerp(_handRot[j], w) * keyed);
            _skel.SetBonePosePosition(i, keyedPos + _handPos[j] * w);
        }
    }

    // Degrees the rotation turns through, the short way round.
    static float ShortDeg(Quaternion q) => Mathf.RadToDeg(2f * Mathf.Acos(Mathf.Min(Mathf.Abs(q.Normalized().W), 1f)));

    // Time the caller has attributed to that per-frame delta: where in the clip the body is drawn now.
    // Kept so a cross-fade that pauses below re-bases on the pose the clip had got to when it paused.
    public void HandoverFrom(float clipS) => _handFromS = clipS;

    // Under a stopped clock the body's own time did not carry it to the new spot, so the actor is seeked
    // there and the handover re-based on what that drew.
    void StartClockedHandover(float fromS)
    {
        // A position stored by HandoverFrom is used once and cleared, otherwise fromS is used.
        float from = float.IsNaN(_handFromS) ? fromS : _handFromS;
        _handFromS = float.NaN;
        if (!_shownTaken || _tree == null) return;
        if (_seekable.Contains(State))
        {
            _tree?.Set(SeekRequest(State), Mathf.Max(from, 0f));
            _tree?.Advance(0);
            if (_seeked == State) _tree?.Set(SeekRequest(State), Mathf.Max(_seekedTo, 0f));
        }
        StartHandover();
    }

    /// <summary>
    /// Computes, for each bone, the rotation and position offsets from the keyed pose back to the
    /// snapshot. Only bones at or above 0.05° or HandoverMinM take part. The counter is bumped even
    /// when no bone qualifies, and then the handover ends at once.
    /// </summary>
    void StartHandover()
    {
        _shownTaken = false;
        int n = _skel!.GetBoneCount();
        if (_handIndex.Length != n) Resize(n);
        _handCount = 0;
        float peakDeg = 0f;
        for (int i = 0; i < n; i++)
        {
            _handIndex[i] = -1;
            var keyed = _skel.GetBonePoseRotation(i).Normalized();
            int parent = _skel.GetBoneParent(i);
            // Global rotations are chained only when the parent comes first, so the parent's value
            // is already filled in this pass.
            bool chained = parent >= 0 && parent < i;
            _shownGlobal[i] = (chained ? _shownGlobal[parent] * _shownRot[i] : _shownRot[i]).Normalized();
            _keyedGlobal[i] = (chained ? _keyedGlobal[parent] * keyed : keyed).Normalized();
            // rot × keyed equals the shown rotation, and keyed + pos equals the shown position.
            var rot = (_shownRot[i] * keyed.Inverse()).Normalized();
            float deg = ShortDeg(rot);
            peakDeg = Mathf.Max(peakDeg, Mathf.Max(deg, ShortDeg(_shownGlobal[i] * _keyedGlobal[i].Inverse())));
            var pos = _shownPos[i] - _skel.GetBonePosePosition(i);
            if (deg < 0.05f && pos.Length() < HandoverMinM) continue;
            _handIndex[i] = _handCount;
            _handBones[_handCount] = i;
            _handRot[_handCount] = rot;
            _keyedRot[_handCount] = keyed;
            _handPos[_handCount] = pos;
            _handCount++;
        }
        float minS = Mathf.Max(HandoverMinS, _askedS);
        _askedS = 0f;
        // Duration scales with the largest local or global angle, clamped between minS and the
        // larger of minS and 0.3 s.
        _handS = Mathf.Clamp(1.5f * peakDeg / HandoverPeakDegPerS, minS, Mathf.Max(minS, 0.3f));
        _handAge = 0f;
        Handovers++;
        if (_handCount == 0) EndHandover();
    }

    void EndHandover()
    {
        _handCount = 0;
        HandoverWeight = 0f;
    }

    /// <summary>
    /// All per-bone handover arrays share the length of _handIndex, which is what triggers this
    /// resize. The snapshot arrays are sized in TakeShown.
    /// </summary>
    void Resize(int n)
    {
        _handIndex = new int[n];
        _handBones = new int[n];
        _handRot = new Quaternion[n];
        _handPos = new Vector3[n];
        _keyedRot = new Quaternion[n];
        _shownGlobal = new Quaternion[n];
        _keyedGlobal = new Quaternion[n];
    }

    /// <summary>
    /// Composes rotations from the bone up to the root. With keyed set during a handover, bones in
    /// the blend use their keyed rotation from before the offset was added.
    /// </summary>
    public Quaternion LabRotation(int bone, bool keyed)
    {
        if (_skel == null || bone < 0) return Quaternion.Identity;
        var rot = Quaternion.Identity;
        for (int i = bone; i >= 0; i = _skel.GetBoneParent(i))
        {
            int slot = keyed && _handCount > 0 && i < _handIndex.Length ? _handIndex[i] : -1;
            rot = ((slot >= 0 ? _keyedRot[slot] : _skel.GetBonePoseRotation(i)) * rot).Normalized();
        }
        return rot.Normalized();
    }
}
