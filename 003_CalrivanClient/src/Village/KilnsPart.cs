using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Obririx.Sim.Kernel;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.World;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Village;

/// <summary>
/// The village's kilns go hot: a village with a lit kiln shows the warm model on the prop within a metre
/// of one of its <see cref="VillageDef.Kilns"/> positions; 0 reverts to the cold prop. The bits arrive on the
/// village row (<c>Kilns</c>); a test reaches in through <see cref="FakeLit"/> to light a village without a server.
/// </summary>
/// <remarks>
/// Swaps are visibility, not model instancing: the lit prop is spawned once per kiln the first time its
/// village lights, then hidden/shown after that, so the per-frame cost is a handful of booleans.
/// </remarks>
public sealed class KilnsPart : ILaunchPart
{
    public string Id => "village.kilns";

    /// <summary>After the herds and the scene's sockets pass.</summary>
    public int Order => 290;

    /// <summary>Within this, a prop belongs to the kiln at that position.</summary>
    public const float MatchM = 1.0f;

    /// <summary>The zone whose kilns are placed where no prop stands, unless --zone names another.</summary>
    public const string DefaultZone = "pilot";

    private readonly List<Kiln> _kilns = [];
    private readonly List<Node3D> _placed = [];
    private ClientContext _context;
    private INetSimHost _host;
    private Node _ticker;

    /// <summary>Per-village bits in place of arrived rows: village hash → bits (absent village dark) — the test surface; null defers to the server's rows.</summary>
    public Dictionary<uint, ushort> FakeLit { get; set; }

    /// <summary>The kilns this part tracks — 0 when none were found.</summary>
    public int Count => _kilns.Count;

    /// <summary>The kilns whose warm model is currently shown.</summary>
    public int LitCount
    {
        get
        {
            int n = 0;
            foreach (Kiln k in _kilns) if (k.Lit is { Visible: true }) n++;
            return n;
        }
    }

    /// <summary>The one-line probe: count/lit across the current kilns.</summary>
    public string Probe() =>
        string.Create(CultureInfo.InvariantCulture, $"kilns={Count} lit={LitCount}");

    public void Attach(ClientContext context)
    {
        // Kilns exist only in a played session inside the vale scene.
        if (!context.Played || CozyScene.Of(context.World) is not { InVale: true }) return;         // no village visit — no kilns
        if (context.LaunchValues.TryGetValue("zone", out string zone) && zone == "yard")
        {
            return;                                                        // the yard's props belong elsewhere
        }
        // villages.json: the kiln positions — no kiln props without it
        IReadOnlyList<VillageDef> villages = Villages();
        if (villages is null)
        {
            return;
        }
        // A missing or empty zone value falls back to DefaultZone.
        string target = context.LaunchValues.TryGetValue("zone", out string requested) && requested.Length > 0 ? requested : DefaultZone;
        // the world's own kiln_cold props: anchor the kilns to those rather than placing a second set —
        // the nearest within MatchM wins, else the target zone places one
        List<Node3D> props = [];
        foreach (Node child in context.World.GetChildren())
        {
            if (child is Node3D p && p.HasMeta("model") && p.GetMeta("model").AsString() == "kiln_cold") props.Add(p);
        }
        foreach (VillageDef village in villages)
        {
            for (int k = 0; k < village.Kilns.Count; k++)
            {
                (float x, float z) = SceneOf(village.Kilns[k].Item1, village.Kilns[k].Item2);
                Node3D cold = null;
                // Squared distances are compared against MatchM², so no square root is needed. A
                // prop exactly MatchM away still matches, and on equal distance the later prop
                // wins.
                float near = MatchM * MatchM;
                foreach (Node3D p in props)
                {
                    float dx = p.Position.X - x, dz = p.Position.Z - z, d2 = dx * dx + dz * dz;
                    if (d2 <= near) {
                        near = d2; cold = p;
                    }
                }
                // A prop is placed only for villages in the target zone. A kiln elsewhere with no
                // prop is warned about and skipped.
                if (cold is null && village.Zone == target) cold = Place(context.World, x, z);
                if (cold is null)
                {
                    GD.PushWarning($"kilns: no kiln_cold prop at {village.Id} kiln {k} ({x}, {z})");
                    continue;
                }
                _kilns.Add(new Kiln { Village = village.Hash, Index = k, Cold = cold });
            }
        }
        // With no kilns there is no ticker and the part isn't provided, so nothing runs per frame.
        if (_kilns.Count == 0)
        {
            return;
        }
        // The context and host are kept only when at least one kiln is tracked.
        _context = context;
        _host = context.Service<INetSimHost>();
        _ticker = new KilnsTicker(Step, Probe) { Name = "KilnsTicker" };
        context.World.AddChild(_ticker);
        context.Provide<KilnsPart>(this);
    }

