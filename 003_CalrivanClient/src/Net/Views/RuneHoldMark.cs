using Godot;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// HOLD's free-standing shape, colour-coded by the kind of burden the hold soaks: an unshaded
/// torus ring lying on the floor, standing stakes around it and a centre glow, shown only
/// while the hold is live:
/// <list type="bullet">
/// <item>Pin: cream, with the stakes.</item>
/// <item>Fire: ember, with the light faking its glow.</item>
/// <item>Ice: frost-blue, without the stakes.</item>
/// </list>
/// The pulse timer resets on each show - a hold that leaves and returns cannot phase-jump.
/// </summary>
public partial class RuneHoldMark : Node3D
{
    private const float RingInner = 0.8f;
    private const float RingOuter = 1.0f;
    /// <summary>
    /// Raises the ring 0.08 above the node's origin.
    /// </summary>
    private const float RingLift = 0.08f;
    /// <summary>
    /// Three full pulses per second. The ring's X/Z scale swings between 0.92 and 1.08.
    /// </summary>
    private const float PulsePerSecond = 3f;
    private const float PulseScale = 0.08f;
    private const int StakeCount = 3;
    private const float StakeRadius = 0.9f;
    private const float StakeLength = 0.8f;
    private const float StakeLeanDegrees = 25f;
    private const float GlowEnergy = 3f;
    private const float GlowRange = 3.5f;

    // The palette: cream pin, ember fire, frost ice.
    private static readonly Color EmberColour = new(1.0f, 0.66f, 0.28f, 0.9f);
    private static readonly Color FrostColour = new(0.62f, 0.86f, 1.0f, 0.85f);
    private static readonly Color PinColour = new(0.78f, 0.74f, 0.66f, 0.9f);
    private static readonly Color StakeColour = new(0.55f, 0.42f, 0.28f, 1.0f);

    private readonly MeshInstance3D _ring;
    private readonly StandardMaterial3D _ringMaterial;
    private readonly Node3D _stakes;
    private readonly OmniLight3D _glow;
    private float _t;

    /// <summary>The styled kind.</summary>
    public DamageType Kind { get; private set; }

    public RuneHoldMark()
    {
        Name = nameof(RuneHoldMark);
        Visible = false;
        // Style recolours this material in place, so the ring's colour changes without swapping
        // materials.
        _ringMaterial = Mats.Unshaded(EmberColour);
        _ringMaterial.NoDepthTest = true; // visible through the hunter (#666)
        _ring = new MeshInstance3D
        {
            Name = "Ring",
            Mesh = new TorusMesh { InnerRadius = RingInner, OuterRadius = RingOuter },
            MaterialOverride = _ringMaterial,
            Position = new Vector3(0, RingLift, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_ring);
        _stakes = new Node3D { Name = "Stakes" };
        // One mesh and one material serve all the stakes.
        var stakeMesh = new CylinderMesh
        {
            TopRadius = 0.025f,
            BottomRadius = 0.05f,
            Height = StakeLength,
        };
        var stakeMaterial = new StandardMaterial3D
        {
            AlbedoColor = StakeColour,
            Roughness = 0.9f,
        };
        // three stakes around the ring, leaning slightly outward
        for (var i = 0; i < StakeCount; i++)
        {
            // With three stakes the angles fall at 0°, 120° and 240°.
            var angle = Mathf.Tau * i / StakeCount;
            var stake = new MeshInstance3D
            {
                Mesh = stakeMesh,
                MaterialOverride = stakeMaterial,
            };
            // The cylinder is centred on its origin, so at Y 0.28 its 0.8 length reaches from 0.68
            // down to 0.12 below the mark's origin.
            stake.Position = new Vector3(
                Mathf.Cos(angle) * StakeRadius,
                StakeLength * 0.35f,
                Mathf.Sin(angle) * StakeRadius);
            // Negating the yaw gives every stake the same 25° Z tilt relative to its spot on the
            // circle.
            stake.Rotation = new Vector3(0, -angle, Mathf.DegToRad(StakeLeanDegrees));
            _stakes.AddChild(stake);
        }

        AddChild(_stakes);
        _glow = new OmniLight3D
        {
            Name = "Glow",
            LightColor = EmberColour,
            LightEnergy = GlowEnergy,
            OmniRange = GlowRange,
            Position = new Vector3(0, 0.4f, 0),
            ShadowEnabled = false,
        };
        AddChild(_glow);
    }

    /// <summary>Style to a hold's kind.</summary>
    public void Style(DamageType kind)
    {
        Kind = kind;
        // Every kind other than Fire and Ice styles as a pin.
        _ringMaterial.AlbedoColor = kind switch
        {
            DamageType.Fire => EmberColour,
            DamageType.Frost => FrostColour,
            _ => PinColour,
        };
        // The light's colour is fixed to ember, so it only suits Fire.
        _glow.Visible = kind == DamageType.Fire; // the light fakes the glow
        _stakes.Visible = kind is not (DamageType.Fire or DamageType.Frost);
    }

    /// <summary>Whether the mark is live.</summary>
    public void SetShown(bool on)
    {
        // Without this guard, calling SetShown(true) every frame would keep resetting the pulse to
        // its start.
        if (on == Visible)
        {
            return;
        }

        // The timer resets on hide as well as on show.
        _t = 0f; // re-shown marks pulse from frame one
        Visible = on;
    }

    /// <summary>Advance the pulse.</summary>
    public void Step(float dt)
    {
        _t += dt;
        // For example, at _t = 1/12 s the sine is 1, giving a scale of 1.08.
        var pulse = 1f + PulseScale * Mathf.Sin(_t * PulsePerSecond * Mathf.Tau);
        // Y stays at 1 so the flat ring only widens and never thickens.
        _ring.Scale = new Vector3(pulse, 1f, pulse);
    }
}
