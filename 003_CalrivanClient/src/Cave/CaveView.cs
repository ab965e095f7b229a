using System;
using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Instance;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.World;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Cave;

/// <summary>
/// One named cave on the open map is a door into a matching cave file shipped in the zone. Stepping onto the
/// door's patch of hidden ground asks the server to carry you across, and the server answers with two things
/// whose ORDER is the whole point: the fade down to black, and then the world you arrive in. The client stages
/// the visual into that order itself — the open world goes dark, the cave's art is drawn in its place, and
/// only then is the fade allowed to lift. Reversed, nothing breaks, but you watch the fresh floor appear
/// under you while the screen is still black, which is not how a door is supposed to feel.
///
/// This is <b>not</b> an instance. An instance is a whole separate world — own players, own mobs, own
/// rules — and while you stand in one the open world is out of interest entirely. A cave is the opposite:
/// the open world stays the world, still ticks, still shows everyone else, and is walked back into when the
/// door is. Only the look of it changes.
///
/// The art is the zone's own authored cave prefab rather than a drawing of it, because it has to share the
/// open world's light.
/// </summary>
public partial class CaveView : Node
{
    private readonly NetSimHost _host;
    private readonly ZoneFile _zone;
    private readonly OpenWorldScene _openWorld;
    private readonly Func<NetWorldView> _view;

    private readonly CanvasLayer _layer;
    private readonly ColorRect _black;
    private int _fadesSeen;
    private bool _fadingOut;
    private float _alpha;
    private Node3D? _art;
    private bool _pinned;

    private double _fadeOutS = 0.3;

    /// <summary>Which cave is drawn, as a zone file index; <c>-1</c> is the open world.</summary>
    public int Shown { get; private set; } = NoCave;

    /// <summary>Open world is <c>-1</c>.</summary>
    public const int NoCave = -1;

    public CaveView(NetSimHost host, ZoneFile zone, OpenWorldScene openWorld, Func<NetWorldView> view)
    {
        Name = "CaveView";
        _host = host;
        _zone = zone;
        _openWorld = openWorld;
        _view = view;

        // Above the world and below the dialog: a cave is something that happens as you walk, so it must cover
        // the playfield but never the menus you are reading.
        _layer = new CanvasLayer
        {
            Name = "DoorFade",
            Layer = CanvasLayerIndex,
            Visible = false
        };
        _black = new ColorRect { Name = "Black", Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Ignore };
        _black.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(_black);
        AddChild(_layer);
    }

    public const int CanvasLayerIndex = 94;
    public const double FadeInS = 0.35;

    /// <summary>
    /// The language-table key for a cave's display name.
    /// </summary>
    public static string NameKey(string caveKey) => "cave." + caveKey + ".name";

    /// <summary>Count of fade-downs seen, for a test to wait for one.</summary>
    public int Fades { get; private set; }

    /// <summary>Whether the character is standing in a cave. The view's own question, so a test asks it here
    /// rather than holding its own copy of the same expression.</summary>
    public bool InCave() => Shown != NoCave;

    /// <summary>The zone's cave that holds a point, as its index in the cave table; <see cref="NoCave"/> on the open map.</summary>
    public static int CaveAt(Calrivan.World.Ports.ZoneData zone, int x, int y)
    {
        var caves = zone.Caves;
        for (int i = 0; i < caves.Length; i++)
            if (caves[i].Contains(x, y)) return i;
        return NoCave;
    }

    public override void _Process(double delta)
    {
        // Once pinned by TestShowCave the view stops following the client, and nothing here ever
        // unpins it.
        if (!_pinned)
            Follow(_host.Client);

        // Ease the black towards its target: down over the server's fade time, back up over the fixed fade-in.
        double time = _fadingOut ? _fadeOutS : FadeInS;
        // Step is the fraction of a full fade done this frame; the 0.01 floor keeps a zero time
        // from dividing by zero. At 60 fps over 0.3 s: 0.0167 / 0.3 ≈ 0.056, about 18 frames to
        // black.
        float step = (float)(delta / Math.Max(time, 0.01));
        _alpha = Mathf.Clamp(_alpha + (_fadingOut ? step : -step), 0f, 1f);
        _black.Color = new Color(0f, 0f, 0f, _alpha);
        // Hiding the layer at zero alpha means it costs nothing when no fade is running.
        _layer.Visible = _alpha > 0f;
    }

