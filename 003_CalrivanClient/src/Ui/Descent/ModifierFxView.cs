using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Ui.Descent.Model;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Descent;

/// <summary>
/// Renders the run's world-space modifier announcements: one client-drawn
/// shape per announcement, coloured and sized by <see cref="ModifierFxLook"/>,
/// fading out over its life.
///
/// <para>The read-model half lives in <see cref="StateText"/> (counts only),
/// so tests can assert behaviour with no renderer.</para>
/// </summary>
public partial class ModifierFxView : Node3D
{
    public const int MaxShown = 24;
    private const float LiftM = 0.05f;
    /// <summary>
    /// Any negative value here makes LastAllyClear possible; it sorts these materials below
    /// priority-0 ones.
    /// </summary>
    public const int UnderTelegraphs = -2;
    private const float RingInner = 0.82f;
    public const float PatchEdgeInner = 0.93f;
    public const float PatchFill = 0.12f;
    private const float MinReachM = 0.8f;
    private const int ShardCount = 3;

    private sealed class Shown : TimedItem
    {
        public required FxNode Node;
        public required StandardMaterial3D Material;
        public ModifierFxStyle Style;
        public float ReachM;
        public bool Own;
        public float Draw = 1f;
    }

    /// <summary>
    /// One announcement's renderer, recycled per shape through its shape's
    /// <see cref="NodePool{T}"/>.
    /// </summary>
    private sealed partial class FxNode : Node3D
    {
        public StandardMaterial3D Material = null!;

        /// <summary>Unshared copy of <see cref="Material"/> under a patch's
        /// outline; null for the other shapes.</summary>
        public StandardMaterial3D? Fill;
    }

    /// <summary>
    /// The shape count, read from the enum: the pool and mesh arrays need one
    /// slot per shape, <see cref="ModifierFxShape.Patch"/> included.
    /// </summary>
    private static readonly int ShapeCount =
        Enum.GetValues<ModifierFxShape>().Length;

    /// <summary>One recycling pool per shape.</summary>
    private readonly NodePool<FxNode>[] _pools = new NodePool<FxNode>[ShapeCount];

    /// <summary>One mesh per shape, shared by every node of that shape.</summary>
    private readonly Mesh?[] _meshes = new Mesh?[ShapeCount];

    /// <summary>Ground height at a scene (x, z).</summary>
    private readonly Func<float, float, float> _height;

    private readonly TimedFx<Shown> _shown = new();

    private IReadOnlyList<QuietZone> _quiet = Array.Empty<QuietZone>();
    private readonly List<PatchSpot> _spots = new();
    private readonly List<Shown> _spotOf = new();
    private readonly List<bool> _picked = new();

    public ModifierFxView(Func<float, float, float> height)
    {
        _height = height;
        Name = "ModifierFxView";
        for (int p = 0; p < _pools.Length; p++) _pools[p] = new NodePool<FxNode>(MaxShown);
        _meshes[(int)ModifierFxShape.Ring] = new TorusMesh
        {
            InnerRadius = RingInner, OuterRadius = 1f,
            Rings = 32, RingSegments = 6,
        };
        _meshes[(int)ModifierFxShape.Patch] = new CylinderMesh
        {
            TopRadius = 1f, BottomRadius = 1f, Height = 0.02f, RadialSegments = 32,
        };
        _meshes[(int)ModifierFxShape.Shards] = new PrismMesh
        {
            Size = new Vector3(0.18f, 0.3f, 0.08f),
        };
    }

    /// <summary>The outline every patch shape shares.</summary>
    private readonly Mesh _patchEdge = new TorusMesh
    {
        InnerRadius = PatchEdgeInner, OuterRadius = 1f, Rings = 48, RingSegments = 4,
    };

    /// <summary>Alpha of this player's own latest shape; -1 before one.</summary>
    public float LastOwnAlpha { get; private set; } = -1f;

