using System;
using Godot;
using Calrivan.World;
namespace Calrivan.Client.Net.Views;

public partial class CharacterActor : Node3D
{
    void PlantFeet(float dt)
    {
        if (_skel is null) return;
        // Lock weights still fading keep the chain running until they reach zero, even with no dip
        // and no foot lock.
        bool locking = _lockWeight[0] > 0 || _lockWeight[1] > 0;
        if (_legDip < MinLegDip && !_footLockOn && !locking)
        {
            if (_legIk is not null)
                _legIk.Active = _legLimit.Active = false;
            _pelvisDrop = _stretch[0] = _stretch[1] = 0;
            _legCut = false;
            return;
        }

        // Built on first use.
        if (_legIk is null && !BuildLegIk()) return;

        bool cut = _legCut;
        if (cut) CutLegs();

        var toBody = Model.GlobalTransform.AffineInverse();
        // An authored plant decides contact, unless the directional legs
        // have taken the feet over.
        bool steppedOver = StepOver && Directional is { LegsWeight: >= 0.5f };
        var stepMeta = !steppedOver && MetaOf(State) is { Planted: not null } m ? m : (ClipMeta?)null;
        var travel = Model.GlobalBasis.Z.Normalized();
        float pelvisNeed = 0;
        for (int side = 0; side < 2; side++)
        {
            // Bones are stored three per side: root, middle, end. Index +2 is the foot.
            _clipFoot[side] = _skel.GlobalTransform * _skel.GetBoneGlobalPose(_legBone[side * 3 + 2]).Origin;
            var fromAnim = _clipFoot[side];
            // The model root was lowered by the dip, so adding it back gives the foot as the clip
            // meant it.
            var free = fromAnim + Vector3.Up * _legDip;
            // The authored plant is indexed at 30 frames a second, one tick ahead: state time 0.5
            // at dt 1/60 reads frame 15.5. With no answer there, the floor test decides.
            bool down = stepMeta is { } s
                ? s.PlantedAt(side, (StateTime + dt) * 30f) ?? FootDown(side, (toBody * fromAnim).Y)
                : FootDown(side, (toBody * fromAnim).Y);
            if (cut) CutLeg(side, free, down);
            LockFoot(side, free, travel, _footLockOn && down, stepMeta is not null, dt);
            var blend = _lockWeight[side];
            // What the floor said, at the height the rest of the body took.
            var floored = new Vector3(_footLock[side].X, free.Y, _footLock[side].Z);
            var aimed = _footLocked[side] ? new Vector3(_lockFrom[side].X, free.Y, _lockFrom[side].Z) : free;
            // Arcs off the gap between where the foot was and where the lock
            // puts it, so the lose and the find both show.
            var slack = aimed - floored;
            // Peaks at blend 0.5, where 4·b·(1−b) is 1, and is zero at both ends. The horizontal
            // gap is doubled and capped at 0.1, so a 0.03 gap lifts the foot 0.06 mid-blend and
            // any gap of 0.05 or more lifts it 0.1.
            var wobble = 4 * blend * (1 - blend)
                * Mathf.Min(new Vector2(slack.X, slack.Z).Length() * 2, 0.1f);
            _footTarget[side].GlobalPosition = aimed.Lerp(floored, Mathf.SmoothStep(0, 1, blend))
                + Vector3.Up * wobble;
            // A leg carrying its weight is short by how far its foot had to reach.
            pelvisNeed = Mathf.Max(pelvisNeed, PelvisNeed(side, _footTarget[side].GlobalPosition));
        }
        // Runs after both targets are set, because it shifts the free targets too.
        DropPelvis(pelvisNeed, dt);
        for (int side = 0; side < 2; side++)
        {
            // Knee, from the live rig. A rig's knee is seen along the travel
            // direction, so the pole is a fixed distance that way.
            _kneePole[side].GlobalPosition = _skel.GlobalTransform * _skel.GetBoneGlobalPose(_legBone[side * 3 + 1]).Origin
                + travel * KneePoleM + Vector3.Down * _pelvisDrop;
            // Above zero once the target sits beyond the leg. Reported, never set.
            var top = _skel.GlobalTransform * _skel.GetBoneGlobalPose(_legBone[side * 3]).Origin;
            // Example: a 0.9 leg at scale 1 with its target 0.99 away reports 0.1.
            _stretch[side] = Mathf.Max(top.DistanceTo(_footTarget[side].GlobalPosition)
                / (_legLength[side] * _skel.GlobalBasis.Scale.Y) - 1, 0);
        }
        // Waking chains start from the current pose, not a stale limit.
        if (!_legIk.Active) _legLimit.Reset();
        _legIk.Active = _legLimit.Active = true;
    }