    /// <summary>
    /// Mirror the server's own answer rather than guessing from position: the moment a fade-down arrives the
    /// view begins to go dark, and once it is fully dark cave and world are swapped <b>unseen</b>. The relative
    /// packet order (fade, then world) is what guarantees there is no frame where a cave's floor is showing
    /// in the open, and no frame where the open world is under a cave's sky.
    /// </summary>
    private void Follow(GameClient? c)
    {
        // With no welcomed client, or inside an instance, there is no cave to stand in: show the
        // open world and drop any fade in progress.
        if (c is null || !c.Welcomed || c.InInstance)
        {
            if (Shown != NoCave)
                Swap(NoCave);
            _fadingOut = false;
            return;
        }

        // Compare a counter rather than a flag so a fade that arrives between two frames is never
        // missed. Several fades in one frame are counted as one.
        if (c.DoorFadesReceived != _fadesSeen)
        {
            _fadesSeen = c.DoorFadesReceived;
            // Only a fade aimed at our own character darkens the screen; other entities' doors are
            // ignored.
            if (c.LastDoorFade is { } fade && fade.Entity == c.Self)
            {
                _fadingOut = true;
                // Treat each tick as 20 ms, with at least one tick: 15 ticks gives 0.3 s, and 0
                // ticks gives 0.02 s.
                _fadeOutS = Math.Max(1, (int)fade.Ticks) * 20 / 1000.0;
                Fades++;
            }
        }

        // Swap only once fully dark, so the change of world is never seen.
        if (!c.HasPrediction || c.OwnDoorFade || (_fadingOut && _alpha < 1f)) return;

        // The cave comes from the predicted position, so the swap matches where the character is
        // drawn.
        int cave = CaveAt(c.Zone, c.Predicted.X, c.Predicted.Y);

        if (cave != Shown) Swap(cave);
        // Clearing the flag lets _Process lift the black over FadeInS.
        if (_fadingOut) _fadingOut = false;
    }

    /// <summary>
    /// The cave's art stands on its own: the open world does not share meshes with it any more (the cozy
    /// scene left that footing), so the swap is "is this the cave the character stands in", no restore.
    /// </summary>
    private void Swap(int cave)
    {
        // The art may already have been freed along with its parent; QueueFree only removes it at
        // the end of the frame.
        if (_art is not null && GodotObject.IsInstanceValid(_art)) _art.QueueFree();
        _art = null;

        _openWorld.Show(cave == NoCave, _view());
        Shown = cave;

        // An index past the zone's cave files draws no art, but Shown still holds that index.
        if (cave == NoCave || cave >= _zone.CaveFiles.Count)
        {
            GD.Print("cave: the open world");
            return;
        }

        ZoneCaveFile file = _zone.CaveFiles[cave];
        CozyScene? cozy = CozyScene.Of(_openWorld.World);
        // Art is null when the world has no CozyScene or nothing is built for this key; the swap
        // still counts.
        _art = cozy?.BuildInstanceArt(file.Key, []);
        if (_art is not null)
        {
            // Art is placed at the cave file's own origin, converted to scene space.
            _art.Position = WorldSpace.ToScene(file.OriginX, file.OriginY);
            _openWorld.World.AddChild(_art);
        }

        GD.Print($"cave: drew {file.Key} (art={(_art is not null ? 1 : 0)})");
    }

    /// <summary>Which cave the view shows, its art's mesh count, and the open world's visibility — the
    /// shell's window onto this surface.</summary>
    public string CaveText()
    {
        string cave = Shown == NoCave || Shown >= _zone.CaveFiles.Count ? "-" : _zone.CaveFiles[Shown].Key;
        int meshes = _art is null ? 0 : _art.FindChildren("*", "MeshInstance3D", true).Count;
        // Invariant culture keeps the F2 alpha written with a '.' whatever the machine locale.
        return FormattableString.Invariant(
            $"cave={cave} art={(_art is not null ? 1 : 0)} art_meshes={meshes} world={(_openWorld.Visible ? 1 : 0)} black={_alpha:F2} fades={Fades}");
    }

    /// <summary>Go straight to a named cave and keep it shown — the seam the cave-art capture drives: walk in
    /// is how a cave is normally reached, but a bookmark is how it gets SHOT.</summary>
    public bool TestShowCave(string key)
    {
        for (int i = 0; i < _zone.CaveFiles.Count; i++)
        {
            if (_zone.CaveFiles[i].Key != key) continue;
            // Pin before swapping, so the next _Process cannot swap straight back to where the
            // character stands.
            _pinned = true;
            Swap(i);
            return true;
        }
        // For an unknown key, nothing is swapped or pinned.
        return false;
    }
}
