using System;
using Godot;
using GVector2 = Godot.Vector2;

namespace Calrivan.Client.WorldRendering.Camera;

/// <summary>
/// The gameplay camera: a pose derived from a <see cref="CameraFraming"/>, eased toward the followed
/// focus so it neither trembles with the focus's motion nor snaps to the server's ticks. The
/// authored seams live in <see cref="CameraFraming"/>.
/// </summary>
public partial class FollowCameraRig : Camera3D
{
    /// <summary>
    /// Godot creates nodes through a parameterless constructor, so this one presents the game
    /// framing.
    /// </summary>
    public FollowCameraRig() : this(CameraFraming.Game) { }

    private CameraFraming _framing = CameraFraming.Game;

    /// <summary>Smoothing time of the ease toward the followed focus.</summary>
    public float SmoothingSeconds { get; set; } = 0.12f;

    private readonly AimLead _lead = new AimLead();

    /// <summary>A rig presenting <paramref name="framing"/>, aimed at the framing's target.</summary>
    public FollowCameraRig(CameraFraming framing)
    {
        Name = "FollowCameraRig";
        Near = 0.1f;
        Far = 150f;
        // Assigning through the property rather than the field also sets the projection, aspect,
        // FOV and size, and clears any zoom offset.
        Framing = framing ?? throw new ArgumentNullException(nameof(framing));
        _target = framing.Target;
    }

    /// <summary>A focus that jumps farther than this between ticks is a cut, not a move.</summary>
    public const float CutMetres = 10f;

    /// <summary>How much wider, in metres, the framing grows at full pull.</summary>
    public const float DownExtraSize = 3f;

    /// <summary>How far round the X axis the camera tilts at full pull — down at the ground.</summary>
    public const float DownExtraPitchDegrees = 12f;

    /// <summary>Reaching for the ground is deliberate, so it eases over this many seconds.</summary>
    public const float DownPullSeconds = 1.6f;

    /// <summary>Coming back up after the button lets go is quick.</summary>
    public const float UpReturnSeconds = 0.25f;

    /// <summary>Smoothing time of the zoom offset's ease toward its goal.</summary>
    public const float ZoomSeconds = 0.15f;

    /// <summary>
    /// The framing this rig presents. Assigning one resets the zoom offset to the framing's own
    /// <see cref="CameraFraming.Size"/>, so a zoom never carries over into another framing.
    /// </summary>
    public CameraFraming Framing
    {
        get => _framing;
        set
        {
            _framing = value ?? throw new ArgumentNullException(nameof(value));
            // Ortho has no focal length to fan to, so its framings omit FovDegrees and keep their sizes.
            Projection = value.FovDegrees == null ? ProjectionType.Orthogonal : ProjectionType.Perspective;
            // Size and FOV measure the vertical extent, which matches the vertical fit that
            // DistanceFor is expected to use.
            KeepAspect = KeepAspectEnum.Height;
            if (value.FovDegrees is float fov) Fov = fov;
            Size = (float)value.Size;
            // A null offset makes ZoomM read the framing's own Size, and a null goal lets StepZoom
            // stay idle.
            _zoomM = _zoomGoalM = null;
        }
    }

    /// <summary>
    /// Switch to the named framing without losing the rig's aim; returns whether the name was one.
    /// </summary>
    public bool UseFraming(string name)
    {
        var framing = CameraFraming.Named(name);
        if (framing == null) return false;
        // The named framing's own target would re-aim the camera, so the current aim is copied in.
        Framing = framing with { Target = _target };
        return true;
    }

    /// <summary>Point the camera somewhere and hold it there until something aims again.</summary>
    public void Aim(Vector3 target)
    {
        _target = target;
        // Posing now shows the new aim even when no Follow drives _Process.
        Pose();
    }

    /// <summary>Where the followed focus is standing; null until someone is to be followed.</summary>
    public Func<Vector3>? Follow { get; set; }

    /// <summary>Where the camera aims, after easing toward the focus.</summary>
    public Vector3 Target => _target;
    private Vector3 _target;

    /// <summary>Whether the overview button is held this tick.</summary>
    public Func<bool>? Down { get; set; }

    /// <summary>Readable so a test drives the real rig rather than restating its arithmetic.</summary>
    public float Pull => _pull;
    private float _pull;