    /// <summary>Leg contact is a world question, not the clip's bookkeeping.
    /// True once the ankle comes within a few centimetres of the
    /// deepest point seen so far.</summary>
    bool FootDown(int leg, float ankleY)
    {
        // The floor only ever sinks, so contact is measured against the lowest ankle height seen
        // on this side, in body space.
        _footFloor[leg] = Mathf.Min(_footFloor[leg], ankleY);
        return ankleY < _footFloor[leg] + FootDownM;
    }

    /// <summary>One stance leg's lock and its applied weight for this frame.
    /// The lock is once per stride: it releases when the foot lifts or has
    /// slipped clear of where it was put, and it is re-taken once the foot
    /// has come back up and settled again. On an authored plant a slip must
    /// last a few frames before it releases the foot.</summary>
    void LockFoot(int leg, Vector3 free, Vector3 forward, bool down, bool planted, float dt)
    {
        if (!down) _footLifted[leg] = true;
        // How far along travel the foot is since its lock, lead-compensated.
        var slip = free + forward * (TravelLead - _leadAt[leg]) - _footLock[leg];
        bool slipping = new Vector2(slip.X, slip.Z).Length() > MaxFootSlipM;
        // How long the slip has been visible, so one bad frame at
        // touchdown is not the whole of a stride's lock.
        _slipS[leg] = _footLocked[leg] && slipping ? _slipS[leg] + dt : 0;
        // On a plain plant a slip releases at once; on an authored one it
        // must last a few frames first.
        bool releases = slipping && (!planted || _slipS[leg] > 0.05f);
        // Counts only slips that let go of a foot still down, never a lift.
        if (_footLocked[leg] && down && releases) LockReleases++;
        // The weight travels 0 to 1 over LockRampS seconds.
        float step = dt / LockRampS;
        // Releasing leaves the lock where the foot was last shown, at full weight, so it fades out
        // from there instead of snapping.
        if (_footLocked[leg] && (!down || releases))
        {
            _footLocked[leg] = false;
            _footLock[leg] = _footTarget[leg].GlobalPosition;
            _lockWeight[leg] = 1;
        }
        if (!_footLocked[leg])
        {
            _lockWeight[leg] = Mathf.Max(_lockWeight[leg] - step, 0);
            // Snaps a small tail to zero so the claim condition below can fire.
            if (_lockWeight[leg] < 0.01f) _lockWeight[leg] = 0;
            // One claim a stride, on a touchdown.
            if (!down || (!_footLifted[leg] && _lockWeight[leg] != 0)) return;
            _footLocked[leg] = true;
            _footLifted[leg] = false;
            _footLock[leg] = free;
            // The lead at this placement: the next slip is measured against it.
            _leadAt[leg] = TravelLead;
            // From the last arc, not from where the foot is now released.
            _lockFrom[leg] = _lockWeight[leg] > 0 ? _footTarget[leg].GlobalPosition : free;
            // Starts from zero, so the ramp below leaves one step of weight on the claiming frame.
            _lockWeight[leg] = 0;
        }
        _lockWeight[leg] = Mathf.Min(_lockWeight[leg] + step, 1);
    }

    /// <summary>How far the hips must drop for this leg to reach its foot
    /// with a nearly straight leg — zero while the foot is inside that
    /// reach, or out of it sideways.</summary>
    float PelvisNeed(int leg, Vector3 target)
    {
        var hips = _skel.GlobalTransform * _skel.GetBoneGlobalPose(_legBone[leg * 3]).Origin;
        var reach = _legLength[leg] * _skel.GlobalBasis.Scale.Y * LegReach;
        var d = hips - target;
        var reachable = new Vector2(d.X, d.Z).Length();
        // Zero while the foot is already within reach, and zero when its horizontal gap alone is
        // reach or more, since no drop can close that. Otherwise the square root is of a positive
        // number. With reach 0.9, height gap 1.0 and horizontal gap 0.3, the need is 1.0 − √0.72 ≈
        // 0.15.
        if (d.Length() <= reach || reachable >= reach) return 0;
        // Enough drop that the leg, kept this long, meets the floor at
        // exactly what it has to reach.
        return d.Y - Mathf.Sqrt(reach * reach - reachable * reachable);
    }

