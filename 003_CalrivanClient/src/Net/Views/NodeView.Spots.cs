/*
 * Builds and animates fishing spots. SpotAt creates a world node tagged with the spot model,
 * optionally with a water disc and reeds, and a NodeView over that node then counts as a spot. On
 * its first SpotStep the view adds two looping ripple rings and a hidden bobber under the prop.
 * Each later step spreads the ripples and hands off to BobberStep, which picks the bobber's pose
 * from the fish state and redraws the line. IsSpotKind answers from the content's node kinds,
 * which are cached on first use.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.ClientCore;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Fishing spot.
/// </summary>
public sealed partial class NodeView
{
    public const float SpotRadiusM = 1.4f;
    private const float RippleSeconds = 2.4f;

    public const string SpotModel = "fish_spot";

    private static readonly Color Water = new(0.16f, 0.3f, 0.34f, 0.82f);
    private static readonly Color Ripple = new(0.82f, 0.92f, 0.9f, 0.55f);
    private static readonly Color Reed = new(0.42f, 0.5f, 0.24f, 1.0f);
    private static readonly Color BobberRed = new(0.82f, 0.2f, 0.14f, 1.0f);
    private static readonly Color BobberWhite = new(0.96f, 0.93f, 0.86f, 1.0f);

    /// <summary>
    /// Filled lazily on the first IsSpotKind call and never rebuilt after that.
    /// </summary>
    private static HashSet<uint>? s_spotKinds;

    private MeshInstance3D[]? _ripples;
    private Node3D? _bobber;
    private float _spotT;
    private float _plunge;

    public Vector3 BobberAt { get; private set; }
    public bool LineShown => _lineMesh?.Visible == true;
    public bool PlopShown => _plop?.Visible == true;

    /// <summary>
    /// Whether a node kind is a fishing spot in the shipped content.
    /// </summary>
    public static bool IsSpotKind(uint kind)
    {
        if (s_spotKinds is null)
        {
            var kinds = new HashSet<uint>();
            // Only defs flagged IsSpot are kept, stored by their Hash, which is the value kind is
            // compared against.
            foreach (NodeKindDef def in HgContent.Shipped.All<NodeKindDef>("skills"))
            {
                if (def.IsSpot)
                {
                    kinds.Add(def.Hash);
                }
            }

            s_spotKinds = kinds;
        }

        return s_spotKinds.Contains(kind);
    }

    /// <summary>
    /// Whether this node is a fishing spot.
    /// </summary>
    public bool IsSpot => Model == SpotModel;

    public bool BobberShown => _bobber?.Visible == true;

    public Vector3 SpotCentre => _prop.GlobalPosition;

    /// <summary>
    /// Build a fishing spot: water and reeds, or just the marker when it sits on water.
    /// </summary>
    public static Node3D SpotAt(Node3D world, Vector3 at, int index, bool onWater = false)
    {
        var spot = new Node3D
        {
            Name = "FishSpot_" + index,
            Position = at,
        };

        // The constructor reads this meta into Model, and that is what makes the view treat the
        // node as a spot.
        spot.SetMeta("model", SpotModel);

        // On water the node is a bare marker with no mesh of its own.
        if (onWater)
        {
            world.AddChild(spot);
            return spot;
        }

        // The water is a disc of the spot radius and LineWidthM (2 cm) thick, lifted 6 cm off the
        // node's origin.
        var water = new MeshInstance3D
        {
            Name = "Water",
            Mesh = new CylinderMesh
            {
                TopRadius = SpotRadiusM,
                BottomRadius = SpotRadiusM,
                Height = LineWidthM,
                RadialSegments = 28,
            },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = Water,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                Roughness = 0.08f,
                Metallic = 0.1f,
            },
            Position = new Vector3(0f, 0.06f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        spot.AddChild(water);

        var reedMat = new StandardMaterial3D { AlbedoColor = Reed, Roughness = 0.9f };
        // Seeding from the index means a spot with the same index always gets the same reeds.
        var rng = new Random(index * 4111 + 3);
        for (int i = 0; i < 7; i++)
        {
            // Reeds 0–3 fall in an arc from 0.6 to 2.8 rad, and reeds 4–6 fall in the opposite
            // arc, which gives two clumps.
            double angle = 0.6d + rng.NextDouble() * 2.2d + (i > 3 ? Math.PI : 0d);
            // The distance is 0.92–1.12 of the radius, about 1.29–1.57 m, so reeds stand on or
            // just past the water's rim.
            float dist = SpotRadiusM * (0.92f + (float)rng.NextDouble() * 0.2f);
            // Each reed is placed at half its height so its base rests on y = 0, and its tilts
            // stay within ±0.15 rad.
            float height = 0.55f + (float)rng.NextDouble() * 0.45f;
            spot.AddChild(new MeshInstance3D
            {
                Name = "Reed" + i,
                Mesh = new CylinderMesh
                {
                    TopRadius = 0.006f,
                    BottomRadius = 0.018f,
                    Height = height,
                    RadialSegments = 4,
                },
                MaterialOverride = reedMat,
                Position = new Vector3(
                    (float)Math.Cos(angle) * dist,
                    height / 2f,
                    (float)Math.Sin(angle) * dist),
                Rotation = new Vector3(
                    (float)(rng.NextDouble() - 0.5d) * 0.3f,
                    0f,
                    (float)(rng.NextDouble() - 0.5d) * 0.3f),
            });
        }

        world.AddChild(spot);
        return spot;
    }

    // ---------------------------------------------------------------- BOBBER

    private void SpotStart()
    {
        var ripMat = new StandardMaterial3D
        {
            AlbedoColor = Ripple,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };

        // Each ripple gets its own copy of the material because the two alphas fade independently.
        _ripples = new MeshInstance3D[2];
        for (int i = 0; i < _ripples.Length; i++)
        {
            _ripples[i] = new MeshInstance3D
            {
                Name = "Ripple" + i,
                Mesh = new TorusMesh
                {
                    InnerRadius = 0.96f,
                    OuterRadius = 1f,
                    Rings = 28,
                    RingSegments = 3,
                },
                MaterialOverride = (StandardMaterial3D)ripMat.Duplicate(),
                Position = new Vector3(0f, 0.08f, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            _prop.AddChild(_ripples[i]);
        }

        // The bobber stays hidden until BobberStep sees an active fish state.
        _bobber = new Node3D { Name = "Bobber", Visible = false };
        _bobber.AddChild(new MeshInstance3D
        {
            Name = "Top",
            Mesh = new SphereMesh { Radius = 0.06f, Height = 0.12f, RadialSegments = 10, Rings = 5 },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = BobberRed, Roughness = 0.5f },
            Position = new Vector3(0f, 0.04f, 0f),
        });
        _bobber.AddChild(new MeshInstance3D
        {
            Name = "Base",
            Mesh = new SphereMesh { Radius = 0.05f, Height = 0.08f, RadialSegments = 10, Rings = 5 },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = BobberWhite, Roughness = 0.5f },
        });
        _prop.AddChild(_bobber);
    }

    /// <summary>
    /// Advance the spot's ripples and its bobber.
    /// </summary>
    public void SpotStep(float dt, FishLook? look, CastAnchor? anchor)
    {
        // The first step of a spot builds its ripples and bobber.
        if (_ripples is null)
        {
            SpotStart();
        }

        // Ripples run faster while a fish is being fought.
        _spotT += dt * (look?.Phase == FishPhase.Reel ? 2.2f : 1f);

        for (int i = 0; i < _ripples!.Length; i++)
        {
            // The 0.5 offset keeps the two rings half a cycle apart. Example: at _spotT = 1.2,
            // ring 0 is at phase 0.5 (radius 0.71) and ring 1 is at phase 0 (radius 0.15).
            float phase = (_spotT / RippleSeconds + i * 0.5f) % 1f;
            float radius = 0.15f + phase * SpotRadiusM * 0.8f;
            _ripples[i].Scale = new Vector3(radius, 1f, radius);
            ((StandardMaterial3D)_ripples[i].MaterialOverride!).AlbedoColor =
                new Color(Ripple, Ripple.A * (1f - phase));
        }

        BobberStep(dt, look, anchor);
    }

    private void BobberStep(float dt, FishLook? look, CastAnchor? anchor)
    {
        // A null look or a None phase ends the cast: the bobber is hidden, the plunge is reset,
        // and the line and splash are cleared.
        if (look is not { Phase: not FishPhase.None } state)
        {
            _bobber!.Visible = false;
            BobberState = "none";
            _plunge = 0f;
            CastClear();
            return;
        }

        _bobber!.Visible = true;
        // While castValid is false, the bobber keeps the position CastBobber gives, with no fish
        // motion on top.
        Vector3 rest = CastBobber(dt, anchor, out bool castValid);

        if (!castValid)
        {
            BobberState = "cast";
            _plunge = 0f;
        }
        else if (state.Phase == FishPhase.Reel)
        {
            // Reel is checked before Bite, so it wins when both hold. The plunge ramps at 6 per
            // second to a full 0.16 m dip in about 0.17 s, and the bobber jitters ±5 cm sideways.
            _plunge = Mathf.Min(1f, _plunge + dt * 6f);
            rest.Y -= 0.16f * _plunge;
            rest.X += Mathf.Sin(_spotT * 9f) * 0.05f;
            BobberState = "reel";
        }
        else if (state.Bite)
        {
            // A bite ramps faster, at 10 per second, to a 0.14 m dip.
            _plunge = Mathf.Min(1f, _plunge + dt * 10f);
            rest.Y -= 0.14f * _plunge;
            BobberState = "bite";
        }
        else
        {
            _plunge = 0f;
            // An idle float bobs ±1.2 cm, and a nibble sits the bobber 4.5 cm lower.
            rest.Y += Mathf.Sin(_spotT * 3.1f) * 0.012f - (state.Nibble ? 0.045f : 0f);
            BobberState = state.Nibble ? "nibble" : "float";
        }

        _bobber.Position = rest;
        // BobberAt holds the bobber's position local to the prop, not a world position.
        BobberAt = rest;

        // The nibble tilt also applies during a reel or a bite whenever Nibble is set.
        _bobber.Rotation = new Vector3((castValid && state.Nibble) ? 0.25f : 0f, 0f, 0f);

        // The line is drawn almost straight while a fish is being reeled or is biting.
        LineStep(rest, castValid && (state.Phase == FishPhase.Reel || state.Bite));
    }
}