    /// <summary>The held camera-offset input — given the offset in metres, returns the offset to ease
    /// toward (usually stepped and clamped by <see cref="CameraLens.PadZoomM"/>); null is a fixed
    /// camera.</summary>
    public Func<float, float>? ZoomInput { get; set; }

    /// <summary>The offset in effect — eased toward the goal <see cref="ZoomInput"/> reports.</summary>
    public float ZoomM => _zoomM ?? Framing.Size;

    /// <summary>
    /// Cut the camera offset to a size outright (no ease), kept inside the zoom bounds. A framing
    /// without <see cref="CameraFraming.FovDegrees"/> keeps its authored size.
    /// </summary>
    public void SetZoom(float sizeM)
    {
        if (Framing.FovDegrees == null) return;
        _zoomGoalM = _zoomM = CameraLens.ClampZoomM(sizeM);
        Pose();
    }

    // The zoom offset in effect and the goal it eases toward; null while the framing's own size holds.
    private float? _zoomM;

    private float? _zoomGoalM;

    public override void _Ready() => Pose();

    public override void _Process(double delta)
    {
        // Zoom steps first so the pose below uses this frame's offset.
        StepZoom((float)delta);
        if (Follow == null)
        {
            // Without a focus, only an easing zoom can change the pose, so an untouched rig is not
            // re-posed every frame.
            if (_zoomM != null) Pose();
            return;
        }
        var follow = Follow();
        // For example, a 12 m teleport snaps the target instead of gliding across the map.
        bool cut = _target.DistanceTo(follow) > CutMetres;
        _target = cut ? follow : Ease(_target, follow, (float)delta, SmoothingSeconds);
        StepLead(follow, (float)delta, cut);
        double goal = Down?.Invoke() == true ? 1D : 0D;
        // A cut snaps the pull straight to its goal. Otherwise the pull eases over 1.6 s going
        // down but only 0.25 s coming back.
        _pull = cut ? (float)goal : Ease(_pull, (float)goal, (float)delta, goal > _pull ? DownPullSeconds : UpReturnSeconds);
        Pose();
    }

    /// <summary>The held seam's offset, eased toward its goal by the steady rate every ease here
    /// uses; a resting offset with nothing to ease is simply the framing's size.</summary>
    private void StepZoom(float deltaSeconds)
    {
        if (ZoomInput == null || Framing.FovDegrees == null) return;
        // The input is fed the goal, not the eased offset, so repeated steps chain from where the
        // zoom is heading rather than from where it is mid-ease.
        float goal = (float)ZoomInput(_zoomGoalM ?? Framing.Size);
        // While nothing has moved the zoom, the offset stays null and tracks the framing's size.
        if (_zoomGoalM == null && goal == Framing.Size) return;
        _zoomGoalM = goal;
        _zoomM = Ease(ZoomM, goal, deltaSeconds, ZoomSeconds);
    }

    /// <summary>Holds the framing's view angle across offsets; without a FOV the axial tilt is zero,
    /// which is the authored ortho elevation.</summary>
    private void Pose()
    {
        // The pitch is measured against the framing's own size, so resting at that size adds none.
        // For example, a zoom of 10 against a size of 13 gives -5 - 0 = -5°, a lower gaze.
        var zoomPitchDegrees = _zoomM is { } zoomM
            ? CameraLens.ZoomPitchOffsetDegrees(zoomM) - CameraLens.ZoomPitchOffsetDegrees(Framing.Size)
            : 0f;
        // For example, a 13 m offset at full pull frames 13 + 3 × 1 = 16 m.
        float size = ZoomM + DownExtraSize * _pull;
        Size = size;
        // Negated because a positive X rotation tips a Godot camera up, while these pitches are
        // angles down.
        RotationDegrees = new Vector3((float)-(Framing.PitchDegrees + zoomPitchDegrees + DownExtraPitchDegrees * _pull), (float)Framing.YawDegrees, 0);
        // This must follow the rotation: Basis.Z is the camera's back axis, so the camera backs
        // off along its new facing.
        Position = _target + Lead + Transform.Basis.Z * (float)Framing.DistanceFor(size);
    }