    /// <summary>Eases the standing drop toward what this frame's legs need,
    /// and then moves the body and every <i>free</i> foot with it — once,
    /// here, so the two cannot drift apart: a foot the lock has claimed is
    /// the bit of floor being stood on and is not moved.</summary>
    void DropPelvis(float need, float dt)
    {
        var before = _pelvisDrop;
        _pelvisDrop = Mathf.Lerp(_pelvisDrop, need, ViewMath.DampSeconds(0.05f, dt));
        if (_pelvisDrop < StandingBlend) _pelvisDrop = 0;
        // A frame that brings the drop down to zero still writes once, putting the model back at
        // the dip height alone.
        if (_pelvisDrop == 0 && before == 0) return;
        // Overrides the height that SetSway wrote, so the dip and the drop are applied together
        // here.
        Model.Position = new Vector3(Model.Position.X, -_legDip - _pelvisDrop, Model.Position.Z);
        for (int side = 0; side < 2; side++)
            if (_lockWeight[side] < 1)
                _footTarget[side].GlobalPosition += Vector3.Down * (_pelvisDrop * (1 - _lockWeight[side]));
    }

    /// <summary>Clears the cut flag and restarts the turn limit.</summary>
    void CutLegs()
    {
        _legCut = false;
        _legLimit.Reset();
    }

    /// <summary>Keeps a locked foot that is down and still close to its
    /// lock; otherwise lets it go, holding its current target at full
    /// weight if it was carrying anything.</summary>
    void CutLeg(int leg, Vector3 free, bool down)
    {
        // Not lead-compensated, unlike the slip in LockFoot.
        var slip = free - _footLock[leg];
        if (_footLocked[leg] && down
            && new Vector2(slip.X, slip.Z).Length() <= MaxFootSlipM)
        {
            // A kept foot is re-based: the lead, the arc start and full weight all restart at its
            // lock.
            _leadAt[leg] = TravelLead;
            _lockFrom[leg] = _footLock[leg];
            _lockWeight[leg] = 1;
            return;
        }
        bool carried = _footLocked[leg] || _lockWeight[leg] > 0;
        _footLocked[leg] = false;
        // Up, so the next touchdown re-locks and a foot that came back down
        // on the other side is not dragged to where the last one was.
        _footLifted[leg] = true;
        _footLock[leg] = _footTarget[leg].GlobalPosition;
        // A foot that carried weight is held at its shown target and fades from there.
        _lockWeight[leg] = carried ? 1 : 0;
    }

    /// <summary>Hands the legs back and gives every held lock up. Standing
    /// again is new ground, not where any foot was.</summary>
    void ReleaseFeet()
    {
        for (int side = 0; side < 2; side++)
        {
            // Lifted, so the next touchdown takes a fresh lock rather than
            // an old place.
            _footLocked[side] = false;
            _footLifted[side] = true;
            _lockWeight[side] = 0;
        }
        _pelvisDrop = 0;
        if (_legIk is not null) _legIk.Active = _legLimit.Active = false;
    }

