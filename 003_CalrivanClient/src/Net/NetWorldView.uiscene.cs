/*
 * Runs a one-time shader warm-up and resets the own attack's threat state. WarmUp is called once
 * per frame with a ViewFrame. Once the own position and a 3D camera exist, it waits for monster
 * models to finish decoding, for at most WarmDecodeWaitMs. DrawWarmup then spawns effects, decals,
 * every loot grade, the own player's bow and every monster model four units below the own player.
 * Three calls later, EndWarmup keeps their materials, removes the nodes and marks the step Done.
 * The static WarmingUp flag is true only between drawing and EndWarmup.
 */
using Godot;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Net;

public partial class NetWorldView
{
    /// <summary>While the own attack winds up, the own player's pip is hidden.</summary>
    private void OwnPipCue(ClientCore.GameClient client)
    {
        if (_ownWindUp && _pips.TryGetValue(client.Self, out var pip)) pip.Visible = false;
    }

    /// <summary>The attack released: drop the threat lines and the own-attack flags.</summary>
    private void ClearThreats()
    {
        _threatWatch.Clear(); _threats.Clear(); _hitsFrom.Clear();
        _ownWindUp = _ownUnguardable = _ownBig = false;
        // _edges may be null. It is handed the now-empty threat list with zero vectors, zero
        // widths and false flags.
        _edges?.Set(_threats, Vector3.Zero, 0f, false, Vector3.Zero, 0f, false, false);
    }

    public bool WarmedUp => _warmStep == WarmStep.Done;

    public static bool WarmingUp { get; private set; }

    /// <summary>
    ///     Draws every effect, decal, loot grade and monster model once below the own player so their
    ///     shaders are compiled before they are needed, then removes them after a few frames.
    /// </summary>
    private void WarmUp(ViewFrame f)
    {
        if (_warmStep == WarmStep.Done) return;
        // Headless runs or an unavailable kit skip the warm-up. Marking it Done makes every later
        // call return at the first check.
        if (DisplayServer.GetName() == "headless" || !_kit.Available)
        {
            _warmStep = WarmStep.Done;
            return;
        }
        // Leaves the state unchanged and retries next frame until there is an own position and a
        // 3D camera.
        if (OwnPosition is not Vector3 own || GetViewport()?.GetCamera3D() == null) return;
        Vector3 at = own - new Vector3(0f, 4f, 0f);
        if (_warmStep == default)
        {
            // A negative value means the wait has not started, so the first eligible frame's time
            // is recorded.
            if (_warmSinceMs < 0L) _warmSinceMs = f.NowMs;
            // Models still decoding delay the draw, but only until the wait limit passes. After
            // that the draw goes ahead anyway.
            if (_kit.Cozy.Decoding(MonsterViews.Models()) && f.NowMs - _warmSinceMs < WarmDecodeWaitMs) return;
            DrawWarmup(at);
            _warmStep = WarmStep.Drawing;
            WarmingUp = true;
            _warmLeft = 3;
            return;
        }
        // With _warmLeft 3, 2, 1 the arrow sits 0, 0.3 and 0.6 units along x. Only the last call
        // passes true.
        _warmArrow?.Show(at + new Vector3(0.3f * (3 - _warmLeft), 0f, 0f), 0f, _warmLeft == 1);
        // The third call after drawing reaches zero and ends the warm-up.
        if (--_warmLeft > 0) return;
        EndWarmup();
    }

    private void DrawWarmup(Vector3 at)
    {
        CombatFx fx = _fx;
        Color col = new(1f, BackShare, PreviewRim, 1f);
        fx.Impact(at, Vector3.Zero, fx.Tune.KillPop, 1f, false, false);
        fx.Ring(at, col);
        fx.Wave(at, 0.5f, col, 0.3f, 0.3f);
        fx.Text(at, " ", col, 0.9f, 56);
        fx.Number(at, " ", col, 24, 1.1f);
        fx.Flare(at, col, 0.3f);
        fx.Bolt(at, at + Vector3.Right, col, in StaffLook.Bolts[0], 0f, 0f);

        _warmArrow = new ArrowView(this, _kit);
        _warmArrow.Show(at, 0f, false);

        _warmModels = new Node3D { Name = "Warmup" };
        AddChild(_warmModels);
        _warmModels.GlobalPosition = at;
        _warmModels.AddChild(ArrowView.Stub(_kit));

        var telegraph = new TelegraphDecal();
        var area = new AreaDecal();
        _warmModels.AddChild(telegraph);
        _warmModels.AddChild(area);
        telegraph.Show(at, at + Vector3.Forward * 2f, 0.5f, 0.5f, false, false);
        area.ShowCircle(at, 1f, 0.5f, false, false);

        foreach (LootGrade grade in System.Enum.GetValues<LootGrade>())
        {
            // Builds one drop for each LootGrade and forces its label visible so the label is
            // drawn too.
            var (root, label, _, _) = LootDropView.Build(LootLook.Shared, grade, " ", 0);
            label.Visible = true;
            _warmModels.AddChild(root);
            root.GlobalPosition = at;
        }

        foreach (PlayerView player in _players.Values)
        {
            if (!player.IsOwn) continue;
            player.WarmOwn(at);
            player.WarmBow(_warmModels);
        }

        foreach (string model in MonsterViews.Models())
        {
            Node3D node = _kit.Instance(model);
            // Models the kit cannot instance are skipped.
            if (node == null) continue;
            node.Scale = Vector3.One * WarmModelScale;
            _warmModels.AddChild(node);
        }
    }

    private void EndWarmup()
    {
        WarmingUp = false;
        // Materials are stored before the nodes are retired, so the warmed shaders keep a
        // reference.
        if (_warmModels != null) Keep(_warmModels);
        _warmArrow?.Free();
        _warmArrow = null;
        if (_warmModels != null) ViewMath.Retire(_warmModels);
        _warmModels = null;
        foreach (PlayerView player in _players.Values)
        {
            if (player.IsOwn) player.WarmOwn(null);
        }
        _warmStep = WarmStep.Done;
    }

    /// <summary>Holds on to every material under <paramref name="node" /> so the warmed shaders stay alive.</summary>
    private static void Keep(Node node)
    {
        if (node is GeometryInstance3D geometry)
        {
            // WarmKept is static, so kept materials outlive this view.
            if (geometry.MaterialOverride is Material over) WarmKept.Add(over);
            if (geometry.MaterialOverlay is Material overlay) WarmKept.Add(overlay);
        }
        if (node is MeshInstance3D meshInstance && meshInstance.Mesh is Mesh mesh)
        {
            for (int i = 0; i < mesh.GetSurfaceCount(); i++)
            {
                if (meshInstance.GetSurfaceOverrideMaterial(i) is Material surfaceOverride) WarmKept.Add(surfaceOverride);
                if (mesh.SurfaceGetMaterial(i) is Material surface) WarmKept.Add(surface);
            }
        }
        foreach (Node child in node.GetChildren())
        {
            Keep(child);
        }
    }

    public string WispProbe(int id)
    {
        // An unknown id gives an empty string. The int id is cast to uint for the lookup.
        if (!_players.TryGetValue((uint)id, out var player)) return "";
        // A shown wisp on a dead player yields "wisp=1 down=1".
        return $"wisp={(player.WispShown ? 1 : 0)} down={(player.Root.State == "death" ? 1 : 0)}";
    }
}