    /// <summary>
    /// Eases <c>from</c> toward <c>to</c> over one frame: no smoothing jumps straight to <c>to</c>, and a
    /// non-positive frame stays at <c>from</c>. A static method so it can be verified without an engine.
    /// </summary>
    public static Vector3 Ease(Vector3 from, Vector3 to, float deltaSeconds, float smoothingSeconds)
    {
        // Zero smoothing wins over a zero frame, so it still jumps to the target.
        if (smoothingSeconds <= 0 || deltaSeconds <= 0) return smoothingSeconds <= 0 ? to : from;
        return from.Lerp(to, Damp.Seconds(smoothingSeconds, deltaSeconds));
    }

    /// <summary>Scalar twin of <see cref="Ease(Vector3,Vector3,float,float)"/> — the zoom quantity.</summary>
    public static float Ease(float from, float to, float deltaSeconds, float smoothingSeconds)
    {
        if (smoothingSeconds <= 0 || deltaSeconds <= 0) return smoothingSeconds <= 0 ? to : from;
        return from + (to - from) * Damp.Seconds(smoothingSeconds, deltaSeconds);
    }

    /// <summary>The reader's lead setting; null reads as off.</summary>
    public Func<CameraLead>? LeadLevel { get; set; }

    /// <summary>The aim the lead glances along, in simulation metres; null is no aim.</summary>
    public Func<System.Numerics.Vector2?>? LeadAim { get; set; }

    /// <summary>An aim with the camera's current lead taken back out.</summary>
    public System.Numerics.Vector2 Unled(System.Numerics.Vector2 aimM) => _lead.Unled(aimM);

    /// <summary>The camera's current lead, on the ground plane.</summary>
    public Vector3 Lead => new Vector3(_lead.LeadM.X, 0f, _lead.LeadM.Y);

    /// <summary>Passed to <see cref="OverrideLead"/> to follow the setting again.</summary>
    public const int LeadFromSetting = -1;

    private CameraLead? _leadOverride;

    private Vector3 _lastFollow;

    /// <summary>Force a lead level (a <see cref="CameraLead"/>'s number), or pass
    /// <see cref="LeadFromSetting"/> to drop the override.</summary>
    public void OverrideLead(int level)
    {
        // LeadFromSetting drops the override. Any other number is taken as a level without a
        // check.
        _leadOverride = level == LeadFromSetting ? null : (CameraLead)level;
    }

    /// <summary>Steps the lead at the level in force, moving-or-not from the focus's horizontal speed;
    /// a cut drops the lead.</summary>
    private void StepLead(Vector3 follow, float deltaSeconds, bool cut)
    {
        var level = _leadOverride ?? LeadLevel?.Invoke() ?? CameraLead.Off;
        // A zero frame would divide by zero in the speed below. The follow point is still recorded
        // so the next frame's speed starts from here.
        if (cut || deltaSeconds <= 0f)
        {
            if (cut) _lead.Reset();
            _lastFollow = follow;
            return;
        }
        var moved = follow - _lastFollow;
        _lastFollow = follow;
        // Only horizontal travel counts, so jumping or climbing doesn't read as moving. For
        // example, 0.05 m in 0.016 s is about 3.1 m/s.
        float speedMps = new GVector2(moved.X, moved.Z).Length() / deltaSeconds;
        // At Off, the aim is withheld, so the lead eases back to zero.
        _lead.Step(level != CameraLead.Off ? LeadAim?.Invoke() : null, level, speedMps, deltaSeconds);
    }
}

/// <summary>
/// The camera's lead: a glance ahead along the aim, eased on its own timer like every ease here.
/// </summary>
public sealed class AimLead
{
    /// <summary>The lead cap at the full setting.</summary>
    public const float FullMaxM = 3f;

    /// <summary>
    /// The lead cap at the light setting, half the full cap.
    /// </summary>
    public const float LightMaxM = 1.5f;

    /// <summary>Aim travel within which the lead stays zero — jitter and tiny corrections don't count.</summary>
    public const float DeadM = 1f;

    /// <summary>Time constant of the camera's ease toward its lead goal.</summary>
    public const float EaseSeconds = 0.2f;

    /// <summary>Body speed above which the body counts as moving.</summary>
    public const float MovingMps = 1f;

    /// <summary>How long a reversing goal is held off before the lead follows it.</summary>
    public const float ReversalHoldSeconds = 0.15f;

    /// <summary>How much of its max the lead holds while the body is moving.</summary>
    public const float MovingShare = 0.5f;

    /// <summary>Aim length, in metres, at which the lead reaches its full share.</summary>
    public const float FullAtM = 5f;

