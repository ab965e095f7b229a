using Godot;
using Calrivan.Client.Net;

namespace Calrivan.Client.World.Lift;

/// Drives the dungeon-timber-cage visual from the decoded lift state: the cage and its suspension-bridle
/// hang at `-drop`, and the rope is cropped to the well-mouth-to-cage distance. The ROPE node is scaled
/// about its TOP, the one point that never moves, so it shortens as the cage descends.
public sealed partial class WellLiftView : Node
{
    private static readonly StringName CageNode = "dungeon_timber_cage", BridleNode = "cage_rope", RopeNode = "lift_rope";

    private readonly WellLiftModel _lift;
    private readonly NetWorldView _views;
    private readonly Node _world;
    private Node3D? _cage, _bridle, _rope;
    private double _lookAgain;

    public WellLiftView(WellLiftModel lift, NetWorldView views, Node world)
    {
        _lift = lift;
        _views = views;
        _world = world;
        Name = "WellLiftView";
    }

    public string Probe() => $"drop={_lift.Drop:0.00} rope={_lift.RopeScale:0.00} nodes={(Found() ? 1 : 0)}";

    public override void _Process(double delta)
    {
        // The lift state advances every frame, even while the cage nodes are still missing, so
        // rider detection never waits on the visuals.
        _lift.Step((float)delta, Riders());
        // A missing node set is searched for at most once a second. _lookAgain starts at zero, so
        // the first frame searches at once.
        if (!Found() && (_lookAgain -= delta) <= 0d)
        {
            _lookAgain = 1d;
            _cage = _world.FindChild(CageNode, recursive: true, owned: false) as Node3D;
            // The bridle and the rope are looked up by name as siblings of the cage, under the
            // cage's parent.
            _bridle = _cage?.GetParent().GetNodeOrNull<Node3D>(new NodePath(BridleNode));
            _rope = _cage?.GetParent().GetNodeOrNull<Node3D>(new NodePath(RopeNode));
        }
        if (!Found())
            return;

        var at = new Vector3(0f, -_lift.Drop, 0f);
        _cage!.Position = at;
        _bridle!.Position = at;
        var scale = _lift.RopeScale;
        _rope!.Scale = new Vector3(1f, scale, 1f);
        // With the top at RopeTop in local space, RopeTop 4 and scale 0.25 give an offset of 3,
        // and 3 + 4×0.25 = 4 keeps the top still.
        _rope!.Position = new Vector3(0f, _lift.RopeTop * (1f - scale), 0f);  // scaled about the surviving top anchor
    }

    private bool Found() => GodotObject.IsInstanceValid(_cage) && GodotObject.IsInstanceValid(_bridle)
        && GodotObject.IsInstanceValid(_rope);

    private bool Riders()
    {
        var own = _views.OwnPosition;
        // The local player counts through OwnPosition. Other players count only while their view
        // is visible.
        if (own is { } op && _lift.On(op.X, op.Z))
            return true;
        foreach (var view in _views.Players)
        {
            var at = view.Root.GlobalPosition;
            if (view.Root.Visible && _lift.On(at.X, at.Z))
                return true;
        }
        return false;
    }
}