    public void Detach()
    {
        foreach (Kiln k in _kilns)
        {
            // Lit props may already be gone along with the world, so only live ones are freed.
            if (k.Lit is { } lit && GodotObject.IsInstanceValid(lit)) lit.QueueFree();
        }
        _kilns.Clear();
        // Only props this part placed are freed; matched world props are left alone.
        foreach (Node3D p in _placed)
        {
            if (GodotObject.IsInstanceValid(p)) p.QueueFree();
        }
        _placed.Clear();
        LaunchNodes.Free(_ticker);
        _ticker = null;
    }

    /// <summary>The shared villages.json — null without the shared packs on disk.</summary>
    public static IReadOnlyList<VillageDef> Villages()
    {
        DefDb defs = ServerPacks.Load("villages");
        return defs is null ? null : [.. defs.All<VillageDef>("villages")];
    }

    /// <summary>A village's position in scene metres — the kilns' placement and matching frame.</summary>
    public static (float X, float Z) SceneOf(int xMm, int yMm) =>
        ((xMm - 1024000) / 1000f, (1024000 - yMm) / 1000f);

    /// <summary>The village's kiln bits: fake first, then its row's (absent rows are dark).</summary>
    private ushort LitBits(uint village)
    {
        // FakeLit replaces the server rows entirely, and a village absent from it is dark.
        if (FakeLit is not null) return FakeLit.TryGetValue(village, out ushort bits) ? bits : (ushort)0;
        GameClient client = _host?.Client;
        return client is not null && client.Villages.TryGetValue(village, out VillageRowEntry row) ? row.Kilns : (ushort)0;
    }

    private void Step()
    {
        // In an instance the lit props hide and the cold props keep their last visibility. FakeLit
        // bypasses this.
        if (FakeLit is null)
        {
            GameClient client = _host?.Client;
            if (client?.InInstance == true)
            {
                foreach (Kiln k in _kilns)
                {
                    if (k.Lit is not null) k.Lit.Visible = false;
                }
                return;
            }
        }
        foreach (Kiln k in _kilns)
        {
            // Bit k of the village's bits lights kiln k. For example, bits 0b101 light kilns 0 and
            // 2. With ushort bits, kiln indices from 16 up are never lit.
            bool lit = ((LitBits(k.Village) >> k.Index) & 1) != 0;
            // The lit prop is built once, on the first lit frame. If the model can't be made it
            // stays null and is tried again on a later frame.
            if (lit && k.Lit is null) k.Lit = MakeLit(k.Cold);
            if (k.Lit is not null) k.Lit.Visible = lit;
            k.Cold.Visible = !lit;
        }
    }

    private Node3D Place(Node world, float x, float z)
    {
        if (CozyScene.Of(world) is not { } scene || scene.Model("kiln_cold") is not { } prop) return null;
        prop.Position = new Vector3(x, 0, z);
        prop.SetMeta("model", "kiln_cold");
        world.AddChild(prop);
        scene.Sockets(prop, false);
        // Tracked so Detach frees what this part placed.
        _placed.Add(prop);
        return prop;
    }

    private Node3D MakeLit(Node3D cold)
    {
        if (_context?.World is not { } world || CozyScene.Of(world) is not { } scene || scene.Model("kiln_lit") is not { } prop) return null;
        // The whole cold transform is copied, so the swap keeps position, rotation and scale.
        prop.Transform = cold.Transform;
        prop.SetMeta("model", "kiln_lit");
        world.AddChild(prop);
        scene.Sockets(prop, false);
        return prop;
    }

    private sealed class Kiln
    {
        public required uint Village;
        public required int Index;
        public required Node3D Cold;
        public Node3D Lit;
    }
}

/// <summary>The kilns' per-frame heartbeat: steps the part and exposes its probe.</summary>
public partial class KilnsTicker : Node
{
    private readonly Action _step;
    private readonly Func<string> _probe;

    /// <summary>Godot's instantiation path.</summary>
    public KilnsTicker() : this(() =>
    {
    }, () => "")
    {
    }

    public KilnsTicker(Action step, Func<string> probe)
    {
        _step = step;
        _probe = probe;
    }

    /// <summary>The wired part's probe — kilns/lit counts.</summary>
    public string Probe() => _probe();

    /// <summary>
    /// The part is stepped once per frame while the ticker is in the tree.
    /// </summary>
    public override void _Process(double delta) => _step();
}
