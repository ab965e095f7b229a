using System;
using System.Collections.Generic;
using Godot;
using Calrivan.ClientCore;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// A character's model under this node, and an AnimationTree whose `state` transition picks the clip.
/// `Play` is told the clip and switches to it; nothing here picks an animation.
/// </summary>
public partial class CharacterActor : Node3D
{
    /// <summary>The share below which the walk counts as standing and the stride holds still.</summary>
    const float StandingBlend = 0.001f;

    /// <summary>The wall clock, ms, the loops are set from once <see cref="ClockLoops"/> has stamped it.</summary>
    long? _clockMs;

    /// <summary>The stride share held while standing.</summary>
    float _standStride;

    /// <summary>The arm's turn through its loop, in loops -- 0 at a foot plant, 0.5 at the next. Set, not played, so a pause is a pause.</summary>
    float _stride;

    /// <summary>The rate the loop ran at on the last step; averaged with this step's.</summary>
    float _strideRateWas;

    float _locoBlendSet;
    float _gaitBlendSet;
    float? _drivenStride;

    const float TreeStep = 0.01f;

    string _seeked;
    float _seekedTo;
    bool _transitionPending;

    public const uint Layer = 4u;
    public const string Loco = "loco";
    public const string Gait = "gait";
    public const float CrossFade = 0.1f;
    public const string GrassGroup = "grass_pushers";

    Skeleton3D _skel;
    AnimationTree _tree;
    AnimationNodeTransition _transition;
    ImageTexture _palette;

    const string Carry = "carry";
    bool _carry;
    bool _twoHanded;

    float _tint;
    Color _tintColour;
    bool _tinted;
    float _overlayWeight;
    float _cue;
    Color _setCueColour;

    const float FlashSeconds = 0.14f;
    const float ShaderFlashMix = 0.4f;
    float _flash;
    float _critFlashLeft;
    float _critFlash;

    const float FlinchSeconds = 0.18f;
    const float FlinchHoldShare = 0.2f;
    float _flinchLeft;

    const string SpringName = "GearSpring";
    const float SpringRadius = 0.03f;
    const float TeleportMetres = 1.5f;
    const float TeleportRadians = 1.5707964f;
    public const float SpringMaxStepS = 0.05f;
    public const float SpringHitchS = 0.1f;
    Transform3D? _lastPlace;
    public const float NoClearShape = -1f;

    public const float HandoverMinS = 0.06666667f;
    public const float HandoverMaxS = 0.3f;
    public const float HandoverPeakDegPerS = 900f;
    const float HandoverPeakShare = 1.5f;
    const float HandoverMinDeg = 0.05f;
    const float HandoverMinM = 0.0005f;

    float _askedS;
    bool _drawn;
    bool _clockedStep;
    int _handCount;
    float _handAge;
    float _handS;
    int[] _labFoot;

    const string LegIkName = "LegIK";
    const float MinLegDip = 0.002f;
    const float KneePoleM = 0.6f;
    const float FootDownM = 0.045f;
    const float MaxFootSlipM = 0.09f;
    const float SlipHoldS = 0.05f;
    const float LockRampS = 0.067f;
    const float LegReach = 0.98f;
    const float PelvisDropS = 0.05f;
    const float MaxLegTurnRadS = 60f;
    const float StepLiftM = 0.1f;
    const float StepLiftPerM = 2f;
    const float WalkingLegsWeight = 0.5f;
    const float MinLockWeight = 0.01f;
    float _legDip;
    bool _footLockOn;
    TwoBoneIK3D _legIk;
    LimitAngularVelocityModifier3D _legLimit;
    float _pelvisDrop;
    bool _legCut;
    int[] _legBone;
    const float FootHeightShare = 0.3f;

    (Node3D, ShieldCut.Disc) _cutShield;

    bool _silhouette;
    static ShaderMaterial s_silhouette;
    const int MarkPriority = -1;

    const float BurnSeconds = 0.18f;
    const float TintSeconds = 0.35f;
    float _tar;
    float _wet;
    float _rot;
    float _burn;
    float _tarTo;
    float _wetTo;
    float _rotTo;
    float _setTar;
    float _setWet;
    float _setRot;
    float _setBurn;

