using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Views;

/// <summary>The dangers on the floor. For every live hazard the view draws one pool: a
/// <c>MeshInstance3D</c> whose geometry is a small grid sampled from the ground height under the
/// hazard's footprint, and whose shader material holds the disc's look (colours, radius, mottle,
/// glow). Arming, pulse and end fade are set on the material from the simulation clock
/// (20ms per tick), never driven by frames. Fire hazards take their own palette.</summary>
public sealed class HazardView
{
    /// <summary>How long before the end of a hazard's life its pool starts fading out.</summary>
    public const int EndFadeMs = 300;

    /// <summary>How long a fired pulse keeps its bloom.</summary>
    public const int PulseDecayMs = 260;

    /// <summary>The relief grid: 12 cells a side spans the disc plus <see cref="Margin"/>.</summary>
    private const int Cells = 12;

    /// <summary>The grid's half-size beyond the wire's disc.</summary>
    private const float Margin = 0.3f;

    /// <summary>How far the sheet sits above the ground sampled under it.</summary>
    private const float Lift = 0.08f;

    private static Shader s_shader;

    private readonly Node3D _parent;

    private readonly ViewSet<uint, Pool> _pools = new();

    private Color _pool = new(0.357f, 0.29f, 0.431f, 1f);
    private Color _dark = new(0.227f, 0.184f, 0.282f, 1f);
    private Color _glow = new(0.827f, 0.486f, 1f, 1f);
    private Color _firePool = new(0.306f, 0.22f, 0.157f, 1f);
    private Color _fireDark = new(0.227f, 0.212f, 0.204f, 1f);
    private Color _fireGlow = new(0.851f, 0.541f, 0.227f, 1f);

    /// <summary>Hazard kind → look. Unknown kinds fall through to the default look.
    /// Fire (kind 4) is the one kind drawn in the fire palette.</summary>
    private static KindLook LookOf(byte kind) => kind switch
    {
        1 => new KindLook(FillAlpha: 0.58f, Mottle: 0.55f, MottleScale: 1.6f, GlowBias: 0.00f),
        2 => new KindLook(FillAlpha: 0.62f, Mottle: 0.45f, MottleScale: 1.3f, GlowBias: 0.20f),
        3 => new KindLook(FillAlpha: 0.56f, Mottle: 0.35f, MottleScale: 2.2f, GlowBias: 0.40f),
        4 => new KindLook(FillAlpha: 0.66f, Mottle: 0.65f, MottleScale: 2.6f, GlowBias: 0.50f,
            Fire: true),
        _ => new KindLook(FillAlpha: 0.58f, Mottle: 0.50f, MottleScale: 1.6f, GlowBias: 0.00f),
    };

    private static Shader PoolShader =>
        s_shader ??= GD.Load<Shader>("res://src/net/views/HazardPool.gdshader");

    /// <summary>Pulses that have been shown on a pool already on screen.</summary>
    public long PulsesDrawn { get; private set; }

    public HazardView(Node3D parent, IReadOnlyDictionary<string, Color> swatches)
    {
        _parent = parent;
        // Each swatch that is present replaces its default. A missing key keeps the built-in
        // colour.
        if (swatches.TryGetValue("dryrot", out Color pool))
        {
            _pool = pool;
        }
        if (swatches.TryGetValue("dryrot_dark", out Color dark))
        {
            _dark = dark;
        }
        if (swatches.TryGetValue("dryrot_glow", out Color glow))
        {
            _glow = glow;
        }
        if (swatches.TryGetValue("bark_dark", out Color firePool))
        {
            _firePool = firePool;
        }
        if (swatches.TryGetValue("dark", out Color fireDark))
        {
            _fireDark = fireDark;
        }
        if (swatches.TryGetValue("pumpkin", out Color fireGlow))
        {
            _fireGlow = fireGlow;
        }
    }

