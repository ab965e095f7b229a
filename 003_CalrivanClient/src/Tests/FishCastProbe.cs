using System.Globalization;
using Godot;
using Calrivan.Client.Net.Views;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// res://tests/FishCastProbe.cs — drives a world spot's bobber through a scripted phase
/// sequence and reports where the bobber ended up. Its own test gate: the old build ARCED
/// every cast from the angler's feet and wobbled it in place, and the data-only asserts in
/// FISHING.md's recipe passed through all of it.
public partial class FishCastProbe : Node
{
    private NodeView _spot = null!;
    private Node3D _world = null!;

    /// Builds a spot at floor (X, 0, Z) inside a fresh untyped World, returning its spot
    /// centre as "x,z". Spot colliders wait for physics init, so nothing here queries.
    public string Build(float x, float z)
    {
        _world = new Node3D { Name = "World" };
        AddChild(_world);
        // The returned centre can differ from the requested (x, z), which is why Build reports
        // SpotCentre and not its inputs.
        var centre = NodeView.SpotAt(_world, new Vector3(x, 0f, z), index: 0, onWater: false);
        // Build must run before Step, since _spot stays null until here.
        _spot = new NodeView(index: 0, kind: 0u, centre, _world);
        return $"{F(_spot.SpotCentre.X)},{F(_spot.SpotCentre.Z)}";
    }

    /// One frame of casting: the anchor is the rod tip aiming at the angler's floor spot,
    /// where this smoke's spot is; a negative cast time sends no anchor. Returns the
    /// bobber's resulting position.
    public string Step(float dt, int phase, bool bite,
        float tipX, float tipY, float tipZ, float anglerX, float anglerZ, float castSeconds)
    {
        // Phase 0 sends no look at all; any other value is truncated to a byte before it becomes a
        // FishPhase.
        FishLook? look = phase == 0
            ? null
            : new FishLook(Phase: (FishPhase)(byte)phase, Nibble: false, Bite: bite,
                CycleMs: 1200, PhaseMs: 0, Band: default, Surge: false,
                Progress: 0, Need: 0, Tension: 0, TensionMax: 0);
        // Only a negative time drops the anchor; zero still sends one. The angler point is pinned
        // to the floor at y 0.
        CastAnchor? anchor = castSeconds >= 0f
            ? new CastAnchor(new Vector3(tipX, tipY, tipZ), new Vector3(anglerX, 0f, anglerZ), castSeconds)
            : null;
        _spot.Step(dt, look, anchor);

        var b = _spot.BobberAt;
        // Horizontal distance from the world origin, not from the spot centre: a bobber at (3, y,
        // 4) reports dist=5.00.
        var dist = new Vector2(b.X, b.Z).Length();
        return $"bobber={_spot.BobberState} x={F(b.X)} y={F(b.Y)} z={F(b.Z)} "
            + $"line={(_spot.LineShown ? 1 : 0)} plop={(_spot.PlopShown ? 1 : 0)} dist={F(dist)}";
    }

    /// <summary>
    /// Invariant culture with two decimals, so 1.5 prints "1.50" on any locale and never adds a
    /// comma that would break Build's "x,z".
    /// </summary>
    private static string F(float v) => v.ToString("F2", CultureInfo.InvariantCulture);
}