    private System.Numerics.Vector2 _goalM;

    private float _reversedSeconds;

    /// <summary>Where the lead stands now, in simulation metres.</summary>
    public System.Numerics.Vector2 LeadM { get; private set; }

    /// <summary>A stick deflection as an aim in metres: a full deflection reaches five metres.</summary>
    public static System.Numerics.Vector2 StickAimM(System.Numerics.Vector2 deflection) => deflection * 5f;

    /// <summary>An aim with the current lead taken back out.</summary>
    public System.Numerics.Vector2 Unled(System.Numerics.Vector2 aimM) => aimM - LeadM;

    /// <summary>What the lead setting reads as while the overview window is open: off. Closed, the
    /// setting holds. Applied at the read, so the setting itself stays as the reader left it.</summary>
    public static CameraLead Applied(CameraLead setting, bool windowOpen)
        => windowOpen ? CameraLead.Off : setting;

    /// <summary>The lead cap a level sets; Off sets none.</summary>
    public static float MaxM(CameraLead level) => level switch
    {
        CameraLead.Light => LightMaxM,
        CameraLead.Full => FullMaxM,
        _ => 0F,
    };

    /// <summary>
    /// The lead goal, in simulation metres: <paramref name="aimM"/>'s direction at
    /// <paramref name="maxM"/>, scaled by how long the aim is (dead at ≤ <see cref="DeadM"/>,
    /// full by <see cref="FullAtM"/>) and by <see cref="MovingShare"/> while moving. No aim target is
    /// a zero goal; so is a non-positive cap — the Off setting.
    /// </summary>
    public static System.Numerics.Vector2 GoalM(System.Nullable<System.Numerics.Vector2> aimM, float maxM, bool moving)
    {
        if (aimM is not { } aim || maxM <= 0F) return System.Numerics.Vector2.Zero;
        float m = aim.Length();
        // An aim within DeadM returns before the division below, so a zero-length aim never
        // divides by zero.
        if (m <= DeadM) return System.Numerics.Vector2.Zero;
        // For example, a 3 m aim at the full setting gives share (3 − 1) / 4 = 0.5, a 1.5 m goal;
        // while moving it is 0.25, a 0.75 m goal.
        float share = Math.Clamp((m - DeadM) / (FullAtM - DeadM), 0F, 1F) * (moving ? MovingShare : 1F);
        return aim / m * (maxM * share);
    }

    /// <summary>The smoothed camera lead, in simulation metres. Each tick moves toward the goal by an
    /// exponential ease with time constant <see cref="EaseSeconds"/>. A reversing goal is held until
    /// the reversal outlasts <see cref="ReversalHoldSeconds"/>, so small corrections don't hunt the
    /// lead. No aim target drives the same smooth return to a zero lead. Not reentrant.
    /// </summary>
    public System.Numerics.Vector2 Step(
        System.Nullable<System.Numerics.Vector2> aimM, CameraLead level, float bodySpeedMps, float dtSeconds)
    {
        // A zero frame leaves the lead and the reversal timer untouched.
        if (dtSeconds <= 0F) return LeadM;
        // The comparison is strict: exactly 1 m/s is not moving.
        var goal = GoalM(aimM, MaxM(level), MovingMps < bodySpeedMps);
        // A negative dot means the goal turned more than 90° from the last one. A zero goal has a
        // zero dot, so letting go of the aim eases back without the hold.
        if (System.Numerics.Vector2.Dot(goal, _goalM) < 0F)
        {
            _reversedSeconds += dtSeconds;
            if (_reversedSeconds < ReversalHoldSeconds) goal = _goalM; // hold: noise, not pull
            else _reversedSeconds = 0F;
        }
        else _reversedSeconds = 0F;
        _goalM = goal;
        // For example, a 16 ms frame moves 1 − e^(−0.08), about 7.7%, of the remaining gap.
        LeadM += (goal - LeadM) * (1F - MathF.Exp(-dtSeconds / EaseSeconds));
        return LeadM;
    }

    /// <summary>Drop the lead and the goal behind it (a cut): the goal is reset too, so a later step
    /// doesn't resume easing toward a stale goal.</summary>
    public void Reset()
    {
        LeadM = _goalM = System.Numerics.Vector2.Zero;
        _reversedSeconds = 0F;
    }
}