    /// <summary>Alpha of the latest ally shape (-1 before one), and whether
    /// its hue is well clear of the telegraph hues and drawn under them.</summary>
    public float LastAllyAlpha { get; private set; } = -1f;
    public bool LastAllyClear { get; private set; } = true;

    public int OwnDrawn { get; private set; }
    public int AllyDrawn { get; private set; }

    /// <summary>Nodes ever constructed; pooled nodes are reused rather than
    /// rebuilt.</summary>
    public int NodesMade { get; private set; }

    /// <summary>Read model: the counters as invariant-culture text.</summary>
    public string StateText() =>
        string.Create(CultureInfo.InvariantCulture, $"fx_own={OwnDrawn} fx_ally={AllyDrawn} alpha_own={LastOwnAlpha:F2} alpha_ally={LastAllyAlpha:F2} clear_ally={(LastAllyClear ? 1 : 0)} shown={_shown.Count} made={NodesMade} patches_own={Patches(true)} patches_ally={Patches(false)} patch_fill={PatchFill:F2} patches_quiet={PatchesQuiet} patches_dropped={PatchesDropped} patches_drawn={PatchesDrawn()} quiet_zones={QuietSeen}");

    private int PatchesDrawn()
    {
        int n = 0;
        foreach (Shown s in _shown.Items)
            if (!s.Own && s.Style.Shape == ModifierFxShape.Patch && s.Draw > 0.5f) n++;
        return n;
    }

    private int Patches(bool own)
    {
        int n = 0;
        foreach (Shown s in _shown.Items)
            if (s.Own == own && s.Style.Shape == ModifierFxShape.Patch) n++;
        return n;
    }

    /// <summary>
    /// Show one announcement. Colour and size come from the block and modifier
    /// the packet carries; the oldest one is retired when the cap is reached.
    /// </summary>
    public void Add(in ModifierFxPacket fx, uint self)
    {
        bool own = fx.Entity == self;
        ModifierFxStyle style = ModifierFxLook.For(fx.Block, RunCatalog.ModifierId(fx.Modifier), own);
        // The reach is converted from millimetres to metres and floored at MinReachM, so 500 mm
        // becomes 0.8 m.
        float reach = Mathf.Max(MinReachM, fx.ReachMm / 1000f);
        // DurationTicks counts 20 ms ticks, so 150 ticks give 150 * 20 / 1000 = 3 s. Zero or a
        // negative count falls back to the style's burst time.
        float lifeS = fx.DurationTicks > 0 ? fx.DurationTicks * 20 / 1000f : style.BurstSeconds;

        // Retiring before Take puts the oldest node back in its pool, so the new announcement can
        // reuse it and the count stays at MaxShown.
        if (_shown.Count >= MaxShown) RetireOldest();

        FxNode node = Take(style.Shape, out StandardMaterial3D mat);
        mat.AlbedoColor = new Color(style.R, style.G, style.B, style.Alpha);

        // A patch's fill is a faint copy of the outline's colour.
        if (node.Fill is { } fill) fill.AlbedoColor = new Color(style.R, style.G, style.B, style.Alpha * PatchFill);

        Vector3 pos = WorldSpace.ToScene(fx.X, fx.Y);
        // LiftM raises the shape slightly above the sampled ground height so it is not buried in
        // the terrain.
        node.Position = pos with { Y = _height(pos.X, pos.Z) + LiftM };

        // A patch is scaled to its reach here; the ring grows in Animate.
        node.Scale = style.Shape == ModifierFxShape.Patch
            ? new Vector3(reach, 1f, reach)
            : Vector3.One;

        // An ally's patch starts hidden when it touches a quiet zone.
        float draw = !own && style.Shape == ModifierFxShape.Patch
            && QuietZones.Touches(_quiet, node.Position.X, node.Position.Z, reach)
            ? 0f : 1f;
        // Flooring Life at 0.01 s keeps it above zero whatever lifeS comes out as.
        _shown.Add(new Shown
        {
            Node = node, Material = mat, Style = style, ReachM = reach, Own = own,
            Life = Mathf.Max(lifeS, 0.01f), Draw = draw,
        });
        if (own)
        {
            OwnDrawn++;
            LastOwnAlpha = style.Alpha;
        }
        else
        {
            AllyDrawn++;
            LastAllyAlpha = style.Alpha;
            // Clear means the hue passes the telegraph check and the material sorts below them
            // (negative render priority).
            LastAllyClear = TelegraphHues.IsWellClear(
                new Rgba(style.R, style.G, style.B, 1f))
                && mat.RenderPriority < 0;
        }
        // A zero-length step applies this item's starting alpha, ring scale and shard spread, and
        // runs Pick once. Draw cannot change with dt 0, so a quiet-zone patch stays hidden until
        // later Steps fade it.
        Step(0f);
    }