    public string Probe()
    {
        var kinds = new SortedSet<int>();
        var radii = new List<string>();
        // Ids are sorted so the probe text does not depend on the order of the set. Kinds are
        // sorted and listed once each.
        var ids = new List<uint>(_pools.Keys);
        ids.Sort();
        foreach (uint id in ids)
        {
            kinds.Add(_pools[id].Wire.Kind);
            radii.Add(_pools[id].Wire.RadiusMm.ToString(CultureInfo.InvariantCulture));
        }
        return $"count={_pools.Count} kinds={string.Join(",", kinds)} radius_mm={string.Join(",", radii)} pulses={PulsesDrawn}";
    }

    public void Clear() => _pools.Clear(p => p.Free());

    /// <summary>One frame: a pool for every live hazard, built the first time its id is seen and
    /// rebuilt when its wire changes, shaded on the threat clock; pools of hazards gone are retired.</summary>
    public void Update(ReadOnlySpan<HazardWire> hazards, long threatMs, Func<float, float, float> height)
    {
        _pools.BeginMarks();
        foreach (ref readonly HazardWire h in hazards)
        {
            _pools.Mark(h.Id);
            if (!_pools.TryGetValue(h.Id, out Pool pool) || !pool.Wire.Equals(h))
            {
                pool?.Free();
                pool = new Pool(h, Build(in h, height));
                _pools[h.Id] = pool;
            }
            Shade(pool, threatMs);
        }
        _pools.SweepUnmarked(p => p.Free());
    }

    /// <summary>
    /// Turns simulation ticks into milliseconds at 20ms per tick. Arming, pulse and fade are
    /// computed from the given clock only, so the same clock value always gives the same look,
    /// whatever the frame rate.
    /// </summary>
    private void Shade(Pool pool, long threatMs)
    {
        ref HazardWire wire = ref pool.Wire;
        long spawnMs = wire.SpawnTick * 20L;
        long armMs = wire.ArmTicks * 20L;
        long periodMs = wire.PeriodTicks * 20L;
        // A LifeTicks of 0 means the hazard never ends, so the end fade never starts.
        long endMs = wire.LifeTicks == 0 ? long.MaxValue : spawnMs + wire.LifeTicks * 20L;
        long sinceSpawn = threatMs - spawnMs;

        // With no arming time the pool is fully armed at once. Otherwise the ramp runs from 0 to 1
        // over the arming time, eased by the smoothstep on the next line.
        float arm = armMs <= 0L ? 1f : Mathf.Clamp((float)sinceSpawn / armMs, 0f, 1f);
        arm = arm * arm * (3f - 2f * arm);

        float pulse = 0f;
        long armedAt = spawnMs + armMs;
        long beat = -1L;
        // Pulses count whole periods from the moment of arming. Take spawn tick 100, arm 10,
        // period 25, at 2830ms: armed at 2200, beat 1 at 2700, pulse (1 - 130/260)² = 0.25.
        if (threatMs >= armedAt)
        {
            long beats = (threatMs - armedAt) / periodMs;
            long beatAt = armedAt + beats * periodMs;
            // A beat that would land at or after the end is dropped, so a dying pool never blooms.
            if (beatAt < endMs)
            {
                beat = beats;
                pulse = Mathf.Clamp(1f - (threatMs - beatAt) / (float)PulseDecayMs, 0f, 1f);
                pulse *= pulse;
            }
        }
        // A beat only counts when the pool was drawn on an earlier call. The beat already under
        // way at the first draw is recorded, not counted. Shown must be set only after this check.
        if (pool.Shown && beat > pool.LastPulse)
        {
            PulsesDrawn++;
        }
        if (beat > pool.LastPulse)
        {
            pool.LastPulse = beat;
        }

        // Fades linearly to 0 over the last EndFadeMs before the end.
        float life = endMs == long.MaxValue
            ? 1f
            : Mathf.Clamp((endMs - threatMs) / (float)EndFadeMs, 0f, 1f);

        ShaderMaterial material = pool.Material;
        material.SetShaderParameter("arm", arm);
        material.SetShaderParameter("pulse", pulse);
        material.SetShaderParameter("life", life);
        pool.Shown = true;
    }

