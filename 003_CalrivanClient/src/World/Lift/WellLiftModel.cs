using System;
using System.Collections.Generic;

namespace Calrivan.Client.World.Lift;

/// <summary>
/// A well as a rideable lift: a round deck that eases down while someone stands on it and back
/// up once it is empty, while the ground around it stays terrain.
/// </summary>
public sealed class WellLiftModel
{
    /// <summary>
    /// Ride progress from 0 at rest to 1 fully down.
    /// </summary>
    private float _t;

    /// <summary>The deck's centre and radius (metres).</summary>
    public required float X { get; init; }
    public required float Z { get; init; }
    public required float Radius { get; init; }
    /// <summary>The resting deck height.</summary>
    public required float Deck { get; init; }
    public required float DropM { get; init; }
    public required float RideS { get; init; }
    /// <summary>The rope's top and knot heights; the rope spans between them.</summary>
    public required float RopeTop { get; init; }
    public required float RopeKnot { get; init; }

    /// <summary>How far the deck is down from its resting height right now (metres).</summary>
    public float Drop { get; private set; }

    /// <summary>How much the rope stretches with the drop.</summary>
    public float RopeScale => (RopeTop - RopeKnot + Drop) / (RopeTop - RopeKnot);

    /// <summary>Whether (<paramref name="x"/>, <paramref name="z"/>) lies on this deck.</summary>
    public bool On(float x, float z)
    {
        float dx = x - X, dz = z - Z;
        // Strict less-than leaves the rim itself off the deck.
        return dx * dx + dz * dz < Radius * Radius;
    }

    /// <summary>Where the deck stands for a body at (<paramref name="x"/>, <paramref name="z"/>) whose
    /// own ground is <paramref name="ground"/>: the deck's height on it, the ground off it.</summary>
    public float Height(float x, float z, float ground) => On(x, z) ? Deck - Drop : ground;

    /// <summary>
    /// One step: while <paramref name="riders"/> is true the deck eases down to DropM over RideS
    /// seconds, and eases back up over the same time once it is false.
    /// </summary>
    public void Step(float dt, bool riders)
    {
        // Dividing by RideS makes a full descent or ascent take RideS seconds; the clamp holds
        // progress in [0, 1].
        _t = Math.Clamp(_t + (riders ? dt : -dt) / RideS, 0f, 1f);
        // Smoothstep eases both ends; with DropM 2, t = 0.25 gives 0.3125 m and t = 0.5 gives 1 m.
        Drop = DropM * _t * _t * (3f - 2f * _t);
    }

    /// <summary>The model from a layer's "lift" block — {p: [x, z], radius, deck, drop, ride_s,
    /// rope: [top, knot]} — or null for a missing or malformed one.</summary>
    public static WellLiftModel From(IReadOnlyDictionary<string, float[]> lift)
    {
        // A missing key or a value without exactly one number becomes NaN.
        static float num(string key, IReadOnlyDictionary<string, float[]> lift) =>
            !lift.TryGetValue(key, out var value) || value.Length != 1 ? float.NaN : value[0];
        if (!lift.TryGetValue("p", out var p) || p.Length != 2 ||
            !lift.TryGetValue("rope", out var rope) || rope.Length != 2)
            return null;
        var model = new WellLiftModel
        {
            X = p[0],
            Z = p[1],
            Radius = num("radius", lift),
            Deck = num("deck", lift),
            DropM = num("drop", lift),
            RideS = num("ride_s", lift),
            RopeTop = rope[0],
            RopeKnot = rope[1],
        };
        // One NaN makes the sum NaN, so any missing field rejects the block. RideS must be
        // positive because Step divides by it, and RopeTop above RopeKnot because RopeScale
        // divides by their difference.
        return float.IsNaN(model.Radius + model.Deck + model.DropM + model.RideS) ||
            model.RideS <= 0f || model.RopeTop <= model.RopeKnot
                ? null
                : model;
    }
}