    /// <summary>Advance fade/scale; returns finished ones to their pools.</summary>
    public void Step(float dt,
        IReadOnlyList<QuietZone>? quiet = null, Vector3? focus = null)
    {
        // A null argument keeps the zones or focus from the previous call.
        if (quiet is not null) _quiet = quiet;
        if (focus is { } f) _focus = f;

        // Settle which patches draw before animating.
        Pick(dt, _quiet, _focus);

        _shown.Tick(this, dt,
            static (_, s, _) => Animate(s),
            static (view, s) => view.Retire(s));
    }

    /// <summary>Ally patches not picked: those touching a quiet zone, the
    /// rest, and the quiet zone count last seen.</summary>
    public int PatchesQuiet { get; private set; }
    public int PatchesDropped { get; private set; }
    public int QuietSeen { get; private set; }

    private Vector3 _focus;

    /// <summary>
    /// Settle which patches draw, fading each toward its picked state, and
    /// count the ally patches left out.
    /// </summary>
    private void Pick(float dt, IReadOnlyList<QuietZone> quiet, Vector3 focus)
    {
        _spots.Clear();
        _spotOf.Clear();
        foreach (Shown s in _shown.Items)
        {
            if (s.Style.Shape != ModifierFxShape.Patch) continue;
            _spots.Add(new PatchSpot(s.Node.Position.X, s.Node.Position.Z, s.ReachM, s.Own));
            _spotOf.Add(s);
        }
        // _picked is read by index alongside _spots, and _spotOf maps each index back to its
        // Shown, so all three must be filled in the same order.
        QuietZones.Pick(_spots, quiet, focus.X, focus.Z, _picked);

        int quietN = 0, droppedN = 0;
        // Draw moves toward its picked state by dt / 0.15, so a full fade takes 0.15 s; at dt 0.05
        // each step moves it by a third.
        float step = dt / 0.15f;
        for (int i = 0; i < _spots.Count; i++)
        {
            Shown s = _spotOf[i];
            s.Draw = _picked[i] ? Mathf.Min(1f, s.Draw + step) : Mathf.Max(0f, s.Draw - step);
            // Only unpicked ally patches are counted; own patches and picked ones are skipped.
            if (_picked[i] || s.Own) continue;
            if (QuietZones.Touches(quiet, _spots[i].X, _spots[i].Z, _spots[i].Radius)) quietN++;
            else droppedN++;
        }
        PatchesQuiet = quietN;
        PatchesDropped = droppedN;
        QuietSeen = quiet.Count;
    }

