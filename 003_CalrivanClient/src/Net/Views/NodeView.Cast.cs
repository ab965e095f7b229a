using Godot;

namespace Calrivan.Client.Net.Views;

public sealed partial class NodeView
{
    /// <summary>How high the bobber arcs over its flight, metres.</summary>
    private const float CastArcM = 0.8f;

    private float _castT;

    /// <summary>
    /// Where the bobber rests this frame, in the prop's space: flying from the rod tip to its landing
    /// point over the anchor's cast time, then floating there. <paramref name="castValid"/> is true once
    /// it has landed; the landing lays the plop ring.
    /// </summary>
    private Vector3 CastBobber(float dt, CastAnchor? anchor, out bool castValid)
    {
        if (_line is null) CastStart();
        if (_land is null)
        {
            // A new cast: the landing lies toward the angler, as far out as the fallback point.
            _castT = 0f;
            var toward = anchor is { } a ? _prop.ToLocal(a.Angler) with { Y = 0f } : Vector3.Zero;
            _land = (toward.LengthSquared() > 0.0001f ? toward.Normalized() * LandFallback.Length() : LandFallback)
                with { Y = WaterLevel.Y };
        }
        var land = _land.Value;
        if (anchor is { } tip) _lastTip = _prop.ToLocal(tip.RodTip);
        else _lastTip = land + Vector3.Up;
        _castT += dt;
        var seconds = anchor?.CastSeconds ?? 0f;
        var t = seconds > 0f ? Mathf.Min(1f, _castT / seconds) : 1f;
        castValid = t >= 1f;
        PlopStep(dt, castValid, land);
        return castValid ? land : _lastTip.Lerp(land, t) + Vector3.Up * (CastArcM * 4f * t * (1f - t));
    }
}
