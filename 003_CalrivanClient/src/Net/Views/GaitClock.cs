using Godot;
using Calrivan.ClientCore;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The cosmetic stride-phase integrator, in one place: a velocity estimate differenced off the
/// sampled ground point and one phase integrator — a second copy is a second clock to
/// reconcile (D01).
/// </summary>
/// <remarks>
/// The caller supplies where the body stands and faces at a time (the sampler) and which blend
/// the stride applies (`show`). With no ground sampled, the returned phase is the standing share.
/// </remarks>
public sealed class GaitClock
{
    /// <summary>
    /// One integration step: the phase tick. 20ms is 50Hz.
    /// </summary>
    public const int StepMs = 20;

    /// <summary>
    /// A longer gap re-places the clock instead of replaying more than 50 steps.
    /// </summary>
    const long MaxGapMs = 1000;

    /// <summary>A loco blend at or below this is standing-still jitter: the stride sits at
    /// the standing share, though the phase ticks and the speed filter keep running.</summary>
    const float StandingShown = .001f;

    readonly float _smoothing;
    bool _placed;
    Vector2 _ground;
    Vector2 _vel;
    float _speed;
    float _stride;
    float _rate;

    /// The filtered speed the phase last ticked with (for probes and blends).
    public float Speed => _speed;

    /// The loco mix the phase last ticked with. D01 cosmetic.
    public DirectionalLoco.Mix Mix { get; private set; }
    long _tickMs = long.MinValue;

    /// <summary>
    /// The smoothing factor is computed once, for a single 20 ms step.
    /// </summary>
    public GaitClock(float speedSmoothingS) { _smoothing = ViewMath.DampSeconds(speedSmoothingS, StepMs * 1e-3f); }

    /// <summary>The stride phase shown while standing, and where a placed stride starts.</summary>
    public float StandShare { get; set; }

    public float Advance(long nowMs, Show show, DirectionalLoco loco, Sampler sample)
    {
        // Snaps to the tick at or before now. Example: 1234 ms gives 1220.
        var tickMs = Cosmetic.FloorDiv(nowMs, StepMs) * StepMs;
        if (!_placed || tickMs - _tickMs > MaxGapMs)
            Place(tickMs, sample);
        // With no ground at placement, show the standing share and try again next call.
        if (!_placed) return StandShare;
        // Stops at the first tick without ground. _tickMs stays on the last sampled tick, so later
        // calls resume from there.
        for (var t = _tickMs + StepMs; t <= tickMs && Step(t, show, loco, sample); t += StepMs) { }
        // Extrapolates the time since the last tick at the last rate, without changing state.
        return nowMs > _tickMs
            ? Mathf.PosMod(_stride + (nowMs - _tickMs) / 1000f * _rate, 1f)
            : _stride;
    }

    public void Reset() { _placed = false; }

    void Place(long tickMs, Sampler sample)
    {
        _tickMs = tickMs;
        _placed = sample(tickMs, out _ground, out _);
        _vel = Vector2.Zero;
        _speed = 0f;
        _stride = StandShare;
        _rate = 0f;
    }

    // False when the path has no ground here: the velocity doesn't update.
    bool Step(long t, Show show, DirectionalLoco loco, Sampler sample)
    {
        if (!sample(t, out var ground, out var yaw)) return false;
        // Difference over 0.02 s. Example: 0.1 m moved gives 5 m/s.
        var pred = (ground - _ground) / (StepMs * 1e-3f);
        _ground = ground;
        _tickMs = t;
        _speed = Mathf.Lerp(_speed, pred.Length(), _smoothing);
        _vel = _vel.Lerp(pred, _smoothing);
        var (sin, cos) = (Mathf.Sin(yaw), Mathf.Cos(yaw));
        // Rotates the world velocity by the yaw into the facing frame that MixOf reads.
        var local = new Vector2(-_vel.X * cos + _vel.Y * sin, _vel.X * sin + _vel.Y * cos);
        var blend = show switch
        {
            Show.Loco => PlayerView.LocoBlend(_speed),
            Show.Legs => DirectionalLoco.LegsFor(_speed),
            _ => 0f,
        };
        Mix = loco.MixOf(local, _speed);
        var phaseRate = blend * Mix.StrideRate;
        // Mix and speed are still updated, but the phase is held at the standing share.
        if (blend <= StandingShown)
        {
            _stride = StandShare;
            _rate = 0f;
            return true;
        }
        // Trapezoid step. Example: rate rising from 1 to 2 strides/s advances the phase by 0.03.
        _stride = Mathf.PosMod(_stride + StepMs * 1e-3f * (_rate + phaseRate) / 2f, 1f);
        _rate = phaseRate;
        return true;
    }

    /// The ground point (XZ, metres) and facing yaw (radians) at a time; false when there is none.
    public delegate bool Sampler(long atMs, out Vector2 ground, out float facingYaw);

    /// Which gate the stride's blends apply: the moving loco mix, the leg layer alone,
    /// or none — a plain stride that advances but blends nothing.
    public enum Show { Loco, Legs, None }
}
