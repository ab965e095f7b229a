/*
 * Drives BodySway through scripted velocity inputs and reports pass/fail words, then applies sway
 * poses to a rigged CharacterActor to check which way each bone moves and that leg IK holds the
 * feet while the head dips. Drive runs one input script frame by frame and folds the sway outputs
 * into a Run; Scripted runs several such scripts, prints the raw numbers, and hands the Runs to
 * Moves and Rests to judge. BoneAxes is self-contained. LegsStart must run before LegsCheck: it
 * keeps the rig in _legs and hooks the LegIK callback that fills _footSeen and _headSeen.
 */
using System;
using System.Globalization;
using Obririx.Sim.Kernel;
using Godot;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Tests;

// Exercises BodySway on its own and against a rigged body's skeleton and
// leg IK, headless, and prints the numbers.
public partial class BodySwayProbe : Node
{
    /// <summary>
    /// Seconds constant passed to ViewMath.DampSeconds, which smooths the probe's own velocity
    /// toward each frame's input before BodySway sees it.
    /// </summary>
    private const float VelSmoothS = 0.08f;
    /// <summary>
    /// Turn rate passed to ViewMath.TurnTowards each frame, so the heading reaches a new direction
    /// over several frames rather than snapping.
    /// </summary>
    private const float OwnTurnRate = 37.5f;
    private static readonly float RunSpeed = 6f;

    /// <summary>
    /// Loaded on first use by BoneAxes or LegsStart, shared by both, and released in _ExitTree.
    /// </summary>
    private ActorKit? _kit;
    private CharacterActor? _legs;
    /// <summary>
    /// Rest positions taken once in LegsStart, before any dip is applied; LegsCheck compares
    /// against them.
    /// </summary>
    private Vector3[] _footRest = Array.Empty<Vector3>();
    private Vector3 _headRest;
    /// <summary>
    /// Only the ModificationProcessed handler writes these; LegsCheck treats an empty array as no
    /// frame drawn yet.
    /// </summary>
    private Vector3[] _footSeen = Array.Empty<Vector3>();
    private Vector3 _headSeen;

    // One and a tenth of a degree, in radians.
    private static readonly float One = Mathf.DegToRad(1f);
    private static readonly float Tenth = Mathf.DegToRad(0.1f);

    public override void _ExitTree() => _kit?.Release();

    // Peaks and lows of one driven run; `warmS` seconds run unmeasured first.
    private sealed class Run
    {
        /// <summary>
        /// All fields start at zero, so a peak never reads below 0 and a low never above 0; a run
        /// that never goes negative keeps its low at exactly 0.
        /// </summary>
        public float PeakPitch, LowPitch, PeakRoll, LowRoll;
        public float PeakHips, LowHips, PeakHead, LowHead;
        public float PeakDip, PeakAccel, EndAbs, RockAfterBack;
    }

    private static Run Drive(Func<float, Vector2> input, float seconds, int fps,
        float lean = 1f, float twist = 1f, float warmS = 1f)
    {
        var sway = new BodySway();
        var run = new Run();
        float dt = 1f / fps;
        float heading = 0f;
        // Velocity starts at the first input, not at zero, so a constant script does not begin
        // with a smoothing ramp.
        var vel = input(0);
        if (vel.LengthSquared() > 1e-6f) heading = Mathf.Atan2(vel.X, vel.Y);
        bool backed = false;
        // With fps 60, seconds 1.5 and warmS 1, t runs from -1 to 1.5 in steps of 1/60: about 150
        // steps, and only the last 90 or so are measured.
        for (float t = -warmS; t < seconds; t += dt)
        {
            // Warm-up frames are clamped to t = 0, so they replay the script's first input and let
            // the spring settle on it.
            var w = input(Mathf.Max(t, 0f));
            vel = vel.Lerp(w, ViewMath.DampSeconds(VelSmoothS, dt));
            if (w.LengthSquared() > 1e-6f)
                heading = ViewMath.TurnTowards(heading, Mathf.Atan2(w.X, w.Y), OwnTurnRate, dt);
            sway.Step(heading, vel, dt, lean, twist, in BodySway.Tune.Default);
            if (t < 0f) continue;    // warming, not measuring
            run.PeakPitch = Mathf.Max(run.PeakPitch, sway.Pitch);
            run.LowPitch = Mathf.Min(run.LowPitch, sway.Pitch);
            run.PeakRoll = Mathf.Max(run.PeakRoll, sway.Roll);
            run.LowRoll = Mathf.Min(run.LowRoll, sway.Roll);
            run.PeakHips = Mathf.Max(run.PeakHips, sway.HipsTwist);
            run.LowHips = Mathf.Min(run.LowHips, sway.HipsTwist);
            run.PeakHead = Mathf.Max(run.PeakHead, sway.HeadTwist);
            run.LowHead = Mathf.Min(run.LowHead, sway.HeadTwist);
            run.PeakDip = Mathf.Max(run.PeakDip, sway.Dip);
            // Overwritten every measured frame, so this holds BodySway's last reported value and
            // is not a maximum taken here.
            run.PeakAccel = sway.PeakAccel;
            // Latches once pitch goes below -1 degree and stays set for the rest of the run.
            backed |= sway.Pitch < -One;
            // Anything past the opposite pitch is the spring settling -
            // the weighted "rock" read.
            if (backed) run.RockAfterBack = Mathf.Max(run.RockAfterBack, sway.Pitch);
            // Overwritten every frame, so it ends up as the summed magnitude of the final frame
            // and shows whether everything came back to rest.
            run.EndAbs = Mathf.Abs(sway.Pitch) + Mathf.Abs(sway.Roll) + Mathf.Abs(sway.HipsTwist)
                + Mathf.Abs(sway.HeadTwist) + sway.Dip;
        }
        return run;
    }

