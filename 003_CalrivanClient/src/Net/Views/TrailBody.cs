using System;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>Follows a long run's travel so its body can be aimed along the path it has walked, not only along its heading.</summary>
public sealed class TrailBody
{
    /// <summary>Half-lengths below this are treated as zero: such a body is too short to trail.</summary>
    public const float MinHalfLengthM = 0.1f;

    /// <summary>The most <see cref="Bend"/> reports either way, in degrees.</summary>
    public const float MaxBendDeg = 20f;

    /// <summary>The most <see cref="Toward"/> turns the heading toward the trail, in degrees.</summary>
    public const float MaxTrailDeg = 10f;

    /// <summary>Moves shorter than this are ignored, so the travel direction is not read off the rounding of consecutive positions.</summary>
    private const float MinStepM = 0.002f;

    private float _x;
    private float _z;
    private bool _placed;

    public TrailBody(float halfLengthM)
    {
        // Negative lengths also become 0. That turns Long off, zeroes Bend and drops the offset in
        // Follow.
        HalfLengthM = halfLengthM < MinHalfLengthM ? 0f : halfLengthM;
    }

    /// <summary>Half the body's span, in metres (<c>0</c> for a body too short to trail).</summary>
    public float HalfLengthM { get; }

    /// <summary>Whether this body is long enough to trail.</summary>
    public bool Long => HalfLengthM > 0f;

    /// <summary>Direction of the last recorded move, in radians. <c>0</c> until two distinct positions are seen.</summary>
    public float TravelYaw { get; private set; }

    /// <summary>Records the run's position and returns the yaw from the previous recorded position to a point half the body's length ahead along <paramref name="yaw"/>. The first position, and any move shorter than <see cref="MinStepM"/>, give <paramref name="yaw"/> back unchanged.</summary>
    public float Follow(float x, float z, float yaw)
    {
        float dx = x - _x;
        float dz = z - _z;
        // A short move leaves the stored position alone, so slow travel builds up over frames
        // until it passes MinStepM.
        if (_placed && dx * dx + dz * dz < MinStepM * MinStepM)
            return yaw;
        bool first = !_placed;
        _x = x;
        _z = z;
        _placed = true;
        // First position: there is nothing to measure travel from yet.
        if (first)
            return yaw;
        // Yaw runs from +Z toward +X, matching the Sin/Cos offset below.
        TravelYaw = MathF.Atan2(dx, dz);
        // Aims from the previous position at a point half a length ahead of the current one.
        // Example: yaw 0, half length 1 and a 0.1 m step along X give atan2(0.1, 1), about 5.7°.
        // With HalfLengthM 0 this equals TravelYaw.
        float lx = dx + MathF.Sin(yaw) * HalfLengthM;
        float lz = dz + MathF.Cos(yaw) * HalfLengthM;
        return MathF.Atan2(lx, lz);
    }

    /// <summary>The heading turned toward <paramref name="trailYaw"/> by at most <see cref="MaxTrailDeg"/>.</summary>
    public static float Toward(float headingYaw, float trailYaw)
    {
        return headingYaw + Math.Clamp(AngleDifference(headingYaw, trailYaw), -MaxTrailDeg * MathF.PI / 180f, MaxTrailDeg * MathF.PI / 180f);
    }

    /// <summary>Forgets where the body has been, so the next position is recorded afresh before any distance is read.</summary>
    public void Reset()
    {
        // TravelYaw is kept; only the next Follow skips measuring.
        _placed = false;
    }

    /// <summary>How far (degrees) the travel direction is turned off <paramref name="yaw"/>, clamped to <see cref="MaxBendDeg"/>. Zero for a body too short to trail.</summary>
    public float Bend(float yaw)
    {
        return !Long ? 0f : Math.Clamp(AngleDifference(yaw, TravelYaw) * (180f / MathF.PI), -MaxBendDeg, MaxBendDeg);
    }

    /// <summary>The short way from <paramref name="from"/> to <paramref name="to"/>, in <c>(-π, π]</c>.</summary>
    public static float AngleDifference(float from, float to)
    {
        // % keeps the dividend's sign, so d lies in (-τ, τ) and one fold brings it into (-π, π].
        // Example: from 0.1 to 6.2 gives 6.1, which folds to about -0.18.
        float d = (to - from) % Mathf.Tau;
        if (d > MathF.PI)
            d -= Mathf.Tau;
        else if (d <= -MathF.PI)
            d += Mathf.Tau;
        return d;
    }
}