    const float ModelLeanShare = 0.4f;
    const float SpineLeanShare = 0.35f;
    const float ChestLeanShare = 0.25f;
    const float NeckSteady = 0.5f;
    const float SpineUntwist = 0.5f;
    const float NeckLeadShare = 0.4f;
    const float SpineAimShare = 0.4f;
    const int Hips = 0;
    const int Spine = 1;
    const int Chest = 2;
    const int Neck = 3;
    const int Head = 4;
    int[] _swayBone;
    bool _swayOn;

    const string ArmCarry = "arm_carry";
    const string RightClavicle = "clavicle.R";
    bool _armCarry;
    float _swordCarry;

    const string TailSpringName = "TailSpring";
    const float TailStiffness = 6f;
    const float TailDrag = 0.4f;
    const float TailGravity = 0.15f;
    const float TailRadius = 0.02f;

    const float RimSeconds = 0.08f;
    float _rim;
    float _rimTo;
    float _setRim;

    public const float TurnRateMin = 0.35f;
    public const float TurnRateMax = 2.5f;

    const int WindRimPriority = 1;
    ShaderMaterial _windMark;
    ShaderMaterial _windRim;
    Color _windColour;

    void RequireClocked(DirectionalLoco directional)
    {
        // Directional locomotion is set by stride share, which SeekLoops only does on clocked
        // loops.
        if (directional != null && !ClockedLoops)
        {
            throw new InvalidOperationException("directional locomotion plays on clocked loops (ClockedLoops)");
        }
    }

    public bool ClockedLoops { get; init; }

    /// <summary>
    /// Hand the beat to the wall clock and set the level the loop is normalised around, so neither goes
    /// unsaid -- they have to agree.
    /// </summary>
    public void ClockLoops(long clockMs, float standStride)
    {
        _clockMs = clockMs;
        _standStride = standStride;
    }

    /// <summary>
    /// Lay the stride share for the coming <see cref="StepClocked"/>, in loops -- 0 at a foot plant, 0.5 at
    /// the next. Once, ahead of it; spent there.
    /// </summary>
    public void DriveStride(float share) => _drivenStride = share;

    /// <summary>
    /// Whether <paramref name="clip"/> has been sought here since the last advance, and the seconds it was
    /// sought to.
    /// </summary>
    public bool SeekedTo(string clip, out float seconds)
    {
        seconds = _seekedTo;
        return _seeked == clip;
    }

    /// <summary>Step the tree so the current clip stands at <paramref name="clipS"/> seconds afterwards.</summary>
    public void StepClocked(float clipS, float dt, float realDt)
    {
        TakeTransition();
        StartClockedHandover(clipS - dt);
        // The seek is issued only for a seekable current state not already sought since the last
        // advance, so it never overwrites a seek that was explicitly requested.
        if (_seekable.Contains(State) && _seeked != State) Seek(State, clipS);
        // This stays true only inside this Step call, so anything reading it there knows the step
        // is clock-driven.
        _clockedStep = true;
        Step(dt, realDt);
        _clockedStep = false;
        // This overrides both the seek's value and the dt that Step added, so StateTime reads
        // exactly clipS.
        StateTime = clipS;
    }

    /// <summary>Let a pending state switch take in the tree, then re-apply any seek it would have cleared.</summary>
    public void TakeTransition()
    {
        if (!_transitionPending || _tree == null) return;
        // A zero advance lets the transition request take without moving time. Input reset
        // restarts the new clip and clears the pending seek, so the seek is requested again
        // afterwards.
        _tree.Advance(0);
        _transitionPending = false;
        if (_seeked is { } clip) Seek(clip, _seekedTo);
    }

    static StringName SeekRequest(string clip)
    {
        if (!s_seek.TryGetValue(clip, out var node))
        {
            // The StringName is built once per clip and cached, so each seek does not rebuild the
            // path.
            node = s_seek[clip] = "parameters/s_" + clip + "/seek_request";
        }
        return node;
    }

