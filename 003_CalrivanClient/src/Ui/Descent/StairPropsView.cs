using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Net.Views.Dungeon;
using Calrivan.Client.Ui.Descent.Model;
using Calrivan.Client.World;

namespace Calrivan.Client.Ui.Descent;

/// <summary>
/// Up to two stairs rising from the floor when the descent offers a choice.
/// Each prop is the same cellar-hatch flight, sunk below the floor and lifted
/// by RiseMotion until it stands upright.
/// A dust burst lands when a prop begins to rise.
///
/// Placement is WorldSpace.ToScene over the exact (x, y), so the model is on
/// the square the sim rules on.
/// </summary>
public partial class StairPropsView : Node3D
{
    // The socket name prefix reserved for practical lights.
    private const string SocketLight = "SOCKET_light_";

    private const float SunkDepthM = 1.8f;
    private const float RiseRockRad = 0.05f;
    private const float MinDustSeconds = 0.2f;
    private const float DustNorthM = 0.9f;
    private const float DustRingM = 1.4f;
    private const float LabelHeightM = 3f;
    private const float RingLiftM = 0.1f;
    private const float RingWidthM = 0.08f;
    private const int MinRingMm = 500;

    private static readonly Color Smoke = new (0.42f, 0.36f, 0.30f, 1f);
    private static readonly Color RingIdle = new (PlayerHud.Cream, 0.4f);

    private readonly Prop[] _props = new Prop[2];
    private readonly System.Func<float, float, float> _height;
    private readonly QuadMesh _puff = RiseMotion.SmokeQuad();
    private readonly CozyKit _kit = CozyKit.Shared;

    /// <param name="height">Floor height at a fixed-point (x, y) — AnchorView.Height.</param>
    public StairPropsView(System.Func<float, float, float> height)
    {
        _height = height;
        Name = nameof(StairPropsView);
    }

    /// <summary>Dust bursts thrown since the last reset — the proof the landing is not a pop.</summary>
    public int DustThrown { get; private set; }

    /// <summary>props=N up=N rising=N dust=N for the state file.</summary>
    public string StateText()
    {
        int props = 0, up = 0, rising = 0;
        foreach (var p in _props)
        {
            if (p is null) continue;
            props++;
            // A prop at -1 or 0 counts as neither up nor rising.
            if (p.Rise >= 100) up++;
            else if (p.Rise > 0) rising++;
        }

        // Invariant culture keeps the state file's numbers the same on every locale.
        return string.Create(CultureInfo.InvariantCulture,
            $"props={props} up={up} rising={rising} dust={DustThrown}");
    }

    /// <summary>
    /// Raise what <paramref name="v"/> offers. Stairs beyond two are not drawn.
    /// </summary>
    public void Show(StairVoteView? v, System.Func<StairCardView, string> text)
    {
        for (int k = 0; k < _props.Length; k++)
        {
            var card = v?.Stairs[k];
            if (card is null) { Drop(k); continue; }

            var p = At(k, card.X, card.Y, v!.RadiusMm, v.RiseTicks);
            Rise(p, v.RisePercent);

            // The ring marks the pick and the player's own stair; the rest stay faint.
            var ring = card.Chosen ? ObjectiveLine.MetInk
                     : card.Own ? ObjectiveLine.TitleInk : RingIdle;
            // Chosen outranks Own. Both are drawn at 0.85 alpha, and an idle ring keeps RingIdle's
            // 0.4.
            p.RingMaterial.AlbedoColor = new Color(ring, card.Chosen || card.Own ? 0.85f : ring.A);
            p.Label.Text = text(card);
            p.Label.Modulate = card.Chosen ? ObjectiveLine.MetInk
                             : card.Own ? ObjectiveLine.TitleInk : PlayerHud.Cream;
        }
    }

    /// <summary>
    /// The exit's stair in the choice: the same flight rising at the exit's
    /// square, marked by no ring or caption.
    /// </summary>
    public void ShowExit(int x, int y, int percent, int riseTicks)
    {
        Drop(1);
        // A negative percent clears the exit stair. Slot 1 is always cleared because the exit uses
        // only slot 0.
        if (percent < 0) { Drop(0); return; }
        var p = At(0, x, y, 0, riseTicks);
        Rise(p, percent);
        p.Label.Visible = false;
        // This must come after Rise, because Rise turns the ring on at 100 and the caption on at
        // 50.
        p.Root.GetNode<Node3D>("Ring").Visible = false;
    }

    private Prop At(int k, int x, int y, int radiusMm, int riseTicks)
    {
        // A stair that moves to another square is rebuilt there. Otherwise the existing prop is
        // reused, so its radius and rise time keep the values from when it was built.
        if (_props[k] is { } prev && (prev.X != x || prev.Y != y)) Drop(k);
        // Each tick counts as 20 ms: 30 ticks give 0.6 s of dust, and 5 ticks give 0.1 s, which is
        // raised to the 0.2 s floor.
        return _props[k] ??= NewProp(k, x, y, radiusMm,
            Mathf.Max(MinDustSeconds, riseTicks * 20 / 1000f));
    }

    private void Drop(int k)
    {
        if (_props[k] is not { } p) return;
        p.Root.QueueFree();
        _props[k] = null;
    }

