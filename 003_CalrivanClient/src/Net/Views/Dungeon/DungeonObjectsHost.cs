/*
 * Finds and loads the dungeon file, builds a DungeonObjectsView from it and adds it as a child.
 * Grid positions become scene positions by subtracting the zone origin and dividing by 1000. When
 * the launch scene wants one, a taproot preview is added, and when a bearer position is set, a
 * standing bearer actor is added too. Each frame the bearer's brand follows the current dungeon
 * state. ProbeText reports object counts, root stages, one lantern's position and the bearer's
 * brand on one line.
 */
using System;

namespace Calrivan.Client.Net.Views.Dungeon;

using Godot;
using Calrivan.Client.World;
using Calrivan.Protocol;

/// <summary>Hosts the dungeon's object view (lanterns, vents, hearths) built
/// from the dungeon file, plus an optional standing bearer actor.</summary>
public partial class DungeonObjectsHost : Node3D
{
    public Callable ModelLoader { get; set; }
    public float BearerYawDeg { get; set; }
    /// <summary>Where the bearer actor stands; NaN X = none.</summary>
    public Vector3 Bearer { get; set; } = new(float.NaN, 0, 0);

    private PlayerView _bearer;
    private ActorKit _kit;
    public DungeonObjectsView View { get; private set; }

    public override void _Ready()
    {
        var path = DungeonFile.Find(CozyKit.DataRoots());
        if (path == null) { GD.PushError("dungeon objects: no dungeon file"); return; }
        var f = DungeonFile.Load(path);
        var originX = f.Zone.OriginX;
        var originY = f.Zone.OriginY;
        // With no ModelLoader target, load is null, and both the view and the preview receive no
        // loader.
        Func<string, Node3D> load = ModelLoader.Target == null
            ? null
            : name => ModelLoader.Call(name).As<Node3D>();
        // The Y offset is negated onto Z. For example, x = originX + 2500 and y = originY + 1000
        // give (2.5, 0, -1.0).
        Func<int, int, Vector3> position = (x, y) => new((x - originX) / 1000.0f, 0, -(y - originY) / 1000.0f);
        View = new DungeonObjectsView(f, position, load);
        AddChild(View);

        if (TaprootPreview.Wants(DungeonStates.LaunchScene()))
        {
            var taproots = new TaprootPreview { Name = "TaprootPreview" };
            AddChild(taproots);
            taproots.Build(DungeonStates.LaunchScene(), f.Dungeon, position, load);
        }

        // The bearer is created only if the actor kit is available, so _bearer may remain null.
        if (!float.IsNaN(Bearer.X))
        {
            _kit = ActorKit.Load();
            if (_kit.Available)
            {
                _bearer = new PlayerView(this, 9001, false, _kit, Looks.Neutral);
                _bearer.Root.Position = Bearer;
                _bearer.Root.Rotation = new Vector3(0, Mathf.DegToRad(BearerYawDeg), 0);
                _bearer.Root.PlayLocomotion(0);
            }
        }

        var (lit, vents, hearths, rooted) = View.Counts();
        GD.Print($"DUNGEON_OBJECTS scene={DungeonStates.LaunchScene() ?? "-"} lit={lit} vents={vents} hearths={hearths} rooted={rooted}");
    }

    public override void _Process(double delta)
    {
        if (_bearer == null) return;
        // With no current dungeon state, the brand is cleared.
        _bearer.SetBrand(DungeonStates.Current?.CarriesBrand(_bearer.Id) ?? false);
        _bearer.Root.Step((float)delta, (float)delta, false);
    }

    private string LanternText()
    {
        var node = View?.Object("f1_store_lantern");
        // Invariant formatting keeps '.' as the decimal separator, with at most three decimals.
        return node == null ? "-" : FormattableString.Invariant($"{node.Position.X:0.###},{node.Position.Z:0.###}");
    }

    public string ProbeText()
    {
        if (View == null) return "none";
        var (lit, vents, hearths, rooted) = View.Counts();
        var (braziers, standing, seated) = View.BrazierCounts();
        return $"lit={lit} vents={vents} hearths={hearths} rooted={rooted} stages={string.Join(",", View.RootStages())} " +
            $"lantern={LanternText()} brand={(_bearer?.HasBrand == true ? 1 : 0)} braziers={braziers}/{standing}/{seated}";
    }
}