    /// <summary>
    /// Advance the tree by <paramref name="dt"/>s, taking any pending transition first, without the layers
    /// <see cref="Step"/> applies.
    /// </summary>
    public void CatchUp(float dt)
    {
        // With zero or negative dt nothing happens, not even a pending transition.
        if (dt <= 0f) return;
        TakeTransition();
        _tree?.Advance(dt);
        StateTime += dt;
    }

    /// <summary>Seek <paramref name="clip"/> to where its loop stands at <paramref name="clockMs"/> on the wall clock.</summary>
    public void SeekLoop(string clip, long clockMs) => Seek(clip, LoopAt(clockMs, ClipLength(clip)));

    /// <summary>
    /// Put an <see cref="AnimationNodeTimeSeek"/> between a loop and what feeds it, <paramref name="node"/> named
    /// back as what now feeds the blend, when the loops are clocked.
    /// </summary>
    string Clocked(AnimationNodeBlendTree bt, string node)
    {
        // Only with clocked loops does a loop get its k_ seek node; otherwise the caller wires the
        // node as it stands.
        if (!ClockedLoops) return node;
        bt.AddNode("k_" + node, new AnimationNodeTimeSeek());
        bt.ConnectNode("k_" + node, 0, node);
        return "k_" + node;
    }

    /// <summary>
    /// The loops are set to their share of the cycle rather than played: idle from the wall clock, the walk
    /// and run from the stride share.
    /// </summary>
    void SeekLoops(float dt)
    {
        // Nothing to mark until the clock has been stamped.
        if (!ClockedLoops || _tree == null || _clockMs is not { } t || dt <= 0f) return;
        _tree.Set(s_idleSeek, LoopAt(t, ClipLength(_idleClip)));
        float moveLength = ClipLength(_moveClip);
        float runLength = Run == null ? 0f : ClipLength(Run);
        // Without a walk length there is no loop to set, so the stride and the walk and run seeks
        // are left alone.
        if (moveLength <= 0f) return;
        // Outside the `loco` state the directional legs weight stands in for the loco blend; with
        // neither, the walk is 0 and the body counts as standing.
        float walk = State == Loco ? _locoBlendSet : Directional?.LegsWeight ?? 0f;
        // The rate is in loops per second, scaled by the walk weight. A walk rate of 1 on a 0.8 s
        // clip gives 1.25 loops/s, and half that at a walk weight of 0.5. With a run clip the walk
        // and run rates blend by the gait weight.
        float rate = walk * (Directional?.StrideRate
            ?? (runLength > 0f ? Mathf.Lerp(_moveRateSet / moveLength, _runRateSet / runLength, _gaitBlendSet)
                : _moveRateSet / moveLength));
        bool standing = walk <= StandingBlend;
        // The stride advances by the mean of last step's rate and this one's, then wraps into [0,
        // 1). At 1.2 and 1.0 loops/s with dt 0.1 it moves 0.11, so 0.95 becomes 0.06. A driven
        // share replaces the whole sum, and standing holds the stride at the stand share.
        _stride = _drivenStride ?? (standing ? _standStride : Mathf.PosMod(_stride + dt * (_strideRateWas + rate) / 2f, 1f));
        // Zeroing the rate while standing makes the first step out average from 0 rather than from
        // a stale rate.
        _strideRateWas = standing ? 0f : rate;
        // The driven share is spent on this step only; the next step goes back to the rate unless
        // DriveStride is called again.
        _drivenStride = null;
        _tree.Set(s_moveSeek, _stride * moveLength);
        if (runLength > 0f) _tree.Set(s_runSeek, _stride * runLength);
        Directional?.Seek(_stride);
    }

    /// <summary>Where the loop stands at <paramref name="ms"/>: the clock folded round its own, so the arm carries on through every clock wrap.</summary>
    static float LoopAt(long ms, float length)
    {
        // The length is truncated to whole ms, and anything under 1 ms folds to 0 s. For ms 12345
        // and length 1.2 s, c is 1200 and the loop stands at 0.345 s.
        long c = (long)(length * 1000f);
        return c <= 0 ? 0f : (Cosmetic.FloorMod(ms, c) / 1000f);
    }