    private Node3D Build(in HazardWire h, Func<float, float, float> height)
    {
        KindLook look = LookOf(h.Kind);
        float radius = h.RadiusMm / 1000f;
        Vector3 centre = WorldSpace.ToScene((int)h.X, (int)h.Y);
        // The node sits at the ground height under the centre, so grid heights are offsets from
        // baseY.
        float baseY = height(centre.X, centre.Z);

        var material = new ShaderMaterial { Shader = PoolShader };
        material.SetShaderParameter("pool_colour", look.Fire ? _firePool : _pool);
        material.SetShaderParameter("dark_colour", look.Fire ? _fireDark : _dark);
        material.SetShaderParameter("glow_colour", look.Fire ? _fireGlow : _glow);
        material.SetShaderParameter("radius", radius);
        material.SetShaderParameter("fill_alpha", look.FillAlpha);
        material.SetShaderParameter("mottle", look.Mottle);
        material.SetShaderParameter("mottle_scale", look.MottleScale);
        material.SetShaderParameter("glow_bias", look.GlowBias);
        // Gives each hazard id a steady mottle seed in [0, 97).
        material.SetShaderParameter("seed", (float)h.Id * 7.31f % 97f);
        // Starts unarmed and unpulsed until the first Shade.
        material.SetShaderParameter("arm", 0f);
        material.SetShaderParameter("pulse", 0f);

        var node = new MeshInstance3D
        {
            Name = $"Hazard{h.Id}",
            Mesh = Grid(radius + Margin, centre, baseY, height),
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Layers = 4u,
            Position = new Vector3(centre.X, baseY, centre.Z),
        };
        _parent.AddChild(node);
        return node;
    }

    private static ArrayMesh Grid(float half, Vector3 centre, float baseY, Func<float, float, float> height)
    {
        // A grid of 12 cells has 13 vertices a side, so 169 vertices and 864 indices.
        const int side = Cells + 1;
        var verts = new Vector3[side * side];
        for (int row = 0; row < side; row++)
        {
            for (int col = 0; col < side; col++)
            {
                float x = -half + 2f * half * col / Cells;
                float z = -half + 2f * half * row / Cells;
                // Samples the ground at the world point and subtracts baseY, because the node is
                // already placed at baseY. Lift keeps the sheet just above the ground.
                verts[row * side + col] = new Vector3(x, height(centre.X + x, centre.Z + z) - baseY + Lift, z);
            }
        }

        var indices = new int[Cells * Cells * 6];
        int next = 0;
        for (int row = 0; row < Cells; row++)
        {
            for (int col = 0; col < Cells; col++)
            {
                int topLeft = row * side + col;
                int topRight = topLeft + 1;
                int bottomLeft = topLeft + side;
                int bottomRight = bottomLeft + 1;
                // Both triangles of each cell share one winding, so the whole sheet faces one way.
                indices[next++] = topLeft;
                indices[next++] = topRight;
                indices[next++] = bottomLeft;
                indices[next++] = topRight;
                indices[next++] = bottomRight;
                indices[next++] = bottomLeft;
            }
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        arrays[(int)Mesh.ArrayType.Index] = indices;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    private readonly record struct KindLook(float FillAlpha, float Mottle, float MottleScale, float GlowBias, bool Fire = false);

    private sealed class Pool
    {
        public HazardWire Wire;
        public long LastPulse;
        public bool Shown;

        public Pool(HazardWire wire, Node3D node)
        {
            Wire = wire;
            Node = node;
            // Starts at -1 so beat 0 counts as a new beat.
            LastPulse = -1L;
        }

        public Node3D Node { get; }

        /// <summary>
        /// Holds only for nodes made by Build, which always gives a MeshInstance3D with a
        /// ShaderMaterial override.
        /// </summary>
        public ShaderMaterial Material => (ShaderMaterial)((MeshInstance3D)Node).MaterialOverride;

        public void Free() => ViewMath.Retire(Node);
    }
}
