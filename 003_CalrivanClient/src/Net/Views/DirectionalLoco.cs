using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The cosmetic directional-loco decision, in one place: the facing-local speed vector picks a
/// blend of the walk, back, strafe and run clips, the stride rate that blend implies, and the
/// weight of the leg layer (D01 cosmetic boundary).
/// </summary>
public sealed class DirectionalLoco
{
    public const string Walk = "walk", StrafeL = "strafe_l", StrafeR = "strafe_r";
    /// <summary>
    /// The floors keep a visible stride at very low speed. The run has its own lower floor and no
    /// ceiling.
    /// </summary>
    const float MinRate = 0.3f, MinRunRate = 0.4f;
    /// <summary>
    /// Weight per second. From full weight 1 the leg layer reaches 0 in 1/8 s, that is 125 ms.
    /// </summary>
    const float LegsOffRate = 8f;
    /// <summary>
    /// Walk and strafe play at most three times their clip's own speed.
    /// </summary>
    const float MaxRate = 3f;
    readonly float _walkSpeed, _strafeSpeed, _runSpeed;
    readonly float _walkLength, _strafeLength, _runLength;
    AnimationTree _tree;
    float _legs;

    /// The clip state the loco mix chose last Apply ("idle" when it chose none). Diagnostic only:
    /// reaches the devperf probe, never the render (D01).
    public string Chosen { get; private set; } = "idle";

    /// <summary>
    /// Both strafe directions take strafe_l's speed and length. strafe_r only has to exist.
    /// </summary>
    DirectionalLoco(ClipMeta walk, ClipMeta strafe, ClipMeta run, string build, float runSpeed)
    {
        _walkSpeed = walk.SpeedFor(build, 0.85f);
        _strafeSpeed = strafe.SpeedFor(build, 0.88f);
        // The run speed comes from the caller, not from clip metadata.
        _runSpeed = runSpeed;
        _walkLength = walk.Length;
        _strafeLength = strafe.Length;
        _runLength = run.Length;
    }

    /// Null unless the locomotion clips are all present.
    public static DirectionalLoco For(IReadOnlyDictionary<string, ClipMeta> clips, string build, string run, float runSpeed) =>
        clips.TryGetValue(Walk, out var walk) && clips.TryGetValue(StrafeL, out var strafe)
            && clips.ContainsKey(StrafeR) && clips.TryGetValue(run, out var run_)
                ? new DirectionalLoco(walk, strafe, run_, build, runSpeed)
                : null;

    /// The stride frequency in strides/second the loco mix targeted last Apply.
    public float StrideRate { get; private set; }

    /// The weight on the leg layer right now.
    public float LegsWeight => _legs;

    /// The directional blend tree under prefix `p`: walk, back and the four strafe clips with
    /// their `_k` seek nodes, walk crossed with the run feed, front and rear sides, and the
    /// front/rear choice. Without a run feed the run clip is added here.
    internal static string Build(AnimationNodeBlendTree bt, string p, string runFeed, string run)
    {
        Clip(bt, p + Walk, Walk);
        // "back" plays the walk clip. Seek drives it as 1 - stride, so it runs in reverse.
        Clip(bt, p + "back", Walk);
        // Front and rear strafe pairs are separate nodes, each with its own seek.
        foreach (var c in new[] { "f", "b" }) { Clip(bt, p + "sl" + c, StrafeL); Clip(bt, p + "sr" + c, StrafeR); }
        // With a caller-supplied run feed, no run clip is added under this prefix.
        if (runFeed == null) { Clip(bt, p + "run", run); runFeed = p + "run_k"; }
        bt.AddNode(p + "fwd", new AnimationNodeBlend2());
        // Input 0 is walk and input 1 is run; the amount is Mix.Run.
        bt.ConnectNode(p + "fwd", 0, p + "walk_k");
        bt.ConnectNode(p + "fwd", 1, runFeed);
        // Blend3 spans -1..1. At -1 it plays strafe left, at 0 the forward mix, at +1 strafe
        // right. Mix.Side lies in that range.
        bt.AddNode(p + "front", new AnimationNodeBlend3());
        bt.ConnectNode(p + "front", 0, p + "slf_k");
        bt.ConnectNode(p + "front", 1, p + "fwd");
        bt.ConnectNode(p + "front", 2, p + "srf_k");
        bt.AddNode(p + "rear", new AnimationNodeBlend3());
        bt.ConnectNode(p + "rear", 0, p + "slb_k");
        bt.ConnectNode(p + "rear", 1, p + "back_k");
        bt.ConnectNode(p + "rear", 2, p + "srb_k");
        // Input 0 is front and input 1 is rear; the amount is Mix.Rear.
        bt.AddNode(p + "dir", new AnimationNodeBlend2());
        bt.ConnectNode(p + "dir", 0, p + "front");
        bt.ConnectNode(p + "dir", 1, p + "rear");
        return p + "dir";
    }