    /// <summary>The model's skeleton, once <see cref="Setup"/> has found it.</summary>
    public Skeleton3D Skeleton => _skel;

    /// <summary>Where the board's bones stand under the names the clips know them by, for a model that names them another way.</summary>
    public void SetBoneNames(IReadOnlyDictionary<string, string> names) => _boneNames = names;

    public int FindBone(string name)
        => _skel != null && _boneNames.TryGetValue(name, out var m) ? _skel.FindBone(m) : _skel?.FindBone(name) ?? -1;

    public override void _EnterTree() => AddToGroup(GrassGroup);

    /// <summary>Seconds the current state has run, or the time it was last sought to.</summary>
    public float StateTime { get; private set; }

    /// <summary>The loaded model.</summary>
    public Node3D Model { get; private set; }

    bool _shownTaken;

    public bool Setup(ActorKit kit, string model, IReadOnlyDictionary<string, string> slots, Color glowColor, float glowEnergy)
    {
        Model = kit.Instance(model);
        if (Model == null) return false;
        AddChild(Model);
        _skel = NodeTree.First<Skeleton3D>(Model);
        _socketRests = kit.SocketRestsFor(model);
        _boneNames = kit.BonesFor(model);
        _palette = kit.PaletteWith(slots);
        Apply(Model, kit.Shader, glowColor, glowEnergy);
        ShowParts("freckles", false);
        FindWorn(kit.Gear);
        WearDefaults(kit, model);
        // The model stays attached and set up even when this returns false for a missing skeleton
        // or AnimationPlayer.
        return _skel != null && NodeTree.First<AnimationPlayer>(Model) != null;
    }

    /// <summary>The directional locomotion blend, or null where the body has none.</summary>
    public DirectionalLoco Directional { get; private set; }