    private static string Deg(float rad) => Mathf.RadToDeg(rad).ToString("F1", CultureInfo.InvariantCulture);
    private static string Cm(float m) => (m * 100f).ToString("F1", CultureInfo.InvariantCulture);

    // Start / stop / rock / turn / hips / head / reverse / plant,
    // named so a flipped sign lands where an eyeball pass would find it.
    private static Vector2 North(float speed) => new(0, speed);
    public string Scripted()
    {
        // No warm-up, so this run starts cold from a steady run at full speed; it feeds the start
        // test's rest condition.
        var settled = Drive(_ => North(RunSpeed), 1.5f, 60, warmS: 0f);

        // Input switches at t = 0.2 s; the run keeps going 1.3 s after that so the spring has time
        // to settle.
        var start = Drive(t => t < 0.2f ? Vector2.Zero : North(RunSpeed), 1.5f, 60);

        var stop = Drive(t => t < 0.2f ? North(RunSpeed) : Vector2.Zero, 1.5f, 60);

        var turn = Drive(t => t < 0.2f ? North(RunSpeed) : new Vector2(-RunSpeed, 0f), 1.5f, 60);
        var reverse = Drive(t => t < 0.2f ? North(RunSpeed) : -North(RunSpeed), 1.5f, 60);

        var control = Drive(_ => North(RunSpeed), 2f, 60);             // steady: nothing new

        // The two ends of the scalar tunables.
        var off = Drive(t => t < 0.2f ? North(RunSpeed) : new Vector2(-RunSpeed, 0f), 1.5f, 60, 0f, 0f);

        // The same input at a slower and a faster frame rate should
        // integrate the same spring the same way.
        var slow = Drive(t => t < 0.2f ? Vector2.Zero : North(RunSpeed), 1.5f, 30);
        var fast = Drive(t => t < 0.2f ? Vector2.Zero : North(RunSpeed), 1.5f, 144);

        var text = $"start_peak={Deg(start.PeakPitch)} stop_low={Deg(stop.LowPitch)} "
            + $"rock={Deg(stop.RockAfterBack)} "
            + $"turn_roll={Deg(turn.LowRoll)}/{Deg(turn.PeakRoll)} "
            + $"turn_hips={Deg(turn.PeakHips)} turn_head={Deg(turn.LowHead)} "
            + $"reverse_pitch={Deg(reverse.PeakPitch)} "
            + $"dip_cm={Cm(start.PeakDip)}/{Cm(stop.PeakDip)}/{Cm(reverse.PeakDip)}/{Cm(turn.PeakDip)} "
            + $"accel={start.PeakAccel:F0}/{stop.PeakAccel:F0}/{reverse.PeakAccel:F0}/{turn.PeakAccel:F0} "
            + $"fps30={Deg(slow.PeakPitch)} fps144={Deg(fast.PeakPitch)}";
        GD.Print($"BODY SWAY {text}");
        // The runs go to Moves in its parameter order, so Moves' parameter named start receives
        // the settled run and startIdle receives the start run.
        return Moves(settled, start, stop, turn, reverse) + " " + Rests(control, off, start, slow, fast);
    }