    /// <summary>Builds the per-actor leg IK, its turn limit and its target
    /// nodes, on whichever actor first has legs to plant.</summary>
    bool BuildLegIk()
    {
        // Any missing leg bone leaves the IK unbuilt, and PlantFeet tries again on the next frame.
        _legBone = Array.ConvertAll(DirectionalLoco.LegBones, FindBone);
        if (Array.IndexOf(_legBone, -1) >= 0) return false;
        _legIk = new TwoBoneIK3D { Name = LegIkName, SettingCount = 2, Active = false };
        _legLimit = new LimitAngularVelocityModifier3D
        {
            Name = "LegTurnLimit", ChainCount = 2, MaxAngularVelocity = 60, Active = false,
        };
        // The IK node must be in the tree before GetPathTo can give a path from it to the targets.
        _skel.AddChild(_legIk);
        _skel.AddChild(_legLimit);
        for (int side = 0; side < 2; side++)
        {
            // Top-level so neither the mesh's rig transform nor the pelvis
            // drop carries them off where the anchor put them.
            _footTarget[side] = new Node3D { Name = $"FootTarget{side}", TopLevel = true };
            _kneePole[side] = new Node3D { Name = $"KneePole{side}", TopLevel = true };
            AddChild(_footTarget[side]);
            AddChild(_kneePole[side]);
            // Root, middle and end bones for this side, in the same three-per-side order.
            _legIk.SetRootBone(side, _legBone[side * 3]);
            _legIk.SetMiddleBone(side, _legBone[side * 3 + 1]);
            _legIk.SetEndBone(side, _legBone[side * 3 + 2]);
            _legIk.SetTargetNode(side, _legIk.GetPathTo(_footTarget[side]));
            _legIk.SetPoleNode(side, _legIk.GetPathTo(_kneePole[side]));
            _legLimit.SetRootBone(side, _legBone[side * 3]);
            _legLimit.SetEndBone(side, _legBone[side * 3 + 2]);
            // Thigh + shin from the same rest pose the IK solves against.
            _legLength[side] =
                _skel.GetBoneGlobalRest(_legBone[side * 3]).Origin
                .DistanceTo(_skel.GetBoneGlobalRest(_legBone[side * 3 + 1]).Origin)
                + _skel.GetBoneGlobalRest(_legBone[side * 3 + 1]).Origin
                .DistanceTo(_skel.GetBoneGlobalRest(_legBone[side * 3 + 2]).Origin);
        }
        return true;
    }

    /// <summary>Where this model's feet are planted, in <see cref="Model"/>
    /// space, and half their longest spread.</summary>
    public float StancePivotZ { get; private set; }
    public float StanceHalfLengthM { get; private set; }

    /// <summary>Shifts the model so the middle of its stance sits on this
    /// node's origin. Once, before anything else moves it.</summary>
    public void PivotOnStance()
    {
        // A non-zero pivot marks the shift as done. A stance measured at exactly zero is measured
        // again, with nothing moved.
        if (Model is null || _skel is null || StancePivotZ != 0) return;
        (StancePivotZ, StanceHalfLengthM) = Stance(_skel, SkeletonInModel());
        Model.Position -= new Vector3(0, 0, StancePivotZ);
    }

    Transform3D SkeletonInModel()
    {
        // No Basis.Xform: it forgoes scale under a non-uniform parent, and
        // the feet sit under this one.
        var transform = Transform3D.Identity;
        // Multiplies local transforms upward from the skeleton, parents on the left, stopping at
        // Model or at the first node that is not a Node3D.
        for (Node? domain = _skel; domain is Node3D bone && domain != Model; domain = domain.GetParent())
            transform = bone.Transform * transform;
        return transform;
    }

    /// <summary>Feet sit at the bottom of the rest pose, so the stance is the
    /// fore-and-aft spread of the non-root bones in the lowest three tenths
    /// of the rest height.</summary>
    static (float z, float halfLength) Stance(Skeleton3D skel, Transform3D toModel)
    {
        int count = skel.GetBoneCount();
        // An empty skeleton gives a zero pivot and a zero half-length.
        if (count == 0) return default;
        float highest = 0;
        for (int bone = 0; bone < count; bone++)
            highest = Mathf.Max(highest, (toModel * skel.GetBoneGlobalRest(bone).Origin).Y);
        // For a rest height of 1.8, only bones at 0.54 or lower count.
        float low = highest * 0.3f;
        float fore = float.MinValue, aft = float.MaxValue;
        for (int bone = 0; bone < count; bone++)
        {
            var point = toModel * skel.GetBoneGlobalRest(bone).Origin;
            if (point.Y > low || skel.GetBoneParent(bone) < 0) continue;
            fore = Mathf.Max(fore, point.Z);
            aft = Mathf.Min(aft, point.Z);
        }
        // With no bone found, fore is still below aft and the result is zero. Fore 0.15 and aft
        // −0.05 give a pivot of 0.05 and a half-length of 0.1.
        return fore < aft ? default : ((fore + aft) / 2, (fore - aft) / 2);
    }

    /// <summary>The cut this actor last wrote for one of its gear's bodies, or
    /// all-off.</summary>
    public ShieldCut.Disc CutOn(MeshInstance3D mesh) =>
        _cut.TryGetValue(mesh, out var disc) ? disc : ShieldCut.Off;