    /// <summary>
    /// Build the tree: idle and the walk (and run, where there is one) under the `loco` blend, and every other
    /// catalogued clip as an input of the `state` transition. The player is deactivated and the tree advances
    /// only when stepped.
    /// </summary>
    public void BuildTree(IReadOnlyDictionary<string, ClipMeta> clips, string idle, string move, IReadOnlyCollection<string> seekable,
        DirectionalLoco directional = null, string run = null, string carry = null, string armCarry = null)
    {
        var player = Model == null ? null : NodeTree.First<AnimationPlayer>(Model);
        if (player == null || _skel == null || Model == null) return;
        RequireClocked(directional);
        foreach (var (clip, m) in clips)
        {
            var anim = player.GetAnimation(clip);
            // Clips the player lacks are left out of the catalogue, so HasClip, ClipLength and
            // states only know clips that can play.
            if (anim == null) continue;
            // The catalogue's loop flag overrides the clip's own loop mode.
            anim.LoopMode = m.Loop ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
            _clips[clip] = m;
        }
        // A run is dropped under directional locomotion or when it is uncatalogued; with Run null,
        // SetGait does nothing.
        if (run != null && (directional != null || !_clips.ContainsKey(run))) run = null;

        var bt = new AnimationNodeBlendTree();
        bt.AddNode("idle", new AnimationNodeAnimation { Animation = idle });
        bt.AddNode("move", new AnimationNodeAnimation { Animation = move });
        bt.AddNode("move_scale", new AnimationNodeTimeScale());
        bt.ConnectNode("move_scale", 0, Clocked(bt, "move"));
        string walk = "move_scale";
        if (run != null)
        {
            bt.AddNode("run", new AnimationNodeAnimation { Animation = run });
            bt.AddNode("run_scale", new AnimationNodeTimeScale());
            bt.ConnectNode("run_scale", 0, Clocked(bt, "run"));
            bt.AddNode(Gait, new AnimationNodeBlend2());
            bt.ConnectNode(Gait, 0, "move_scale");
            bt.ConnectNode(Gait, 1, "run_scale");
            walk = Gait;
        }
        Run = run;
        _idleClip = idle;
        _moveClip = move;
        bt.AddNode(Loco, new AnimationNodeBlend2());
        bt.ConnectNode(Loco, 0, Clocked(bt, "idle"));
        // Directional locomotion blends the axis loops in over the default walk (`loco`); a creature without the
        // axis clips -- and every caller passing none -- keeps the plain walk.
        bt.ConnectNode(Loco, 1, directional == null ? walk : DirectionalLoco.Build(bt, "d_", "move_scale", move));

        _transition = new AnimationNodeTransition
        {
            XfadeTime = CrossFade,
            AllowTransitionToSelf = true,
        };
        bt.AddNode("state", _transition);
        _transition.AddInput(Loco);
        bt.ConnectNode("state", 0, LocoFeed(bt, carry, armCarry));

        // Input 0 is `loco`. Every other clip takes the next slot in catalogue order, and the slot
        // index must match the AddInput order.
        int slot = 1;
        foreach (var clip in _clips.Keys)
        {
            if (clip == idle || clip == move || clip == run || clip == carry) continue;
            // The axis clips are never reached as states, they blend inside `d_`.
            if (directional != null && DirectionalLoco.IsCycle(clip)) continue;
            bt.AddNode("a_" + clip, new AnimationNodeAnimation { Animation = clip });
            string feed = "a_" + clip;
            if (Contains(seekable, clip) && _seekable.Add(clip))
            {
                bt.AddNode("s_" + clip, new AnimationNodeTimeSeek());
                bt.ConnectNode("s_" + clip, 0, feed);
                feed = "s_" + clip;
            }
            feed = TurnPaced(bt, clip, feed);
            _transition.AddInput(clip);
            // Each action restarts from 0 whenever the transition switches to it, including to
            // itself.
            _transition.SetInputReset(slot, true);
            bt.ConnectNode("state", slot, feed);
            slot++;
        }
        // A body whose legs mix by direction layers `l_` under the legs filter over the state switch.
        bt.ConnectNode("output", 0, directional == null ? "state"
            : DirectionalLoco.Layer(bt, "state", DirectionalLoco.Build(bt, "l_", null, move),
                LegsFilter(Model.GetPathTo(_skel).ToString())));
        _tree = new AnimationTree { Name = "AnimationTree" };
        Model.AddChild(_tree);
        _tree.AnimPlayer = _tree.GetPathTo(player);
        _tree.TreeRoot = bt;
        // Manual: the tree moves only when Step, StepClocked or CatchUp advance it.
        _tree.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
        _tree.RootMotionTrack = new NodePath(Model.GetPathTo(_skel).ToString() + ":root");
        _tree.Active = true;
        // With the player inactive the tree alone poses the skeleton.
        player.Active = false;
        directional?.Attach(_tree);
        Directional = directional;
        // The tree starts in `loco` at idle with both rates at 1, and the carry blends are
        // restored from values set before the tree existed.
        _tree.Set(s_transition, Loco);
        SetLocomotion(0f, 1f);
        SetGait(0f, 1f);
        if (_carry) _tree.Set(s_carryBlend, _twoHanded ? 1f : 0f);
        if (_armCarry) _tree.Set(s_armCarryBlend, _swordCarry);
    }

    public bool HasClip(string clip) => _clips.ContainsKey(clip);

    /// <summary>
    /// Feed the <c>loco</c> slot through the <paramref name="carry"/> layer, where the clip exists, raising
    /// <see cref="_carry"/>, and then through the arm carry layer.
    /// </summary>
    string LocoFeed(AnimationNodeBlendTree bt, string carry, string armCarry)
    {
        // The carry layer exists only when the carry clip is catalogued; otherwise `_carry` stays
        // false and the TwoHanded writes are skipped.
        _carry = carry != null && _clips.ContainsKey(carry);
        string path = Model.GetPathTo(_skel).ToString();
        return ArmCarryLayer(bt, _carry ? CarryLayer(bt, carry, path) : Loco, armCarry, path);
    }