    /// <summary>True when finished. A patch holds its size and fades in its
    /// last quarter; a ring grows to its reach; shards fly out.</summary>
    private static bool Animate(Shown s)
    {
        float k = s.K;
        if (k >= 1f) return true;

        // A patch keeps full alpha until k = 0.75 and then falls linearly to 0 (k = 0.9 gives
        // 0.4), scaled by Draw. Other shapes fade linearly over their whole life.
        float alpha = s.Style.Shape == ModifierFxShape.Patch
            ? Mathf.Clamp((1f - k) * 4f, 0f, 1f) * s.Draw
            : 1f - k;

        // Alpha is rebuilt from the style's alpha each frame, not from the current colour, so
        // repeated steps do not compound the fade.
        s.Material.AlbedoColor = s.Material.AlbedoColor with { A = s.Style.Alpha * alpha };
        if (s.Node.Fill is { } fill)
            fill.AlbedoColor = fill.AlbedoColor with { A = s.Style.Alpha * PatchFill * alpha };

        switch (s.Style.Shape)
        {
            case ModifierFxShape.Ring:
                // The ring grows from a quarter of its reach to the full reach: with reach 2 m,
                // the scale goes from 0.5 to 2.
                s.Node.Scale = Vector3.One * (s.ReachM * (0.25f + 0.75f * k));
                break;
            case ModifierFxShape.Shards:
                FlyShards(s.Node, s.ReachM * k);
                break;
        }

        return false;
    }

    private void RetireOldest()
    {
        Shown s = _shown.Items[0];
        // Setting Age to Life makes K reach 1, so the Tick inside the following Step(0f) finishes
        // this item and returns its node to the pool.
        s.Age = s.Life; // retired by the next Step's per-item animation
        Step(0f);
    }

    /// <summary>A clean node of <paramref name="shape"/>: recycled, else
    /// built once - material, optional fill, per-shape part count - and
    /// reused by later announcements of that shape.</summary>
    private FxNode Take(ModifierFxShape shape, out StandardMaterial3D material)
    {
        FxNode? got = _pools[(int)shape].Take();
        if (got is not null)
        {
            // A recycled node keeps its old material values; Add sets the colour and alpha again,
            // and the fill and transform as well.
            material = got.Material;
            return got;
        }
        NodesMade++;

        material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = false,
            RenderPriority = UnderTelegraphs,
        };
        var node = new FxNode { Name = "Fx" + shape, Material = material };
        if (shape == ModifierFxShape.Patch)
        {
            // The fill gets its own copy of the material so its alpha can
            // differ from the outline's.
            node.Fill = (StandardMaterial3D)material.Duplicate();
            node.AddChild(new MeshInstance3D
            {
                Name = "Fill",
                Mesh = _meshes[(int)shape],
                MaterialOverride = node.Fill,
            });
            node.AddChild(new MeshInstance3D
            {
                Name = "Edge",
                Mesh = _patchEdge,
                MaterialOverride = material,
            });
            AddChild(node);
            return node;
        }
        int parts = shape == ModifierFxShape.Shards ? ShardCount : 1;
        for (int i = 0; i < parts; i++)
        {
            node.AddChild(new MeshInstance3D
            {
                Name = "Part" + i.ToString(CultureInfo.InvariantCulture),
                Mesh = _meshes[(int)shape],
                MaterialOverride = material,
            });
        }
        AddChild(node);
        return node;
    }

    /// <summary>Return a finished announcement's node to its shape's pool.</summary>
    private void Retire(Shown s) => _pools[(int)s.Style.Shape].Put(s.Node);

    /// <summary>
    /// Spread <paramref name="node"/>'s shard parts evenly on a circle of
    /// <paramref name="distanceM"/> at a fixed height.
    /// </summary>
    private static void FlyShards(Node3D node, float distanceM)
    {
        // This guards against a node with fewer children than ShardCount.
        int count = Mathf.Min(ShardCount, node.GetChildCount());
        for (int i = 0; i < count; i++)
        {
            // The angle steps by ShardCount even when fewer parts exist, so three shards sit 120
            // degrees apart.
            float angle = Mathf.Tau * i / ShardCount;
            node.GetChild<Node3D>(i).Position = new Vector3(
                Mathf.Cos(angle) * distanceM, 0.4f, Mathf.Sin(angle) * distanceM);
        }
    }
}