    internal static string Layer(AnimationNodeBlendTree bt, string body, string legs, AnimationNodeBlend2 blend)
    {
        // The fixed name "legs" is what s_legsBlend targets, so a tree holds one such layer.
        bt.AddNode("legs", blend);
        bt.ConnectNode("legs", 0, body);
        bt.ConnectNode("legs", 1, legs);
        return "legs";
    }

    // Actions that play with the leg layer blended in.
    public static readonly string[] LegActions =
    {
        "block", "block_greataxe", "bow_shoot", "bow_quick", "weapon_swap", "staff_gather",
        "sword_heavy_gather", "greataxe_heavy_gather",
    };

    // The six bones leg motion owns and the two thighs.
    internal static readonly string[] LegBones =
        { "thigh.L", "shin.L", "foot.L", "thigh.R", "shin.R", "foot.R" };
    internal static readonly string[] Thighs = { "thigh.L", "thigh.R" };

    // Seek-request parameters for one prefix's walk, back and strafe clips.
    sealed class SeekParams
    {
        public readonly StringName Walk, Back;
        public readonly StringName[] Strafes;

        public SeekParams(string p)
        {
            Walk = "parameters/" + p + "walk_k/seek_request";
            Back = "parameters/" + p + "back_k/seek_request";
            Strafes = new StringName[]
            {
                "parameters/" + p + "slf_k/seek_request", "parameters/" + p + "srf_k/seek_request",
                "parameters/" + p + "slb_k/seek_request", "parameters/" + p + "srb_k/seek_request",
            };
        }
    }

    // Blend-amount parameters for one prefix's front, rear, dir and fwd nodes.
    sealed class SideParams
    {
        public readonly StringName Front, Rear, Dir, Fwd;

        public SideParams(string p)
        {
            Front = "parameters/" + p + "front/blend_amount";
            Rear = "parameters/" + p + "rear/blend_amount";
            Dir = "parameters/" + p + "dir/blend_amount";
            Fwd = "parameters/" + p + "fwd/blend_amount";
        }
    }

    /// <summary>
    /// Both prefixes get identical amounts, which keeps the two trees in step.
    /// </summary>
    static readonly SideParams[] s_sides = { new("d_"), new("l_") };
    static readonly StringName s_legsBlend = "parameters/legs/blend_amount";
    static readonly SeekParams[] s_seeks = { new("d_"), new("l_") };
    static readonly StringName s_runSeek = "parameters/l_run_k/seek_request";

    /// One view adopts the tree; the other uses the statics. D01 cosmetic either way.
    internal void Attach(AnimationTree tree) => _tree = tree;
    internal static bool IsCycle(string clip) => clip is Walk or StrafeL or StrafeR;

    public void Update(Vector2 local, float speed, bool legAction, float dt, float? walkSpeed = null)
    {
        var m = MixOf(local, speed);
        Apply(in m, speed, legAction, dt, walkSpeed);
    }

    /// The directional blend amounts for this frame and the stride rate they imply.
    public readonly record struct Mix(float Side, float Rear, float Run, float StrideRate);