    /// <summary>
    /// Layer <paramref name="clip"/> over `loco`, filtered to the clavicles and every bone below them.
    /// </summary>
    string CarryLayer(AnimationNodeBlendTree bt, string clip, string skeletonPath)
    {
        bt.AddNode("c_" + clip, new AnimationNodeAnimation { Animation = clip });
        var up = new AnimationNodeBlend2 { FilterEnabled = true };
        foreach (var bone in Clavicles)
        {
            // A clavicle the skeleton lacks is skipped, leaving the carry filter to the other side
            // alone.
            int b = FindBone(bone);
            if (b >= 0) FilterBelow(up, skeletonPath, b);
        }
        bt.AddNode(Carry, up);
        bt.ConnectNode(Carry, 0, Loco);
        bt.ConnectNode(Carry, 1, "c_" + clip);
        return Carry;
    }

    /// <summary>
    /// The two thigh roots plus everything each one drives, as a blend filter for <see cref="DirectionalLoco.Layer"/>.
    /// </summary>
    AnimationNodeBlend2 LegsFilter(string skeletonPath)
    {
        var legs = new AnimationNodeBlend2 { FilterEnabled = true };
        foreach (var root in DirectionalLoco.Thighs)
        {
            int bone = FindBone(root);
            if (bone >= 0) FilterBelow(legs, skeletonPath, bone);
        }
        return legs;
    }

    /// <summary>`_skel` is the skeleton itself: a filter path below the skeleton is the bones.</summary>
    void FilterBelow(AnimationNodeBlend2 blend, string skeletonPath, int bone)
    {
        blend.SetFilterPath(skeletonPath + ":" + _skel.GetBoneName(bone), true);
        // The recursion adds the whole subtree, so every bone under the root is filtered in.
        foreach (int child in _skel.GetBoneChildren(bone)) FilterBelow(blend, skeletonPath, child);
    }

    /// <summary>Whether the two-handed carry clip is blended in.</summary>
    public bool TwoHanded
    {
        get => _twoHanded;
        set
        {
            if (_twoHanded == value) return;
            _twoHanded = value;
            // Before the tree exists the value is only stored; BuildTree writes it.
            if (_tree != null && _carry) _tree.Set(s_carryBlend, value ? 1f : 0f);
        }
    }

    /// <summary>Whether the held item is a staff.</summary>
    public bool Staff
    {
        get;
        set;
    }

    /// <summary>The ms handed with <see cref="TimedClip"/> by <see cref="TimeClip"/>.</summary>
    public int TimedClipMs { get; private set; }

    /// <summary>Mark a clip as timed, with its time in <paramref name="ms"/>.</summary>
    public void TimeClip(string clip, int ms)
    {
        TimedClip = clip;
        TimedClipMs = ms;
    }

    public float ClipLength(string clip) => _clips.TryGetValue(clip, out var m) ? m.Length : 0f;

    /// <summary>A clip's timing: null where the model never catalogued one.</summary>
    public ClipMeta? MetaOf(string clip) => _clips.TryGetValue(clip, out var m) ? m : null;

    /// <summary>True once a one-shot clip under its current state has run its course.</summary>
    public bool ActionFinished =>
        State != Loco && _clips.TryGetValue(State, out ClipMeta meta) && !meta.Loop && StateTime >= meta.Length;

    /// <summary>Play a clip. Only the state machine decides when one fades.</summary>
    public void Play(string clip, float crossFade = 0.1f)
    {
        if (_tree == null || _transition == null || !_clips.ContainsKey(clip)) return;
        if (Handover) TakeShown(crossFade);
        // A handover stands the switch on its own timing, so the transition cuts rather than fades.
        _transition.XfadeTime = Handover ? 0 : crossFade;
        _tree.Set(s_transition, clip);
        State = clip;
        LastAction = clip;
        StateTime = 0f;
        // The switch takes on the next advance or TakeTransition, not here.
        _transitionPending = true;
        // A cut with no fade to a clip that plants its feet.
        _legCut = crossFade <= 0f && _clips[clip].Planted != null;
    }

    /// <summary>Blend back to walk/idle. No-op if already there -- leaving it mid-fade would snap the posture.</summary>
    public void PlayLocomotion(float crossFade = 0.15f)
    {
        // Asking for `loco` while already in it leaves a fade under way untouched.
        if (_tree == null || _transition == null || State == Loco) return;
        _transition.XfadeTime = crossFade;
        _tree.Set(s_transition, Loco);
        State = Loco;
        StateTime = 0f;
        _transitionPending = true;
    }