    /// <summary>
    /// Each check is a threshold in degrees built from One. For the turn check, a peak roll of 6
    /// degrees passes only if the lowest roll stays above -2 degrees, a third of the peak in the
    /// other direction.
    /// </summary>
    private static string Moves(Run start, Run startIdle, Run stop, Run turn, Run reverse) => string.Join(" ",
        "start=" + (startIdle.PeakPitch > 3f * One && start.EndAbs < Tenth ? "fwd" : "no"),
        "stop=" + (stop.LowPitch < -3f * One ? "back" : "no"),
        "rock=" + (stop.RockAfterBack > 0.2f * One && stop.EndAbs < Tenth ? "yes" : "no"),
        "turn=" + (turn.PeakRoll > 3f * One && turn.LowRoll > -turn.PeakRoll / 3f ? "right" : "no"),
        "hips=" + (turn.PeakHips > 5f * One && turn.LowHips >= 0f ? "trail" : "no"),
        "head=" + (turn.LowHead < -5f * One && turn.PeakHead < 1f * One ? "lead" : "no"),
        "reverse=" + (reverse.PeakPitch > 5f * One ? "fwd" : "no"),
        "plant=" + (reverse.PeakDip > stop.PeakDip && stop.PeakDip > startIdle.PeakDip
            && reverse.PeakDip > 0.03f ? "reverse>stop>start" : "no"));

    // Settled steady, all-off, and one input replayed at two rates.
    private static string Rests(Run steady, Run off, Run startIdle, Run slow, Run fast)
    {
        // Both other frame rates must land within 20% of the 60 fps start peak: with a 5 degree
        // peak, each must be within 1 degree of it.
        bool sameFps = Mathf.Abs(slow.PeakPitch - startIdle.PeakPitch) < startIdle.PeakPitch * 0.2f
            && Mathf.Abs(fast.PeakPitch - startIdle.PeakPitch) < startIdle.PeakPitch * 0.2f;
        return string.Join(" ",
            "steady=" + (steady.EndAbs < Tenth ? "rest" : "moving"),
            "off=" + (off.PeakPitch == 0f && off.LowRoll == 0f && off.PeakHips == 0f
                && off.LowHead == 0f && off.PeakDip == 0f ? "rest" : "moving"),
            "fps=" + (sameFps ? "same" : "differs"));
    }

    // forward, right, left.
    public string BoneAxes()
    {
        _kit ??= ActorKit.Load();
        var body = new CharacterActor { Name = "SwayBody" };
        AddChild(body);
        if (!body.Setup(_kit, "human_average", null, Colors.White, 0f)) return "no body";
        body.BuildTree(_kit.HumanClips, "idle", "run", Array.Empty<string>());
        // One step with nonzero arguments comes before the rest sample is read.
        body.Step(0.1f, 0.1f, false);    // first sample lands pipeline-settled
        var rest = Sample(body);

        string Lean(float pitch, float roll)
        {
            // Applies 0.2 rad of pitch or roll and compares the head point with rest; the axis
            // that moved more decides the word, with +Z read as forward and -X as right.
            var d = SampleWith(body, pitch, roll, 0f, 0f).Head - rest.Head;
            return Mathf.Abs(d.Z) > Mathf.Abs(d.X)
                ? (d.Z > 0 ? "fwd" : "back") : (d.X < 0 ? "right" : "left");
        }
        string leanFwd = Lean(0.2f, 0f), leanRight = Lean(0f, 0.2f);

        var hipsSample = SampleWith(body, 0, 0, 0.4f, 0);
        var headSample = SampleWith(body, 0, 0, 0f, 0.4f);
        // Clearing the sway and stepping once should bring the head back within 1 mm of rest.
        body.SetSway(null);
        body.Step(0f, 0f, false);
        bool restored = Sample(body).Head.DistanceTo(rest.Head) < 1e-3f;
        GD.Print($"BODY SWAY axes hips={Mathf.AngleDifference(rest.HipsYaw, hipsSample.HipsYaw):F3} "
            + $"chest={Mathf.AngleDifference(rest.ChestYaw, hipsSample.ChestYaw):F3} "
            + $"head={Mathf.AngleDifference(rest.HeadYaw, headSample.HeadYaw):F3}");
        return $"lean_fwd={leanFwd} lean_right={leanRight} "
            + $"hips={Turned(rest.HipsYaw, hipsSample.HipsYaw)} "
            + $"chest={Turned(rest.ChestYaw, hipsSample.ChestYaw)} "
            + $"head={Turned(rest.HeadYaw, headSample.HeadYaw)} "
            + $"restored={restored}";

        static string Turned(float from, float to)
        {
            // Differences within ±0.1 rad count as no turn; a positive difference reads as left.
            float d = Mathf.AngleDifference(from, to);
            return d > 0.1f ? "left" : d < -0.1f ? "right" : "none";
        }
    }

