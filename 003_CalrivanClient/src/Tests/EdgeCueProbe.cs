using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Tests;

/// res://tests/EdgeCueProbe.cs — the winding threat edges in a real render context (the CTest
/// Hg_Client_EdgeSmoke gate): a live world with a free camera, the head cue a child, Show fed a
/// threat set covering every winding, then the lit-overlay state read back.
public partial class EdgeCueProbe : Node3D
{
    private const float CameraHeightM = 10f;
    private const float CameraBackM = 9f;
    private const float HeadM = 2.35f;

    private readonly ThreatEdges _edges = new();

    /// <summary>
    /// One threat per level, one in each quadrant around the origin (-x-z, +x-z, -x+z, +x+z), so
    /// every edge direction gets a cue.
    /// </summary>
    private readonly List<(Vector3, Threat)> _threats = new()
    {
        (new Vector3(-60f, 0f, -20f), Threat.Coming),
        (new Vector3(28f, 0f, -6f), Threat.WindingUp),
        (new Vector3(-6f, 0f, 22f), Threat.Unguardable),
        (new Vector3(30f, 0f, 14f), Threat.HitFrom),
    };

    public override void _Ready()
    {
        var cam = new Camera3D { Current = true };
        AddChild(cam);
        // Raised 10 m and set 9 m back, looking down at the origin, so threats land on all sides
        // of the view.
        cam.LookAtFromPosition(new Vector3(0f, CameraHeightM, CameraBackM), Vector3.Zero);

        AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.36f, 0.45f, 0.3f, 1f),
        } });
        AddChild(_edges);
    }

    /// Feeds one live frame at the given clock — the view's real Set, exactly what the panel's
    /// refresh tick does.
    public void Show(float timeS)
    {
        // The head cue sits 2.35 m above the origin; the same list and origin each call, so only
        // timeS varies between frames.
        _edges.Set(_threats, Vector3.Zero, timeS, true, Vector3.Up * HeadM, 1f);
    }

    /// The read-back the headed test asserts on: lit-overlay state, polarity, head cue, where.
    public string State() =>
        $"shown={_edges.Shown} winding={_edges.ShownWinding} head={_edges.HeadShown} at={_edges.Describe()}";
}
