using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Body sway and the hip/head look-twist in bone space.
/// Pitch and roll come from acceleration measured in the body's own frame
/// and ease through a damped spring, so a halt rebounds rather than
/// snaps; the hips twist in against the upper body with a lazy lag; the
/// head leads the body on its own turning speed inside its twist limit.
/// </summary>
public sealed class BodySway
{
    /// <summary>The tuning numbers. <see cref="Default"/> is the shipped
    /// tuning.</summary>
    public readonly record struct Tune(
        float LeanPerAccel, float MaxLeanRad, float SpringHz, float Damping,
        float TwistLagS, float MaxTwistRad, float HeadLeadS, float MaxHeadRad,
        float DipFromAccel, float DipPerAccel, float MaxDipM)
    {
        public static readonly Tune Default = new(
            LeanPerAccel: 0.005f, MaxLeanRad: Mathf.DegToRad(12f),
            SpringHz: 2.5f, Damping: 0.4f,
            TwistLagS: 0.07f, MaxTwistRad: Mathf.DegToRad(30f),
            HeadLeadS: 0.05f, MaxHeadRad: Mathf.DegToRad(18f),
            DipFromAccel: 20f, DipPerAccel: 0.004f, MaxDipM: 0.1f);
    }

    private const float VelSmoothS = 0.05f;
    private const float YawRateSmoothS = 0.04f;
    private const float MaxSubstepS = 1f / 240f;
    // How much of lateral and forward acceleration counts as plant-foot
    // load; braking counts in full.
    private const float CutShare = 0.5f;
    private const float PushShare = 0.25f;
    private const float MovingSq = 0.25f; // (0.5 m/s) squared — the moving verdict

    // The loss-of-lift dip: its own spring, underdamped by design.
    private const float DipHz = 3f;
    private const float DipDamping = 0.85f;
    private float _dipVel;
    // Frame gaps above this reset the springs instead of stepping through
    // them.
    private const float MaxFrameS = 0.25f;

    private bool _placed;
    private Vector2 _vel;
    private float _lastYaw, _yawRate, _hipsYaw;
    private float _pitchVel, _rollVel;

    /// <summary>The bone-space pose the sway yields.</summary>
    public SwayPose Pose => new(
        Pitch, Roll, HipsTwist, HeadTwist, 0f, Dip, false);

    public float Pitch { get; private set; }
    public float Roll { get; private set; }
    public float HipsTwist { get; private set; }
    public float HeadTwist { get; private set; }

    /// <summary>The peak plant-foot load seen so far.</summary>
    public float PeakAccel { get; private set; }

    /// <summary>The loss-of-lift dip in metres, never negative: the dip
    /// spring's output.</summary>
    public float Dip { get; private set; }

