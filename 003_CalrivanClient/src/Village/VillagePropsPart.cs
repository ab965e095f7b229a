using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Godot;
using GameClient = Calrivan.ClientCore.GameClient;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Village;

/// <summary>Registers <c>village.props</c>.</summary>
internal static class VillagePropsLaunchParts
{
    /// <summary>
    /// Runs once when the assembly loads, so "village.props" is in the catalog before any code in
    /// this assembly runs.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() =>
        LaunchPartCatalog.Register("village.props", () => new VillagePropsPart());
}

/// <summary>
/// Prop gates over villages. Every <c>village.*</c> layer prop carries <c>village</c> and
/// <c>when</c>: "lit" props show only while that village is lit, "cold" props only while it is not.
///
/// Lit is read from the village's row on the game client; while the player is inside an instance
/// every gated prop is hidden.
/// </summary>
public sealed class VillagePropsPart : ILaunchPart
{
    /// <summary>The two states a prop may gate on.</summary>
    public const string WhenLit = "lit";
    public const string WhenCold = "cold";

    public string Id => "village.props";
    public int Order => 291;
    public int Count => _props.Count;

    public int ShownCount(bool whenLit)
    {
        var n = 0;
        foreach (var p in _props)
        {
            // Only props shown right now are counted, so inside an instance both counts are zero.
            if (p.Node.Visible && p.WhenLitState == whenLit) n++;
        }
        return n;
    }

    /// <summary>Counts and visibility only.</summary>
    public string Probe() => string.Create(CultureInfo.InvariantCulture, $"props={Count} lit={ShownCount(true)} cold={ShownCount(false)}");

    public void Attach(ClientContext context)
    {
        if (!context.Played) return;
        var scene = CozyScene.Of(context.World);
        if (scene == null) return;
        var ground = scene.GroundHeight(); // seamed ground lifts props like the clones above it

        foreach (var v in scene.LayerProps())
        {
            if (v.VariantType != Variant.Type.Dictionary) continue;
            var p = v.AsGodotDictionary();
            // Layer props without a village key are left to other code; this part neither places
            // nor tracks them.
            if (!p.TryGetValue("village", out var name)) continue; // unwatched layer prop

            var when = p.TryGetValue("when", out var w) ? w.AsString() : "";
            // A missing "when" reads as "", so it fails this check too; any prop that fails is
            // warned about and never placed.
            if (when != WhenLit && when != WhenCold)
            {
                GD.PushWarning($"village props: {p["m"]} at {p["p"]}: when must be {WhenLit} or {WhenCold}, not '{when}'");
                continue;
            }

            var node = Place(context.World, scene, p, ground);
            if (node != null)
                _props.Add(new Prop { Village = ContentId.Hash(name.AsString()), WhenLitState = when == WhenLit, Node = node });
        }

        // With no props, no ticker is made and the host stays null; Detach then finds an empty
        // list.
        if (_props.Count == 0) return; // no village props on this map: nothing to tick or restore

        _host = context.Service<INetSimHost>(); // when null, every village lies unlit
        _ticker = new KilnsTicker(Step, Probe) { Name = "VillagePropsTicker" };
        context.World.AddChild(_ticker);
        context.Provide(this);
    }

    public void Detach()
    {
        foreach (var p in _props)
        {
            if (GodotObject.IsInstanceValid(p.Node)) p.Node.QueueFree();
        }
        _props.Clear();
        LaunchNodes.Free(_ticker);
        _ticker = null;
    }

    private sealed class Prop
    {
        public required uint Village; // hash of the author's name: the kernel id the row keys on
        public required bool WhenLitState;
        public required Node3D Node;
    }

    private readonly List<Prop> _props = new();
    private INetSimHost? _host;
    private Node? _ticker;

    /// <summary>The village's row state says Lit. An absent row lies unlit.</summary>
    private bool Lit(uint village)
    {
        GameClient? client = _host?.Client;
        return client != null
               && client.Villages.TryGetValue(village, out var row)
               && row.State == 1;
    }

    private void Step()
    {
        // Being inside an instance overrides every gate. With no host, inside is false and every
        // village reads unlit, so only cold props show.
        var inside = _host?.Client is { InInstance: true }; // inside an instance the props hide
        foreach (var p in _props)
            p.Node.Visible = !inside && Lit(p.Village) == p.WhenLitState;
    }

    /// <summary>A spawner clone with the village record's transform, and the map's sockets.
    /// Null when the prop names no authored model.</summary>
    private static Node3D? Place(Node world, CozyScene scene, Godot.Collections.Dictionary p, Func<float, float, float>? height)
    {
        var model = p["m"].AsString();
        var clone = scene.Model(model);
        // With no model, Place returns null and the prop is never tracked or ticked.
        if (clone == null) return null;

        var at = p["p"].AsGodotArray();
        // The position holds two entries, x then z; height comes from "y" plus the ground.
        float x = at[0].AsSingle(), z = at[1].AsSingle();
        // y 0.5 over ground height 2 at (x, z) gives 2.5. With no height function, y alone is
        // used.
        clone.Position = new Vector3(x, (p.TryGetValue("y", out var y) ? y.AsSingle() : 0f)
                                        + (height?.Invoke(x, z) ?? 0f), z);
        clone.RotationDegrees = new Vector3(0, p.TryGetValue("rot", out var rot) ? rot.AsSingle() : 0f, 0);
        clone.Scale = Vector3.One * (p.TryGetValue("s", out var s) ? s.AsSingle() : 1f);
        clone.SetMeta("model", model); // the same intent tag scenery uses, so layers remap like any authored prop
        clone.Visible = false;         // the first tick shows or hides: no frame of the wrong state
        world.AddChild(clone);
        scene.Sockets(clone, false);
        return clone;
    }
}