    public void Apply(in Mix mix, float speed, bool legAction, float dt, float? walkSpeed = null)
    {
        // With no tree attached, StrideRate and Chosen keep their last values.
        if (_tree == null) return;
        StrideRate = mix.StrideRate;
        // The leg layer jumps up to its target and eases back down at LegsOffRate.
        var a = legAction ? LegsFor(walkSpeed ?? speed) : 0f;
        // Example: the weight jumps from 0 to 0.9 in one frame. Easing down at dt 0.016, it drops
        // 0.128 per frame.
        _legs = a > _legs ? a : Mathf.MoveToward(_legs, a, dt * LegsOffRate);
        foreach (var p in s_sides)
        {
            _tree.Set(p.Front, mix.Side);
            _tree.Set(p.Rear, mix.Side);
            _tree.Set(p.Dir, mix.Rear);
            _tree.Set(p.Fwd, mix.Run);
        }
        _tree.Set(s_legsBlend, _legs);
        // The probe's read of which clip state the loco mix holds — the one decision, restated
        // as a label.
        var (side, rear, run) = (mix.Side, mix.Rear, mix.Run);
        // Below 0.2 the label is "idle" whatever the mix says.
        if (speed < 0.2f) Chosen = "idle";
        else if (Mathf.Abs(side) > .7f) Chosen = side > 0f ? StrafeR : StrafeL;
        else if (rear > .5f) Chosen = "back";
        else Chosen = run > .5f ? "run" : Walk;
    }

    /// The leg layer's weight at this speed.
    public static float LegsFor(float speed) => Mathf.SmoothStep(0.15f, 0.8f, speed);

    public Mix MixOf(Vector2 local, float speed)
    {
        var length = local.Length();
        // The default axis (0,1) gives side 0 and rear 0, which is pure forward.
        var axis = length > .001f ? local / length : new Vector2(0f, 1f);  // standing-still default: strafe off
        var side = axis.X;
        // axis.Y of 0.2 or more is fully front, -0.2 or less fully rear, and 0 gives 0.5.
        var rear = Mathf.Clamp(.5f - axis.Y * 2.5f, 0f, 1f); // ±0.2 deadzone
        // Run weight is 0 at 2.2 or below and 1 at 3.6 or above.
        var run = Mathf.SmoothStep(2.2f, 3.6f, speed);
        // Each clip's cycles per second at the speed: its playback rate, clamped, over its clip
        // length. The run has a floor only.
        var walkRate = Mathf.Clamp(speed / _walkSpeed, MinRate, MaxRate) / _walkLength;
        var strafeRate = Mathf.Clamp(speed / _strafeSpeed, MinRate, MaxRate) / _strafeLength;
        var runRate = Mathf.Max(speed / _runSpeed, MinRunRate) / _runLength;
        // With side, rear and run at 0 this is the walk rate. At rear 1 the run drops out and walk
        // and strafe mix by |side|.
        return new Mix(side, rear, run, BlendedRate(side, rear, run, walkRate, strafeRate, runRate));
    }

    // The stride's gait: the direction pair's rate, across by the side, down by the rear — the
    // loco tree's own blend ratios, evaluated as a gait. Forward-only: run_speed governs the run.
    static float BlendedRate(float side, float rear, float run, float walk, float strafe, float runRate) =>
        Mathf.Lerp(
            Mathf.Lerp(Mathf.Lerp(walk, runRate, run), strafe, Mathf.Abs(side)),
            Mathf.Lerp(walk, strafe, Mathf.Abs(side)),
            rear);

    internal void Seek(float stride)
    {
        if (_tree == null) return;
        foreach (var s in s_seeks)
        {
            // Stride is a phase in [0,1), scaled to each clip's seconds, so every clip stands on
            // the same foot.
            _tree.Set(s.Walk, stride * _walkLength);
            // Example: stride 0.25 seeks the back clip to 0.75 of the walk length.
            _tree.Set(s.Back, (1f - stride) * _walkLength);
            foreach (var k in s.Strafes) _tree.Set(k, stride * _strafeLength);
        }
        // Only the "l_" prefix has a run seek.
        _tree.Set(s_runSeek, stride * _runLength);
    }

    /// The cosmetic leg state for the devperf probe: which clip state the loco mix holds, the leg
    /// layer weight, and the stride frequency. D01 output only.
    public string ProbeText() =>
        string.Create(CultureInfo.InvariantCulture,
            $"loco={Chosen} legs={_legs:F2} stride_rate={StrideRate:F4}");

    static void Clip(AnimationNodeBlendTree bt, string name, string clip)
    {
        bt.AddNode(name, new AnimationNodeAnimation { Animation = clip });
        // Clips are driven only through their "_k" seek node.
        bt.AddNode(name + "_k", new AnimationNodeTimeSeek());
        bt.ConnectNode(name + "_k", 0, name);
    }
}