    /// <summary>Cuts worn spring gear on the shield's disc while a shield is
    /// shown: measured once per shield, moved each tick, and written to a
    /// mesh only when it changes.</summary>
    void StepShieldCut()
    {
        bool worn = Items.TryGetValue("shield", out var shield) && shield.IsVisibleInTree()
                    && _skel is not null;
        // Measured only when a different shield node shows up.
        if (worn && _cutShield.Item1 != shield)
            _cutShield = (shield, ShieldCut.Measure(shield));
        var disc = worn && _cutShield.Item2.On
            ? _cutShield.Item2.Moved(ItemPose(shield)) : ShieldCut.Off;
        foreach (var (track, meshes) in _worn.Values)
        {
            // Only tracks with springs are cut. Every other mesh is set to off.
            var meant = _gear.Springs.ContainsKey(track) ? disc : ShieldCut.Off;
            foreach (var mesh in meshes)
            {
                if (_cut.TryGetValue(mesh, out var held) && held == meant) continue;
                // Recorded before the material check, so CutOn reports the cut even for a mesh
                // that cannot show it.
                _cut[mesh] = meant;
                // Only a shader material takes the cut.
                if (mesh.MaterialOverride is not ShaderMaterial m) continue;
                m.SetShaderParameter(s_cutCentre, meant.Centre);
                m.SetShaderParameter(s_cutNormal, meant.Normal);
                m.SetShaderParameter(s_cutSize, meant.Size);
            }
        }
    }

    /// <summary>A painted body's material is also a pass's host, and only
    /// one pass chain hangs off it: wind's two take the slot ahead of the
    /// silhouette rather than sharing it.</summary>
    void Body(ShaderMaterial m) => m.NextPass = Passes();

    /// <summary>Through-wall mark: <c>true</c> routes the body into the
    /// mark pass and its silhouette pass. Default off.</summary>
    public bool Silhouette
    {
        get => _silhouette;
        set
        {
            if (_silhouette == value) return;
            _silhouette = value;
            // Passes may still pick wind over the silhouette.
            foreach (var mat in _mats) mat.NextPass = Passes();
        }
    }

