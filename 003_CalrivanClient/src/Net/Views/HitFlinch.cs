using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>React to being struck: a short tilt of the victim's model away from the blow, plus a
/// small shift.
///
/// One pose, not a state: each frame the pose is re-derived from the measured rest. A second blow
/// while it plays restarts it, taking the new blow's direction and depth unless it is weaker than
/// what is still showing.</summary>
public sealed class HitFlinch
{
    /// <summary>
    /// Captured on the first blow only, before any tilt is applied; every later pose is rebuilt
    /// from it.
    /// </summary>
    Transform3D _rest;
    bool _haveRest;
    Vector3 _axis = Vector3.Right;
    Vector3 _push;
    float _tiltRad;
    /// <summary>
    /// Negative means idle.
    /// </summary>
    float _t = -1.0f;

    /// <summary>How many blows have reacted.</summary>
    public int Count { get; private set; }

    /// <summary>How far the flinch currently is, 0 to 1.</summary>
    public float Weight { get; private set; }

    /// <summary>Start or replace the reaction: a rotation about a horizontal axis to the side, plus a
    /// short body shift away from the blow.</summary>
    public void Start(CharacterActor actor, Vector3 away, FlinchShape shape, float scale)
    {
        // No model or a non-positive scale means no reaction, and the blow is not counted.
        if(actor.Model is not { } model || scale <= 0.0f) return;
        CombatTrace.Mark("flinch", string.Empty);
        if(!_haveRest)
        {
            _rest = model.Transform;
            _haveRest = true;
        }

        // Only the horizontal part matters; a vertical or zero direction falls back to the actor's
        // forward.
        away.Y = 0.0f;
        var local = actor.GlobalBasis.Inverse()
                    * (away.LengthSquared() > 1e-6f ? away.Normalized() : -actor.GlobalBasis.Z);
        local.Y = 0.0f;
        // A direction that is still degenerate after entering actor space becomes Back.
        if(local.LengthSquared() < 1e-6f) local = Vector3.Back;
        local = local.Normalized();

        var tilt = Mathf.DegToRad(shape.TiltDeg * scale);
        // A blow never interrupts a stronger one on screen: a weak hit that lands on a body still
        // staggering from a strong one keeps that one's depth.
        if(_t < 0.0f || tilt >= _tiltRad * Weight)
        {
            // Up × local leans the model's top toward the away direction. If 10° is showing at
            // weight 0.5, a 6° blow takes over, but a 4° blow keeps the old axis and depth.
            _axis = (Vector3.Up.Cross(local)).Normalized();
            _tiltRad = tilt;
            _push = local * shape.PushM * scale;
        }
        // The clock restarts even when the old depth is kept.
        _t = 0.0f;
        Count++;
    }

    /// <summary>Track the body: each frame the pose is re-derived from the measured rest, so the
    /// flinch sits on top of whatever the driver wants of the model. <paramref name="dt"/> drives the
    /// rise, <paramref name="animDt"/> the return.</summary>
    public void Step(CharacterActor actor, HitFeel feel, float dt, float animDt)
    {
        if(_t < 0.0f || actor.Model is not { } model || !_haveRest) return;
        var rise = feel.FlinchRiseS;
        var ret = feel.FlinchReturnS;
        // The rise runs on dt and the return on animDt.
        _t += _t < rise ? dt : animDt;
        if(_t >= rise + ret)
        {
            _t = -1.0f;
            Weight = 0.0f;
            // Snaps to the exact rest, leaving no residual tilt.
            model.Transform = _rest;
            return;
        }

        // The reaction's own easing: a fast quadratic rise, a smoothstep return.
        Weight = _t < rise
                     ? 1.0f - (1.0f - _t / rise) * (1.0f - _t / rise)
                     : 1.0f - Mathf.SmoothStep(0.0f, 1.0f, (_t - rise) / ret);
        // Half-way through the rise, the weight is 1 − 0.5² = 0.75.
        var basis = new Basis(_axis, _tiltRad * Weight) * _rest.Basis;
        model.Transform = new(basis, _rest.Origin + _push * Weight);
    }
}