    /// <summary>One sway step.</summary>
    public void Step(float yaw, Vector2 vel, float dt, float lean, float twist, in Tune t)
    {
        // The first step and any gap over 0.25 s only re-place the body. The springs take no step
        // from a stale velocity.
        if (!_placed || dt > MaxFrameS)
        {
            Reset(yaw, vel);
            return;
        }
        // This check sits after placement so a zero or negative dt never divides below.
        if (dt <= 0f) return;
        Vector2 v = _vel.Lerp(vel, ViewMath.DampSeconds(VelSmoothS, dt));
        // Acceleration is taken from the change in smoothed velocity, before _vel advances.
        Vector2 rawAccel = (v - _vel) / dt;
        _vel = v;
        float sy = Mathf.Sin(yaw), cy = Mathf.Cos(yaw);
        float longAccel = -rawAccel.X * cy + rawAccel.Y * sy;
        // Pitch takes the acceleration along (sin yaw, cos yaw), and roll takes the component
        // across it. With 0.005 rad per m/s², the 12° cap (0.209 rad) is reached near 42 m/s².
        float pitchTarget = Mathf.Clamp((rawAccel.X * sy + rawAccel.Y * cy) * t.LeanPerAccel,
            -t.MaxLeanRad, t.MaxLeanRad) * lean;
        float rollTarget = Mathf.Clamp(longAccel * t.LeanPerAccel, -t.MaxLeanRad, t.MaxLeanRad) * lean;
        // Plant-foot load drives the dip spring.
        float plant = PlantAccel(_vel - rawAccel * dt, rawAccel);
        // With the default tuning, the dip starts above 20 m/s² and reaches its 0.1 m cap at 45
        // m/s².
        float dipTarget = Mathf.Clamp((plant - t.DipFromAccel) * t.DipPerAccel, 0f, t.MaxDipM) * lean;
        PeakAccel = Mathf.Max(PeakAccel, plant);
        float w = Mathf.Tau * t.SpringHz;
        const float dipW = Mathf.Tau * DipHz;
        // Sub-step the springs so a long frame stays stable.
        int substeps = Mathf.CeilToInt(dt / MaxSubstepS);
        float subDt = dt / substeps;
        float p = Pitch, r = Roll, d = Dip;
        for (int i = 0; i < substeps; i++)
        {
            Spring(ref p, ref _pitchVel, pitchTarget, w, t.Damping, subDt);
            Spring(ref r, ref _rollVel, rollTarget, w, t.Damping, subDt);
            Spring(ref d, ref _dipVel, dipTarget, dipW, DipDamping, subDt);
        }
        Pitch = p;
        Roll = r;
        // The clamped value is also the next step's starting point. The spring's velocity carries
        // on unclamped.
        Dip = Mathf.Max(d, 0f);
        // AngleDifference wraps the angle, so crossing ±π gives no rate spike.
        float angVel = Mathf.AngleDifference(_lastYaw, yaw) / dt;
        _yawRate = Mathf.Lerp(_yawRate, angVel, ViewMath.DampSeconds(YawRateSmoothS, dt));
        _lastYaw = yaw;
        _hipsYaw = Mathf.LerpAngle(_hipsYaw, yaw, ViewMath.DampSeconds(t.TwistLagS, dt));
        float comp = Mathf.Clamp(Mathf.AngleDifference(yaw, _hipsYaw),
            -t.MaxTwistRad, t.MaxTwistRad);
        _hipsYaw = yaw + comp; // snap the lazy hips back inside the cap
        if (twist <= 0f) _hipsYaw = yaw; // no live look intent: full turns
        HipsTwist = comp * twist;
        // With the default tuning, 3 rad/s of turn leads the head by 0.15 rad. The 18° cap (0.314
        // rad) is reached near 6.3 rad/s.
        HeadTwist = Mathf.Clamp(_yawRate * t.HeadLeadS, -t.MaxHeadRad, t.MaxHeadRad) * twist;
    }

    /// <summary>Drop the springs so the next step starts from a rigid
    /// body.</summary>
    public void Reset(float yaw, Vector2 vel)
    {
        _placed = true;
        _vel = vel;
        _lastYaw = yaw;
        _hipsYaw = yaw;
        _yawRate = 0f;
        _pitchVel = 0f;
        _rollVel = 0f;
        _dipVel = 0f;
        Dip = 0f;
        Pitch = 0f;
        Roll = 0f;
        HipsTwist = 0f;
        HeadTwist = 0f;
    }

    /// <summary>Plant-foot load from the ground-plane acceleration, in m/s²:
    /// braking in full, the cut across travel at half and the push along it
    /// at a quarter. Standing still it is a quarter of the whole.</summary>
    private static float PlantAccel(Vector2 vel, Vector2 accel)
    {
        // Below 0.5 m/s there is no reliable heading, so the whole magnitude counts at the push
        // share.
        if (vel.LengthSquared() < MovingSq) return accel.Length() * PushShare;
        Vector2 fwd = vel.Normalized();
        float along = accel.Dot(fwd), across = Mathf.Abs(accel.Cross(fwd));
        // For example, braking at 10 m/s² gives 10, a 10 m/s² cut gives 5, and a 10 m/s² push
        // gives 2.5.
        return Mathf.Max(-along, 0f) + across * CutShare + Mathf.Max(along, 0f) * PushShare;
    }

    /// <summary>One semi-implicit Euler step of a damped spring over the
    /// sub-step <paramref name="h"/>; <see cref="Step"/> splits its dt into
    /// sub-steps of at most 1/240 s.</summary>
    private static void Spring(ref float x, ref float v, float target, float omega, float damping, float h)
    {
        // Velocity is updated first and position then uses the new velocity. This semi-implicit
        // order is what keeps the spring stable at these sub-step sizes.
        v += (omega * omega * (target - x) - 2f * damping * omega * v) * h;
        x += v * h;
    }
}
