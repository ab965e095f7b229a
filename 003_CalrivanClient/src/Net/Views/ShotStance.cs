using Godot;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The shot's STANCE and the body's part in it: while the player aims a throwable the hips
/// track the aim, the body turning toward the aim yaw:
/// <list type="bullet">
/// <item>While aiming, the window is open and the aim yaw follows the held aim.</item>
/// <item>Once the draw passes <see cref="TwistDrawS"/> while aiming, the body faces the aim
/// fully; otherwise the moving share lets the body lean back toward travel.</item>
/// <item>Releasing the aim holds the stance open for <see cref="HoldS"/> before it drops.</item>
/// </list>
/// Owner-agnostic: aim state arrives as parameters; the owner calls <see cref="Cancel"/>
/// when the gesture ends another way.
/// </summary>
public sealed class ShotStance
{
    /// <summary>The grace the aim-pose twist stays open after a release.</summary>
    public const float HoldS = 0.5f;

    /// <summary>The twist's per-side clamp.</summary>
    public const float TwistMaxDeg = 45f;

    /// <summary>The aim offset where the twist starts to fade out.</summary>
    public const float ReachDeg = 100f;

    /// <summary>The reach ending arc's width.</summary>
    public const float ReachFadeDeg = 30f;

    /// <summary>The draw time after which the body faces the aim fully.</summary>
    public const float TwistDrawS = 0.3f;

    /// <summary>
    /// Below speed 0.3 the share is 0 and the body faces the aim. From speed 1 up it is 1 and the
    /// body leans fully back toward travel.
    /// </summary>
    private const float StillSpeed = 0.3f;
    private const float MovingSpeed = 1f;
    /// <summary>
    /// The window opens quickly (0.03) and closes more slowly (0.12).
    /// </summary>
    private const float WeightInS = 0.03f;
    private const float WeightOutS = 0.12f;
    private const float ShareS = 0.08f;

    private float _holdS;
    private bool _wasAiming;
    private float _share;

    /// <summary>The aim yaw the window twists toward (the held or last aim).</summary>
    public float AimYaw { get; private set; }

    /// <summary>The window's open weight: 1 through the hold and while aiming.</summary>
    public float Weight { get; private set; }

    /// <summary>True while the window owns the aim pose and the hips.</summary>
    public bool Open => _wasAiming || _holdS > 0f;

    /// <summary>
    /// The frame's hips target: the move yaw while the window is closed, otherwise the aim
    /// yaw eased back toward travel by the moving share.
    /// </summary>
    public float Target(
        bool aiming,
        float? aimYaw,
        float drawS,
        float moveYaw,
        float speed,
        float dt)
    {
        // AimYaw changes only while aiming with a yaw. Otherwise it keeps the last aim for the
        // hold tail.
        switch (aiming, aimYaw is not null)
        {
            case (true, true):
                AimYaw = aimYaw!.Value;
                break;
        }

        // Aiming without a yaw counts as not holding.
        var holding = aiming && aimYaw is not null;
        switch (_wasAiming, holding)
        {
            // The tail arms only on the frame where holding stops.
            case (true, false):
                _holdS = HoldS; // release: the tail arms (aiming interrupts it)
                break;
            case (_, true):
                _holdS = 0f;
                break;
            default:
                // At a dt of 1/60 s, the 0.5 s tail lasts 30 frames.
                _holdS = Mathf.Max(_holdS - dt, 0f);
                break;
        }

        // This must be updated before Weight so that Open reflects this frame.
        _wasAiming = holding;
        // Weight may still sit above 0 after the window closes; Twist relies on that for its
        // fade-out.
        Weight = Mathf.Lerp(Weight, Open ? 1f : 0f, ViewMath.DampSeconds(
            Open ? WeightInS : WeightOutS, dt));
        if (!Open)
        {
            return moveYaw;
        }

        // Once the draw reaches 0.3 s while holding, the share target drops to 0.
        var twistwise = holding && drawS >= TwistDrawS; // ignition + lag
        var currentShare = Mathf.SmoothStep(StillSpeed, MovingSpeed, speed);
        var share = twistwise ? 0f : currentShare;
        _share = Mathf.Lerp(_share, share, ViewMath.DampSeconds(ShareS, dt));

        // With travel at 0° and aim at 90°, the twist caps at 45°. A share of 1 then yields 45°,
        // and a share of 0 yields 90°.
        return AimYaw - (TwistFor(moveYaw, AimYaw) * _share);
    }

    /// <summary>The gesture ended by another means: drop the window (no hold tail).</summary>
    public void Cancel()
    {
        // Weight and AimYaw are left alone, so Target still eases the weight down afterwards.
        _holdS = 0f;
        _wasAiming = false;
        _share = 0f;
    }

    /// <summary>
    /// The view's render twist for this frame: the split against the body's current yaw,
    /// eased by the open weight so the pair hands back and forth without a seam.
    /// </summary>
    public float Twist(float bodyYaw)
    {
        // Below 0.001 the weight contributes nothing visible, so it returns exactly 0.
        return Weight <= 0.001f ? 0f : TwistFor(bodyYaw, AimYaw) * Weight;
    }

    /// <summary>
    /// The aim stance's body turn (relative to <paramref name="fromYaw"/>): chase the aim,
    /// capped at <see cref="TwistMaxDeg"/>, fading out over <see cref="ReachFadeDeg"/> past
    /// <see cref="ReachDeg"/>.
    /// </summary>
    public static float TwistFor(float fromYaw, float aimYaw)
    {
        // This is the signed shortest turn, within -180°..180° after conversion.
        var offDeg = Mathf.RadToDeg(Mathf.AngleDifference(fromYaw, aimYaw));
        // Fade is 1 up to 100° off and 0 from 130°. At 115° off it is 0.5, so the twist is 45° ×
        // 0.5 = 22.5°.
        var fade = 1f - Mathf.SmoothStep(ReachDeg, ReachDeg + ReachFadeDeg, Mathf.Abs(offDeg));
        return Mathf.DegToRad(Mathf.Clamp(offDeg, -TwistMaxDeg, TwistMaxDeg) * fade);
    }
}