    /// <summary>
    /// Blend idle (0) to walk (1), and set the walk clip's play rate. The tree is written only when either value
    /// moved by more than <see cref="TreeStep"/>, or the blend reached an end.
    /// </summary>
    public void SetLocomotion(float blend, float moveRate)
    {
        if (_tree == null) return;
        _locoBlendSet = Mathf.Clamp(blend, 0f, 1f);
        // The walk rate never falls below 0.05, so the walk clip never stops entirely.
        _moveRateSet = Mathf.Max(moveRate, 0.05f);
        // Changes of 0.01 or less are skipped, but a blend reaching exactly 0 or 1 is always
        // written. A tree at 0.995 asked for 1.0 still gets 1.0.
        if (Mathf.Abs(_locoBlendSet - _locoBlendTree) <= TreeStep && Mathf.Abs(_moveRateSet - _moveRateTree) <= TreeStep
            && (_locoBlendSet is > 0f and < 1f || _locoBlendSet == _locoBlendTree))
        {
            return;
        }
        _tree.Set(s_locoBlend, _locoBlendTree = _locoBlendSet);
        _tree.Set(s_moveScale, _moveRateTree = _moveRateSet);
    }

    /// <summary>The clip the wide gait runs as, or null where the body has none above the walk.</summary>
    public string Run { get; private set; }

    /// <summary>
    /// Blend walk (0) to run (1) and set the run clip's play rate, set apart from <see cref="SetLocomotion"/>
    /// because the two arrive on different beats.
    /// </summary>
    public void SetGait(float runBlend, float runRate)
    {
        if (_tree == null || Run == null) return;
        _gaitBlendSet = Mathf.Clamp(runBlend, 0f, 1f);
        _runRateSet = Mathf.Max(runRate, 0.05f);
        _tree.Set(s_gaitBlend, _gaitBlendSet);
        _tree.Set(s_runScale, _runRateSet);
    }

    /// <summary>
    /// Jump a clip to a time. Request, not assignment -- it lands on the tree's next advance.
    /// </summary>
    public void Seek(string clip, float seconds)
    {
        if (_tree == null) return;
        // Negative times reach the tree as 0, while StateTime and the sought value keep the raw
        // figure.
        _tree.Set(SeekRequest(clip), Mathf.Max(seconds, 0f));
        StateTime = seconds;
        _seeked = clip;
        _seekedTo = seconds;
    }

    /// <summary>Advance the tree, then the layers on top of it and the surface effects.</summary>
    public void Step(float dt, float realDt, bool settle = false)
    {
        // Layers from the last step are undone before the tree poses again.
        UndoLayers();
        SeekLoops(dt);   // the loops before the tick plays them
        _tree?.Advance(dt);
        if (settle) _tree?.Advance(0);
        ApplyOverlay();   // after the tree, so the overlay reads the posed frame
        ApplySway(dt);
        ApplyFlinch(dt);
        ApplyHandover(dt, realDt);
        StepGear(realDt);
        StepShieldCut();

        StateTime += dt;
        // SeekedTo reports a seek only until the step that plays it.
        _seeked = null;
        _transitionPending = false;

        // The tint wins over the flash while it is stronger; the values are written only where they changed.
        float flash = FlashLevel(realDt);
        bool burst = _tint > flash;
        float level = burst ? _tint : flash;
        HitFlashNow = burst ? 0f : flash;
        // The colour is also written on the step the tint ends, restoring FlashColour.
        if (level != _setFlash || (burst || _tinted) && (burst ? _tintColour : FlashColour) != _setFlashColour)
        {
            _setFlash = level;
            bool recolour = burst || _tinted;
            if (recolour) _setFlashColour = burst ? _tintColour : FlashColour;
            foreach (var mat in _mats)
            {
                mat.SetShaderParameter(s_flash, level);
                if (recolour) mat.SetShaderParameter(s_flashColor, _setFlashColour);
            }
        }
        _tinted = burst;

        StepCue();
        StepSurfaceLook(realDt);
        StepTargetRim(realDt);
    }