    // The feet stay planted while the head drops: the override must
    // land after LegIK resolves.
    public string LegsStart(float dipM)
    {
        // Reuses the kit if BoneAxes already loaded it; the new rig stays in _legs for LegsCheck.
        _kit ??= ActorKit.Load();
        _legs = new CharacterActor { Name = "SwayLegs" };
        AddChild(_legs);
        if (!_legs.Setup(_kit, "human_average", null, Colors.White, 0f)) return "no body";
        _legs.BuildTree(_kit.HumanClips, "idle", "run", Array.Empty<string>());
        _legs.Step(0.1f, 0.1f, false);    // first sample lands pipeline-settled
        _footRest = Feet(_legs);
        _headRest = Bone(_legs, "head");
        _legs.SetSway(new SwayPose(0, 0, 0, 0, 0, dipM));
        _legs.Step(0f, 0f, false);        // dip now renders; check only runs after drawn frames
        var ik = _legs.Skeleton.GetNodeOrNull<SkeletonModifier3D>("LegIK");
        if (ik is null) return "no leg IK";
        // The handler runs after LegIK has modified the skeleton, so the positions it stores
        // already include the IK solve and the dip.
        ik.ModificationProcessed += () =>
        {
            _footSeen = Feet(_legs);
            _headSeen = Bone(_legs, "head");
        };
        return "ok";
    }

    public string LegsCheck(float dipM)
    {
        // Returns early until the LegIK callback has fired at least once after LegsStart.
        if (_legs is null || _footSeen.Length == 0) return "not drawn";
        _legs.Step(0f, 0f, false);
        bool fixedFeet = _footSeen[0].DistanceTo(_footRest[0]) < 0.01f
            && _footSeen[1].DistanceTo(_footRest[1]) < 0.01f;
        // Passes when the head sits dipM lower than rest, within 1 cm.
        bool headDown = Mathf.Abs(_headRest.Y - _headSeen.Y - dipM) < 0.01f;
        return $"feet_held={fixedFeet} head_down={headDown} planted={_legs.FeetPlanted}";
    }

    /// <summary>
    /// Multiplies the skeleton node's world transform by the bone's pose in skeleton space, giving
    /// the bone's position in world space.
    /// </summary>
    private static Vector3 Bone(CharacterActor a, string bone)
        => ((Node3D)a.Skeleton).GlobalTransform * a.Skeleton.GetBoneGlobalPose(a.FindBone(bone)).Origin;

    private static Vector3[] Feet(CharacterActor a)
        => new[] { Bone(a, "foot.L"), Bone(a, "foot.R") };

    /// <summary>
    /// Each call replaces the actor's sway pose and leaves it applied; BoneAxes clears it with
    /// SetSway(null) afterward.
    /// </summary>
    private static BodySample SampleWith(CharacterActor a, float pitch, float roll, float hips, float head)
    {
        a.SetSway(new SwayPose(pitch, roll, hips, head, 0, 0));
        a.Step(0f, 0f, false);
        return Sample(a);
    }

    // The head's height and where each part of the torso is pointing,
    // read as yaw from the line between the thighs, the arms and the
    // head's own side axis.
    private readonly record struct BodySample(Vector3 Head, float HipsYaw, float ChestYaw, float HeadYaw);
    private static BodySample Sample(CharacterActor a)
    {
        // A side vector along +X gives yaw 0 and one along -Z gives +π/2, so yaw grows
        // counterclockwise when seen from above.
        static float Yaw(Vector3 side) => Mathf.Atan2(-side.Z, side.X);
        var skel = a.Skeleton;
        Transform3D World(string bone) => ((Node3D)skel).GlobalTransform * skel.GetBoneGlobalPose(a.FindBone(bone));
        // Left minus right thigh gives a side vector for the hips; the upper arms do the same for
        // the chest.
        var hips = World("thigh.L").Origin - World("thigh.R").Origin;
        var chest = World("upper_arm.L").Origin - World("upper_arm.R").Origin;
        // Offset up the head's own axis, so the height reads the same for
        // a pitch as for a roll.
        var skull = World("head").Origin;
        var up = World("head");
        var head = skull + up.Basis.Y * 0.2f;
        float hipsYaw = Yaw(hips), chestYaw = Yaw(chest);
        up = World("head");
        return new BodySample(head, hipsYaw, chestYaw, Yaw(up.Basis.X));
    }
}
