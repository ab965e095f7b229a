using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.World;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views.Dungeon;

/// <summary>
/// The dungeon file's fixtures, drawn and kept in step with the drawn dungeon state
/// (<see cref="DungeonStates.Current"/>): lanterns, braziers and hearths light, vents open, tar
/// barrels stand, and the roots of a rooted door rise with its extent. Each fixture is named for
/// its authored point, so a caller can find one by name.
/// </summary>
public partial class DungeonObjectsView : Node3D
{
    private sealed class Fixture
    {
        public required DungeonPoint Point;
        public required Node3D Node;
        public OmniLight3D? Light;
        public Node3D? Open;
        public bool On;
    }

    private readonly DungeonLook _look = DungeonLook.Load();
    private readonly Func<string, Node3D?> _load;
    private readonly Func<int, int, Vector3> _position;
    private readonly List<Fixture> _fixtures = new();
    private readonly Dictionary<string, Node3D> _byName = new(StringComparer.Ordinal);
    private readonly List<(DungeonDoor Door, Node3D Roots, int Extent)> _roots = new();
    private int _version = -1;

    public DungeonObjectsView(DungeonFile file, Func<int, int, Vector3> position, Func<string, Node3D>? load)
    {
        Name = "DungeonObjects";
        _position = position;
        _load = load ?? (name => ActorKit.Load().Instance(name));
        var points = file.Dungeon.Points;
        for (var i = 0; i < points.Length; i++)
        {
            var p = points[i];
            var look = p.Kind switch
            {
                DungeonPointKind.Lantern => _look.Lantern,
                DungeonPointKind.Brazier => _look.Brazier,
                DungeonPointKind.RestHearth => _look.RestHearth,
                DungeonPointKind.BrandHearth => _look.BrandHearth,
                _ => (DungeonObjectLook?)null,
            };
            var model = look?.Model ?? p.Kind switch
            {
                DungeonPointKind.Vent => _look.VentShut,
                DungeonPointKind.TarBarrel => _look.TarBarrel,
                _ => null,
            };
            if (model is null || _load(model) is not { } node) continue;
            var name = i < file.PointNames.Count ? file.PointNames[i] : $"point_{p.Id}";
            node.Name = name;
            node.Position = position(p.X, p.Y);
            AddChild(node);
            _byName[name] = node;
            var fixture = new Fixture { Point = p, Node = node };
            if (look is { } lit && _look.Light(lit.Light) is { Energy: > 0f } light)
                node.AddChild(fixture.Light = Practical(light, lit.Unlit > 0f));
            if (p.Kind == DungeonPointKind.Vent && _load(_look.VentOpen) is { } open)
            {
                open.Visible = false;
                node.AddChild(fixture.Open = open);
            }
            _fixtures.Add(fixture);
        }
        foreach (var door in file.Dungeon.Doors)
        {
            if (door.Rule != DoorRule.Roots || _load(_look.RootModel) is not { } roots) continue;
            roots.Position = position(door.X, door.Y);
            roots.Scale = Vector3.One * _look.RootScale[^1];
            AddChild(roots);
            _roots.Add((door, roots, DungeonRules.RootFull));
        }
    }

    private static OmniLight3D Practical(PracticalLight p, bool on) => new()
    {
        LightColor = p.Colour,
        LightEnergy = p.Energy,
        OmniRange = p.Range,
        OmniAttenuation = p.Attenuation,
        Position = new Vector3(0f, 1f, 0f),
        Visible = on,
    };

    public override void _Process(double delta)
    {
        if (DungeonStates.Current is not { } src) return;
        if (src.Version != _version)
        {
            _version = src.Version;
            foreach (var f in _fixtures)
            {
                f.On = false;
                foreach (var s in src.Points)
                    if (s.Id == f.Point.Id) { f.On = s.On && !s.Rotted; break; }
                if (f.Light is not null) f.Light.Visible = f.On;
                if (f.Open is not null)
                {
                    f.Open.Visible = f.On;
                    foreach (var child in f.Node.GetChildren())
                        if (child is GeometryInstance3D shut) shut.Visible = !f.On;
                }
            }
        }
        // The roots grow and rot on the dungeon's clock, between state versions; only the fake
        // hands its doors out.
        var doors = src is FakeDungeonState fake ? fake.Doors : ReadOnlySpan<DungeonDoorState>.Empty;
        var now = DungeonStates.TimeMs();
        for (var i = 0; i < _roots.Count; i++)
        {
            var (door, roots, _) = _roots[i];
            foreach (var d in doors)
            {
                if (d.Id != door.Id) continue;
                var extent = d.RootAt(now);
                _roots[i] = (door, roots, extent);
                roots.Visible = extent > 0;
                roots.Scale = new Vector3(1f, Mathf.Max(0.01f, extent / (float)DungeonRules.RootFull), 1f) * _look.RootScale[^1];
                break;
            }
        }
    }

    /// <summary>The fixture standing for an authored point, by its name; null when none is drawn.</summary>
    public Node3D? Object(string name) => _byName.TryGetValue(name, out var node) ? node : null;

    /// <summary>Burning fixtures, open vents, lit hearths, and rooted doors.</summary>
    public (int Lit, int Vents, int Hearths, int Rooted) Counts()
    {
        int lit = 0, vents = 0, hearths = 0, rooted = 0;
        foreach (var f in _fixtures)
        {
            if (!f.On) continue;
            if (f.Point.Kind == DungeonPointKind.Vent) vents++;
            else if (f.Point.Kind != DungeonPointKind.TarBarrel) lit++;
            if (f.Point.Kind is DungeonPointKind.RestHearth or DungeonPointKind.BrandHearth) hearths++;
        }
        foreach (var (_, _, extent) in _roots) if (extent > 0) rooted++;
        return (lit, vents, hearths, rooted);
    }

    /// <summary>The braziers drawn: all of them, the cold ones and the burning ones.</summary>
    public (int Total, int Cold, int Fire) BrazierCounts()
    {
        int total = 0, fire = 0;
        foreach (var f in _fixtures)
            if (f.Point.Kind == DungeonPointKind.Brazier) { total++; if (f.On) fire++; }
        return (total, total - fire, fire);
    }

    /// <summary>The tar barrels drawn, and how many of them carry an authored point name.</summary>
    public (int Total, int Named) BarrelCounts()
    {
        int total = 0, named = 0;
        foreach (var f in _fixtures)
            if (f.Point.Kind == DungeonPointKind.TarBarrel)
            {
                total++;
                if (!f.Node.Name.ToString().StartsWith("point_", StringComparison.Ordinal)) named++;
            }
        return (total, named);
    }

    /// <summary>Each rooted door's root extent, 0 (gone) to <see cref="DungeonRules.RootFull"/>.</summary>
    public IEnumerable<string> RootStages()
    {
        foreach (var (_, _, extent) in _roots) yield return extent.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The run's objective as the server reports it: its kind and progress; "-" without one.</summary>
    public string ObjectiveText() => DungeonStates.Objective?.Invoke() is { } o ? $"{o.Kind} {o.Progress}/{o.Total}" : "-";

    /// <summary>The lanterns drawn burning out of all lanterns drawn.</summary>
    public string ObjectiveLanternText()
    {
        int total = 0, lit = 0;
        foreach (var f in _fixtures)
            if (f.Point.Kind == DungeonPointKind.Lantern) { total++; if (f.On) lit++; }
        return $"{lit}/{total}";
    }
}
