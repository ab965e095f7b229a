/*
 * Builds a small gold disc as a Node3D that casts no shadow. It takes its start and end points
 * from the constructor and is moved to the start point when it enters the tree. Timing constants
 * describe a flip and a fall, and Landed lets the owner react to a landing.
 */
using System;
using Godot;

namespace Calrivan.Client.Ui.Entry;

public partial class WellCoin : Node3D
{
    public const float FlipSeconds = 0.45f, FallSeconds = 0.9f, FallMetres = 4.0f;
    public event Action? Landed;
    private static readonly Color Gold = new(0.86f, 0.68f, 0.3f, 1f);
    private readonly Vector3 _from, _to;
    private float _t;
    private bool _landed;

    public WellCoin(Vector3 from, Vector3 to)
    {
        Name = nameof(WellCoin);
        _from = from;
        _to = to;
        // The radius of 0.03 and height of 0.006 give a disc 6 cm across and 6 mm thick.
        var disc = new CylinderMesh { TopRadius = 0.03f, BottomRadius = 0.03f, Height = 0.006f, RadialSegments = 12, Rings = 1 };
        disc.Material = new StandardMaterial3D
        {
            AlbedoColor = Gold,
            Metallic = 0.8f,
            Roughness = 0.35f,
        };
        var flat = new MeshInstance3D { Name = "Disc", Mesh = disc };
        flat.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(flat);
    }

    public override void _Ready()
    {
        Position = _from;
    }
}