    private void Rise(Prop p, int percent)
    {
        // Repeated Show calls with an unchanged percent do nothing, so the body is not re-placed
        // and dust is not restarted.
        if (p.Rise == percent) return;
        // Dust is thrown only on a prop's first move (Rise starts at -1), and only if that move is
        // not straight to fully up. A stair that first appears at 100 lands with no burst.
        if (p.Rise < 0 && percent < 100) { p.Dust.Restart(true); DustThrown++; }
        p.Rise = percent;
        RiseMotion.Place(p.Body, p.BaseY, SunkDepthM, percent / 100f, RiseRockRad);
        // The caption shows once the flight is half up.
        p.Label.Visible = percent >= 50;

        // The ring appears once the flight is fully up, and not a tick sooner.
        p.Root.GetNode<Node3D>("Ring").Visible = percent >= 100;
    }

    private Prop NewProp(int k, int x, int y, int radiusMm, float riseSeconds)
    {
        var w = WorldSpace.ToScene(x, y);

        var root = new Node3D { Name = $"Stair{k.ToString(CultureInfo.InvariantCulture)}" };
        // The root sits at the floor height under the scene point. Only the Flight child moves
        // during the rise.
        root.Position = w with { Y = _height(w.X, w.Z) };
        AddChild(root);

        // The moving body: the flight lifts while the Root holds its floor height.
        var body = new Node3D { Name = "Flight" };
        root.AddChild(body);

        var flight = Flight(k);
        // Without a model the prop is still built, so its ring, caption and dust still show.
        if (flight is not null)
        {
            body.AddChild(flight);
        }
        else
        {
            GD.PushWarning($"StairPropsView: no flight model for stair {k} (client/blender/soft_arenas.py)");
        }

        // The ring marking the stair's square.
        float r = Mathf.Max(radiusMm, MinRingMm) / 1000f;
        var ring = Mats.Unshaded(RingIdle, false);
        root.AddChild(new MeshInstance3D
        {
            Name = "Ring",
            Visible = false,
            Position = new Vector3(0, RingLiftM, 0),
            MaterialOverride = ring,
            // Thin torus flat on the floor.
            Mesh = new TorusMesh { InnerRadius = r - RingWidthM, OuterRadius = r, Rings = 48, RingSegments = 6 },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });

        // The prop's caption above it.
        var label = new Label3D
        {
            Name = "Preview",
            Position = new Vector3(0, LabelHeightM, 0),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            FontSize = 44,
            OutlineSize = 12,
            PixelSize = 0.0045f,
            Visible = false,
            OutlineModulate = PlayerHud.Outline,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        root.AddChild(label);

        var dust = RiseMotion.Dust(_puff, Smoke, riseSeconds, DustRingM, 40);
        dust.Position = new Vector3(0, 0, -DustNorthM);
        // The seed comes from the square, so the same square always gives the same dust pattern.
        // unchecked lets negative or shifted values wrap.
        dust.Seed = unchecked((uint)(x ^ (y << 7)));
        root.AddChild(dust);

        return new Prop
        {
            Root = root, Body = body, RingMaterial = ring, Label = label,
            Dust = dust, BaseY = body.Position.Y, X = x, Y = y,
        };
    }

    /// <summary>
    /// The cellar-hatch flight, with a practical light on each of its light sockets.
    /// </summary>
    private Node3D Flight(int k)
    {
        var instanced = k == 0
            ? _kit.Instance("descent/rootcellar/stair_flight_a")
            : _kit.Instance("descent/rootcellar/stair_flight_b");
        if (instanced is null) return null;

        foreach (var mi in NodeTree.Descendants<MeshInstance3D>(instanced))
        {
            var tex = CozyKit.SoftTexture(mi);
            mi.MaterialOverride = tex is not null ? _kit.SoftShared(tex) : _kit.ForMesh(mi.Name.ToString());
        }

        // Collect the sockets first: adding lights while walking the tree would change it.
        var sockets = new List<Node3D>();
        foreach (var n in NodeTree.Descendants<Node3D>(instanced))
            if (n.Name.ToString().StartsWith(SocketLight, System.StringComparison.Ordinal))
                sockets.Add(n);
        foreach (var socket in sockets)
        {
            // The part of the name up to the first underscore picks the look entry, so
            // "SOCKET_light_lantern_2" uses "lantern".
            var tail = socket.Name.ToString()[SocketLight.Length..];
            var lamp = DungeonLook.Load("res://look.json").Light(tail.Split('_')[0]);

            // A practical light, shadowless on purpose.
            var omni = new OmniLight3D
            {
                LightColor = lamp.Colour,
                LightEnergy = lamp.Energy,
                OmniRange = lamp.Range,
                OmniAttenuation = lamp.Attenuation,
                ShadowEnabled = false,
            };
            socket.AddChild(omni);
        }

        return instanced;
    }

    private sealed class Prop
    {
        public required Node3D Root;
        public required Node3D Body;
        public required StandardMaterial3D RingMaterial;
        public required Label3D Label;
        public required CpuParticles3D Dust;
        public float BaseY;
        public int X, Y;
        public int Rise = -1;
    }
}