    /// <summary>
    /// One chain shared by every actor, loaded on first use.
    /// </summary>
    static ShaderMaterial SilhouettePasses => s_silhouette ??= new()
    {
        Shader = GD.Load<Shader>("res://see_through_mark.gdshader"),
        RenderPriority = -1,
        NextPass = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://see_through_silhouette.gdshader"),
        },
    };

    /// <summary>The surface this body's feet are treading — bid at once, eased once.</summary>
    public void SetSurfaceLook(bool tar, bool wet, bool rot)
    {
        _tarTo = tar ? 1 : 0;
        _wetTo = wet ? 1 : 0;
        _rotTo = rot ? 1 : 0;
    }

    /// <summary>An ignition's flash: a brief blowout over the surface's
    /// colour (<see cref="StepSurfaceLook"/>). Counted in real seconds.</summary>
    public void BurnFlash() => _burn = 0.18f;

    /// <summary>Presenter's per-frame read: the surface values last staged
    /// for this body.</summary>
    public (float Tar, float Wet, float Rot, float Burn) SurfaceLook =>
        (_tar, _wet, _rot, Mathf.Clamp(_burn / 0.18f, 0, 1));

    /// <summary>Everything brought to the stated state in one tick, with no
    /// easing.</summary>
    public void StageSurfaceLook(bool tar, bool wet, bool rot, bool burn)
    {
        SetSurfaceLook(tar, wet, rot);
        // Current values jump straight to the targets, so the next step has nothing to ease.
        _tar = _tarTo; _wet = _wetTo; _rot = _rotTo;
        _burn = burn ? 0.18f : 0;
    }

    void StepSurfaceLook(float realDt)
    {
        // A full 0 to 1 swing takes 0.35 s of real time.
        float step = realDt / 0.35f;
        _tar = Mathf.MoveToward(_tar, _tarTo, step);
        _wet = Mathf.MoveToward(_wet, _wetTo, step);
        _rot = Mathf.MoveToward(_rot, _rotTo, step);
        if (_burn > 0) _burn = Mathf.Max(_burn - realDt, 0);
        // Squared, so the blowout falls off as hard as it flashes up.
        float burn = Mathf.Clamp(_burn / 0.18f, 0, 1);
        // Half the flash left (0.09 s) gives 0.25.
        burn *= burn;
        // Materials are written only when a value, or the squared burn, changes.
        if (_tar == _setTar && _wet == _setWet && _rot == _setRot && burn == _setBurn) return;
        _setTar = _tar; _setWet = _wet; _setRot = _rot; _setBurn = burn;
        foreach (var m in _mats)
        {
            m.SetShaderParameter("tar", _tar);
            m.SetShaderParameter("wet", _wet);
            m.SetShaderParameter("rot", _rot);
            m.SetShaderParameter("burn", burn);
        }
    }

    /// <summary>Sweeps the body this tick: a rigid lean and dip of the model
    /// root plus twists over the spine bones. <c>null</c> strips it and
    /// releases the feet.</summary>
    public void SetSway(SwayPose? pose)
    {
        _swayOn = pose.HasValue && _skel is not null && Model is not null;
        if (Model is not null)
        {
            // The model root takes part of the lean; the spine bones take
            // the rest below.
            Model.Rotation = _swayOn ? new Vector3(pose!.Value.Pitch * 0.4f, 0, pose!.Value.Roll * 0.4f) : Vector3.Zero;
            Model.Position = new Vector3(Model.Position.X, _swayOn ? -pose!.Value.Dip : 0, Model.Position.Z);
        }
        // The IK chains read this every frame they solve.
        _legDip = _swayOn ? pose!.Value.Dip : 0;
        _footLockOn = _swayOn && pose!.Value.FootLock;
        // Without sway the feet are released. _swayRot keeps the last pose, but ApplySway does
        // nothing while sway is off.
        if (!_swayOn) { ReleaseFeet(); return; }
        var p = pose!.Value;
        FindSwayBones();
        // The lower spine takes 0.35 of the lean and the upper spine ChestLeanShare.
        float pitchLow = p.Pitch * 0.35f, pitchUp = p.Pitch * ChestLeanShare;
        float rollLow = p.Roll * 0.35f, rollUp = p.Roll * ChestLeanShare;
        // The hips turn by the hip twist; the two spine bones turn back by
        // half of it each and carry the aim twist, the neck undoes half the
        // spine's lean, and neck and head share the head twist.
        float hipsBack = -p.HipsTwist;
        // Indices follow SwayBones order: hips, lower spine, upper spine, neck, head.
        _swayRot[0] = new Vector3(0, p.HipsTwist, 0);
        _swayRot[1] = new Vector3(pitchLow, hipsBack * 0.5f + p.AimTwist * 0.4f, rollLow);
        _swayRot[2] = new Vector3(pitchUp, hipsBack * 0.5f + p.AimTwist * KneePoleM, rollUp);
        _swayRot[3] = new Vector3(-(pitchLow + pitchUp) * 0.5f,
            p.HeadTwist * 0.4f, -(rollLow + rollUp) * 0.5f);
        _swayRot[4] = new Vector3(0, p.HeadTwist * KneePoleM, 0);
    }

    void FindSwayBones()
    {
        if (_swayBone is not null) return;
        _swayBone = Array.ConvertAll(SwayBones, FindBone);
        // The skeleton's rotation in model space, taken once with the bones, is what bone frames
        // are expressed in.
        _skelInModel = (Model.GlobalTransform.AffineInverse() * _skel!.GlobalTransform).Basis.GetRotationQuaternion();
    }

    /// <summary>Gives back the poses the overlay borrowed as its bases.</summary>
    void UndoLayers()
    {
        // Restoring newest first means a bone recorded twice ends on its first, pre-overlay pose.
        if (_skel is not null)
        {
            // Reverse order, mirroring the write order.
            for (int i = _overlayBase.Count - 1; i >= 0; i--)
                _skel.SetBonePoseRotation(_overlayBase[i].Item1, _overlayBase[i].Item2);
            for (int i = _overlayPosBase.Count - 1; i >= 0; i--)
                _skel.SetBonePosePosition(_overlayPosBase[i].Item1, _overlayPosBase[i].Item2);
        }
        // Cleared even without a skeleton, so no stale pose is replayed later.
        _overlayBase.Clear();
        _overlayPosBase.Clear();
    }

    /// <summary>Turns the sway bones, then plants the feet under the result.
    /// Without sway there is nothing to do.</summary>
    void ApplySway(float dt)
    {
        if (!_swayOn) return;
        TurnSwayBones(_swayRot, 1);
        // Feet come after the turns, since PlantFeet reads the live, already-turned poses.
        PlantFeet(dt);
    }

    /// <summary>Applies each turn in its bone's current frame as seen from
    /// the model, <c>pose * (a⁻¹ * turn * a)</c>, recording the pose it
    /// replaced so <see cref="UndoLayers"/> can give it back.
    /// Compose the bone's current pose quaternion with the turn expressed in
    /// that frame, instead of overwriting the pose: the AnimationTree writes
    /// poses in between, so an overwrite would erase the walk. A bone
    /// missing from the skeleton is skipped.</summary>
    void TurnSwayBones(Vector3[] turns, float weight)
    {
        if (_skel is null || _swayBone is null) return;
        // Every frame is read before any turn is written, so a parent's turn this tick does not
        // shift the frame its children are turned in.
        for (int i = 0; i < _swayBone.Length; i++)
            if (_swayBone[i] >= 0) _swayFrame[i] = (_skelInModel * _skel.GetBoneGlobalPose(_swayBone[i]).Basis.GetRotationQuaternion()).Normalized();
        for (int i = 0; i < _swayBone.Length; i++)
        {
            var bone = _swayBone[i];
            // Zero turns are neither written nor recorded for undo.
            if (bone < 0 || turns[i] == Vector3.Zero) continue;
            var pose = _skel.GetBonePoseRotation(bone);
            _overlayBase.Add((bone, pose));
            var a = _swayFrame[i];
            _skel.SetBonePoseRotation(bone, pose * (a.Inverse() * Quaternion.FromEuler(turns[i] * weight) * a));
        }
    }

    /// <summary>Weight of the carry layer on the sword arm.</summary>
    public float SwordCarry
    {
        get => _swordCarry;
        set
        {
            if (_swordCarry == value) return;
            _swordCarry = value;
            // The value is kept either way, but it reaches the tree only when the carry layer was
            // built.
            if (_tree is not null && _armCarry) _tree.Set(s_armCarryBlend, value);
        }
    }

    /// <summary>The carry layer on the sword arm: the clip blended over the
    /// feed with a filter below the right clavicle, so the rest of the body
    /// is the feed's and only the carry retargets. A clip that is unknown,
    /// or a rig without the bone, leaves the feed as it is.</summary>
    string ArmCarryLayer(AnimationNodeBlendTree bt, string feed, string? clip, string skeletonPath)
    {
        int bone = clip is not null && _clips.ContainsKey(clip) ? FindBone(RightClavicle) : -1;
        _armCarry = bone >= 0;
        // An unknown clip or a missing clavicle returns the feed unchanged.
        if (clip is null || !_armCarry) return feed;
        bt.AddNode($"ac_{clip}", new AnimationNodeAnimation { Animation = clip });
        var carry = new AnimationNodeBlend2 { FilterEnabled = true };
        FilterBelow(carry, skeletonPath, bone);
        bt.AddNode(ArmCarry, carry);
        // Port 0 is the feed, port 1 the carry clip, and SwordCarry sets the blend between them.
        bt.ConnectNode(ArmCarry, 0, feed);
        bt.ConnectNode(ArmCarry, 1, $"ac_{clip}");
        return ArmCarry;
    }

    /// <summary>Whether a tail spring hangs on the skeleton.</summary>
    public bool HasTailSpring => _skel?.GetNodeOrNull(TailSpringName) is not null;

    /// <summary>Hangs a spring simulation on the tail chain, or takes it
    /// down. Only a rig with tail bones and no hind legs gets one.</summary>
    public void SetTailSpring(bool on)
    {
        // Asking for the state it is already in does nothing.
        if (_skel is null || on == HasTailSpring) return;
        if (!on)
        {
            _skel.GetNodeOrNull(TailSpringName)?.Free();
            return;
        }
        // A rig with hind legs gets no tail spring, and a tail needs at least tail1 and tail2.
        if (FindBone("leg1upper.R") >= 0 || FindBone("tail1") < 0 || FindBone("tail2") < 0) return;
        // Extends through consecutive tail bones: tail1 to tail5 ends at 5.
        int last = 2;
        while (FindBone($"tail{last + 1}") >= 0) last++;
        var spring = new SpringBoneSimulator3D { Name = TailSpringName, SettingCount = 1 };
        spring.SetRootBone(0, FindBone("tail1"));
        spring.SetEndBone(0, FindBone($"tail{last}"));
        spring.SetExtendEndBone(0, true);
        spring.SetEndBoneLength(0, 0.1f);
        spring.SetRadius(0, TailRadius);
        spring.SetStiffness(0, 6);
        spring.SetDrag(0, 0.4f);
        spring.SetGravity(0, TailGravity);
        spring.SetEnableAllChildCollisions(0, false);
        _skel.AddChild(spring);
    }

    /// <summary>The targeted highlight this body eases toward, 0 to 1.</summary>
    public void SetTargetRim(float strength) => _rimTo = Mathf.Clamp(strength, 0, 1);

    public float TargetRim => _rim;

    void StepTargetRim(float realDt)
    {
        // A full swing takes RimSeconds of real time, and materials are written only when the
        // value changes.
        _rim = Mathf.MoveToward(_rim, _rimTo, realDt / RimSeconds);
        if (_rim == _setRim) return;
        _setRim = _rim;
        foreach (var m in _mats) m.SetShaderParameter(s_targetRim, _rim);
    }

    /// <summary>Paces a turning clip to the turn actually asked for.</summary>
    public void SetTurn(string clip, float degPerS)
    {
        // A clip without a turn rate has no time-scale node, because TurnPaced skipped it.
        if (_tree is null || !_clips.TryGetValue(clip, out var meta) || meta.TurnDegPerS <= 0) return;
        // Each clip's path string is built once and shared by every actor.
        if (!s_turnScale.TryGetValue(clip, out var scale))
            s_turnScale[clip] = scale = $"parameters/r_{clip}/scale";
        // Scale is the asked rate over the clip's rate, clamped. A 90°/s clip asked for 45 runs at
        // 0.5, and asked for 10 it stays at 0.35.
        _tree.Set(scale, Mathf.Clamp(Mathf.Abs(degPerS) / meta.TurnDegPerS, 0.35f, TurnRateMax));
    }

    public float TurnDegPerS(string clip) =>
        _clips.TryGetValue(clip, out var meta) ? meta.TurnDegPerS : 0;

    /// <summary>Puts a time scale over a turning clip's feed so
    /// <see cref="SetTurn"/> can pace it.</summary>
    string TurnPaced(AnimationNodeBlendTree bt, string clip, string feed)
    {
        if (_clips[clip].TurnDegPerS <= 0) return feed;
        // The node name must match the r_{clip} path that SetTurn writes.
        bt.AddNode($"r_{clip}", new AnimationNodeTimeScale());
        bt.ConnectNode($"r_{clip}", 0, feed);
        return $"r_{clip}";
    }

    public float WindRim { get; private set; }

    /// <summary>The wind highlight's colour and strength. Its passes are
    /// built on first use and hung on the body only while it is on.</summary>
    public void SetWindRim(Color colour, float strength)
    {
        strength = Mathf.Clamp(strength, 0, 1);
        // While the highlight is off, a colour change alone is ignored and not stored.
        if (strength == WindRim && (strength == 0 || colour == _windColour)) return;
        bool was = WindRim > 0, now = strength > 0;
        WindRim = strength;
        if (now)
        {
            // Built once and kept after the highlight turns off.
            _windRim ??= new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://wind_rim.gdshader"),
                RenderPriority = 1,
            };
            _windMark ??= new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://wind_rim_mark.gdshader"),
                RenderPriority = -1,
                NextPass = _windRim,
            };
            _windRim.SetShaderParameter(s_strength, strength);
            if (colour != _windColour) _windRim.SetShaderParameter(s_tint, colour);
            _windColour = colour;
        }
        // Chains are swapped only on turning on or off. A strength change reaches the rim already
        // hung.
        if (was != now)
            foreach (var m in _mats) m.NextPass = Passes();
    }

    /// <summary>Wind first, else the silhouette, else nothing.</summary>
    Material? Passes() =>
        WindRim > 0 && _windMark is not null ? _windMark : _silhouette ? SilhouettePasses : null;
}