    /// <summary>Set the tint colour and how strongly it shows.</summary>
    public void SetTint(Color colour, float amount)
    {
        _tintColour = colour;
        _tint = amount;
    }

    /// <summary>Put the body's visual geometry on <see cref="Layer"/> in or out of the shadow pass.</summary>
    public void SetShadows(bool on) => Shadows(this, on ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off);

    static void Shadows(Node node, GeometryInstance3D.ShadowCastingSetting mode)
    {
        foreach (var mesh in NodeTree.Descendants<MeshInstance3D>(node))
        {
            // Only meshes on exactly this layer change, and ImmediateMesh geometry is skipped.
            if (mesh.Layers != Layer || mesh.Mesh is ImmediateMesh) continue;
            mesh.CastShadow = mode;
        }
    }

    /// <summary>A one-line summary of the posed tree's state, for probing.</summary>
    public string ProbeText()
    {
        if (_tree == null || _skel == null) return "no-tree";
        float pose = 0f;
        for (int b = 0; b < _skel.GetBoneCount(); b++)
        {
            var o = _skel.GetBoneGlobalPose(b).Origin;
            // The axis weights 1, 2 and 3 make an axis swap change the sum.
            pose += Mathf.Abs(o.X) + Mathf.Abs(o.Y) * 2f + Mathf.Abs(o.Z) * 3f;
        }
        float blend = (float)_tree.Get(s_locoBlend);
        float rate = (float)_tree.Get(s_moveScale);
        // The invariant culture keeps the decimal point the same whatever the locale.
        string gait = Run != null ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"gait={(float)_tree.Get(s_gaitBlend):F2} run_rate={(float)_tree.Get(s_runScale):F2} ") : "";
        string carry = _carry ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"carry={(float)_tree.Get(s_carryBlend):F2} ") : "";
        int thigh = FindBone("thigh.L");
        var hip = thigh >= 0 ? _skel.GetBonePoseRotation(thigh) : Quaternion.Identity;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"active={(_tree.Active ? 1 : 0)} current={_tree.Get(s_currentState)} blend={blend:F2} rate={rate:F2} {gait}{carry}{Directional?.ProbeText() ?? "loco=-"} stride={_stride:F3} thigh={hip.W:F4},{hip.X:F4} pose={pose:F4}");
    }

    /// <summary>Show or hide the model's meshes whose node name starts with this prefix.</summary>
    public void ShowParts(string prefix, bool on)
    {
        if (Model != null) ShowParts(Model, prefix, on);
    }

    static void ShowParts(Node node, string prefix, bool on)
    {
        foreach (var mesh in NodeTree.Descendants<MeshInstance3D>(node))
        {
            if (mesh.Name.ToString().StartsWith(prefix, StringComparison.Ordinal)) mesh.Visible = on;
        }
    }

    public void SetOverlay(IReadOnlyList<(string Bone, Vector3 Euler)> pose, float weight)
    {
        _overlay.Clear();
        _overlayWeight = weight;
        // A zero weight still clears the previous overlay.
        if (_skel == null || weight <= 0f) return;
        foreach (var (bone, rot) in pose)
        {
            int b = FindBone(bone);
            if (b >= 0) _overlay.Add((b, rot));
        }
    }

    void ApplyOverlay()
    {
        if (_skel == null || _overlayWeight <= 0f) return;
        foreach (var (bone, euler) in _overlay)
        {
            var q = _skel.GetBonePoseRotation(bone);
            // The posed rotation is recorded before the lift is applied.
            _overlayBase.Add((bone, q));
            // Degrees are scaled by the weight and turned to radians. (30, 0, 0) at weight 0.5
            // gives 15°, about 0.262 rad.
            var lift = euler * (_overlayWeight * Mathf.Pi / 180f); // degrees
            // The lift multiplies on the right, so it turns about the bone's posed axes.
            _skel.SetBonePoseRotation(bone, q * Quaternion.FromEuler(lift));
        }
    }

    /// <summary>Set the glow energy on the glowing materials.</summary>
    public void SetGlow(float energy)
    {
        foreach (var mat in _glowMats) mat.SetShaderParameter("glow_energy", energy);
    }
}
