/*
 * Draws the ground surfaces reported by server snapshots and the short effects their changes set
 * off. Update reads the strips only when the version changes, decoding each strip's tile codes
 * into a tile map keyed by tile, and compares them with the previous map to start steam or ember
 * effects and track fades. Layout then turns the sorted tiles into per-type instance transforms,
 * with per-tile variation taken from a coordinate hash. It also places flame tufts and one shared
 * light. One-shot effects are pooled up to a cap and aged each Update by the frame step.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.World;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Ground surfaces (tar, fire, water, rot) and their emissions.
///
/// Each ground type is drawn as one MultiMeshInstance3D per mesh part. It is
/// rebuilt whenever the snapshot version changes. Tiles flagged as ending
/// shrink away over FadeMs. Fire turning to water starts a steam puff, and tar
/// or rot catching fire starts an ember burst. Burning tiles also get a flame
/// tuft and share one flickering light.
/// </summary>
public sealed class SurfaceView
{
    /// <summary>ms a tile flagged as ending takes to shrink away.</summary>
    public const int FadeMs = 1000;

    /// <summary>
    /// Lift raises ground tiles off the terrain and also serves as the smallest scale a one-shot
    /// may shrink to.
    /// </summary>
    private const float Lift = 0.010f;
    private const float GroundScale = 1.2f;
    private const float Drift = 0.016f;
    private const int MaxOneShots = 24;
    private const int OneShotMs = 900;

    /// <summary>Tile slots per world axis; a tile key is tz * TilesPerSide + tx.</summary>
    private const int TilesPerSide = 2048;

    private readonly Node3D _root;
    private readonly ActorKit _kit;
    private readonly Mats _mats;
    private readonly Func<int, int, Vector3> _toScene;

    /// <summary>
    /// Indexed by the surface code 1 to 4; slot 0 is never filled.
    /// </summary>
    private readonly Piece[] _ground = new Piece[5];
    private readonly List<Transform3D>[] _at = new List<Transform3D>[5];
    private readonly List<Transform3D> _flameAt = new();
    private readonly Piece _flames;

    /// <summary>
    /// Maps tile key to code: the low three bits are the surface type and bit 8 flags a tile that
    /// is ending. _next is scratch that Read fills and then swaps in.
    /// </summary>
    private Dictionary<int, byte> _tiles = new();
    private Dictionary<int, byte> _next = new();
    /// <summary>
    /// Holds the time a tile was first seen flagged as ending; its fade is timed from here.
    /// </summary>
    private readonly Dictionary<int, long> _endingSince = new();
    /// <summary>
    /// Used first as scratch for stale fade keys, then as the sorted key list Layout walks.
    /// </summary>
    private readonly List<int> _order = new();

    private readonly List<SurfaceStripWire> _strips = new();
    private readonly TimedFx<OneShotFx> _oneShots = new();

    // flickering light over burning tiles
    private readonly OmniLight3D _fireLight;
    private float _fireEnergy;

    private long _clockMs = long.MinValue;
    private long _version = -1;
    private float _stepMs;

    /// <summary>One-shot starts so far; reported by Probe.</summary>
    public int SteamPuffs { get; private set; }
    public int EmberBursts { get; private set; }

    public SurfaceView(Node3D parent, ActorKit kit, Func<int, int, Vector3> toScene)
    {
        _kit = kit;
        _toScene = toScene;
        _mats = new Mats(kit);
        _root = new Node3D { Name = "Surfaces" };
        parent.AddChild(_root);

        for (int t = 1; t <= 4; t++)
        {
            string name = GroundOf((SurfaceType)t);
            _ground[t] = new Piece(_root, name, kit.Instance(name), _mats);
            _at[t] = new List<Transform3D>();
        }
        _flames = new Piece(_root, "flame_tuft", kit.Instance("flame_tuft"), _mats);

        _fireLight = new OmniLight3D { Name = "FireLight", LightColor = new Color("ffb060"), OmniRange = 6f, Visible = false, ShadowEnabled = false };
        _root.AddChild(_fireLight);
    }

    public bool Loaded => _ground[(int)SurfaceType.Tar].Loaded;

    public void Update(IEnumerable<SurfaceStripWire> strips, long version, long nowMs, Func<float, float, float> height)
    {
        // On the first call there is no previous clock, so the step is 0.
        _stepMs = _clockMs == long.MinValue ? 0 : nowMs - _clockMs;
        _clockMs = nowMs;

        bool changed = version != _version;
        if (changed)
        {
            _version = version;
            Read(strips, nowMs, height);
        }
        // Layout also runs on every frame while a tile is fading, so the shrink animates even when
        // no new snapshot arrives.
        if (changed || _endingSince.Count > 0) Layout(nowMs, height);

        // Flicker keeps the energy between 90% and 100% of the level Layout chose.
        if (_fireLight.Visible) _fireLight.LightEnergy = _fireEnergy * (0.9f + 0.1f * Mathf.Sin(nowMs * 0.017f));
        OneShots();
    }

    public string Probe()
    {
        Span<int> byType = stackalloc int[5];
        foreach (byte code in _tiles.Values) byType[code & 7]++;
        return $"tiles={_tiles.Count} tar={byType[(int)SurfaceType.Tar]} fire={byType[(int)SurfaceType.Fire]} water={byType[(int)SurfaceType.Water]} rot={byType[(int)SurfaceType.Rot]} flames={_flames.Count} "
               + $"ending={_endingSince.Count} steam={SteamPuffs} embers={EmberBursts}";
    }

    public void Clear()
    {
        _tiles.Clear();
        _endingSince.Clear();
        _version = -1;
        // Each type gets a fresh empty list that is also kept in _at, so every piece draws zero
        // instances.
        for (int t = 1; t <= 4; t++) _ground[t].Set(_at[t] = new List<Transform3D>());
        _flames.Set(new List<Transform3D>());
        _fireLight.Visible = false;
        _oneShots.Clear(0, (_, o) => ViewMath.Retire(o.Node));
    }

    private void Read(IEnumerable<SurfaceStripWire> strips, long nowMs, Func<float, float, float> height)
    {
        // apply strips in id order so a later strip for the same tile wins
        _strips.Clear();
        _strips.AddRange(strips);
        _strips.Sort((a, b) => a.Id.CompareTo(b.Id));

        _next.Clear();
        foreach (SurfaceStripWire strip in _strips)
        {
            // Each cell spans 64 tiles, with 32 cells per row, and Half picks the left or right 32
            // tiles. For example, Cell 33, Half 1 and Row 5 give tx0 = 1*64+32 = 96 and tz =
            // 1*64+5 = 69.
            int tx0 = strip.Cell % 32 * 64 + strip.Half * 32;
            int tz = strip.Cell / 32 * 64 + strip.Row;
            for (int i = 0; i < 32; i++)
            {
                byte code = strip.CodeAt(i);
                // Code 0 leaves the tile out of _next, so it disappears when the maps swap.
                if (code == 0) continue;
                _next[tz * TilesPerSide + tx0 + i] = code;
            }
        }

        foreach ((int key, byte code) in _next)
        {
            // A tile with no prior entry counts as type 0, so a new tile never triggers an
            // emission.
            byte was = _tiles.TryGetValue(key, out byte prior) ? (byte)(prior & 7) : (byte)0;
            var to = (SurfaceType)(code & 7);

            // emissions: fire turning to water puffs steam; tar or rot catching fire bursts embers
            if (was == (int)SurfaceType.Fire && to == SurfaceType.Water) OneShot("steam_puff", key, 0.6f, height, () => SteamPuffs++);
            else if (to == SurfaceType.Fire && was is (int)SurfaceType.Tar or (int)SurfaceType.Rot) OneShot("ember_burst", key, 0.35f, height, () => EmberBursts++);

            // TryAdd keeps the first timestamp, so repeated flagged snapshots don't restart the
            // fade. A snapshot without the flag cancels the fade.
            if ((code & 8) != 0) { _endingSince.TryAdd(key, nowMs); }
            else _endingSince.Remove(key);
        }

        // forget fades of tiles that left the stream
        _order.Clear();
        // Keys are gathered first because a dictionary can't be changed while it is being
        // enumerated.
        foreach (int key in _endingSince.Keys) if (!_next.ContainsKey(key)) _order.Add(key);
        foreach (int key in _order) _endingSince.Remove(key);

        (_tiles, _next) = (_next, _tiles);
        _order.Clear();
        _order.AddRange(_tiles.Keys);
        _order.Sort();
    }

    private void Layout(long nowMs, Func<float, float, float> height)
    {
        for (int t = 1; t <= 4; t++) _at[t].Clear();
        _flameAt.Clear();
        Vector3 firePos = Vector3.Zero;

        foreach (int key in _order)
        {
            var type = (SurfaceType)(_tiles[key] & 7);
            int tx = key % TilesPerSide;
            int tz = key / TilesPerSide;
            // Tile indices are scaled by 1000 and offset by 500 to get the tile centre, so tx 3
            // maps to 3500.
            Vector3 p = _toScene(tx * 1000 + 500, tz * 1000 + 500);
            p.Y = height(p.X, p.Z) + Lift;

            uint h = Hash(tx, tz);
            float ageScale = 1f;
            if (_endingSince.TryGetValue(key, out long since))
            {
                // the tile shrinks over FadeMs
                float t = Mathf.Clamp((nowMs - since) / (float)FadeMs, 0f, 1f);
                // This is smoothstep scaled by 0.85, so the scale never reaches zero. Halfway
                // through, it is 1 - 0.5*0.85 = 0.575, and at the end it is 0.15.
                ageScale = 1f - (t * t * (3 - 2 * t)) * 0.85f;
            }

            // Bits 8 to 11 add up to 15*0.008, so a full-size tile scales between 1.2 and 1.32.
            float s = (GroundScale + ((h >> 8) & 15) * 0.008f) * ageScale;
            // Bits 0 to 7 pick one of 256 yaw steps, and bit 30 mirrors the tile on X.
            var b = new Basis(Vector3.Up, (h & 255) * Mathf.Tau / 256)
                .Scaled(new Vector3(((h >> 30) & 1) == 0 ? s : -s, s, s));
            // Bits 16 to 19 and 20 to 23 shift the tile by up to 7.5*0.016 = 0.12 on each axis,
            // and the shift shrinks with the fade.
            Vector3 offset = new Vector3((((h >> 16) & 15) - 7.5f) * Drift, 0f, (((h >> 20) & 15) - 7.5f) * Drift) * ageScale;
            _at[(int)type].Add(new Transform3D(b, p + offset));

            if (type == SurfaceType.Fire)
            {
                // Flames use their own yaw from bits 12 to 19. Their height factor runs from 0.85
                // to 1.2 according to bits 4 to 6.
                b = new Basis(Vector3.Up, ((h >> 12) & 255) * Mathf.Tau / 256);
                Basis fb = b.Scaled(new Vector3(ageScale, ageScale * (0.85f + ((h >> 4) & 7) * 0.05f), ageScale));
                _flameAt.Add(new Transform3D(fb, p));
                firePos += p;
            }
        }

        for (int t = 1; t <= 4; t++) _ground[t].Set(_at[t]);
        _flames.Set(_flameAt);

        int fires = _flameAt.Count;
        _fireLight.Visible = fires > 0;
        if (fires > 0)
        {
            // The light sits 0.8 above the mean position of the flames.
            _fireLight.Position = firePos / fires + Vector3.Up * 0.8f;
            // Five fires give energy 0.6+0.4 = 1.0 and range 4+1.25 = 5.25. Both limits are
            // reached at 20 fires.
            _fireEnergy = Mathf.Min(0.6f + fires * 0.08f, 2.2f);
            _fireLight.OmniRange = Mathf.Min(4f + fires * 0.25f, 9f);
        }
    }

    private void OneShot(string piece, int key, float rise, Func<float, float, float> height, Action counted)
    {
        // When the pool is full, no model is made and the counter is not bumped.
        Node3D model = _oneShots.Count < MaxOneShots ? _kit.Instance(piece) : null;
        if (model == null) return;
        counted();
        _mats.Apply(model);

        int tx = key % TilesPerSide;
        int tz = key / TilesPerSide;
        Vector3 p = _toScene(tx * 1000 + 500, tz * 1000 + 500);
        p.Y = height(p.X, p.Z);
        model.Position = p;
        model.Scale = Vector3.One * 0.6f;
        _root.AddChild(model);
        // Age starts at minus this frame's step, and OneShots runs later in the same Update with
        // that step.
        _oneShots.Add(new OneShotFx { Node = model, Y0 = p.Y, Rise = rise, Age = -_stepMs, Life = OneShotMs });
    }

    private void OneShots()
    {
        _oneShots.Tick(0, _stepMs, (_, o, _) =>
        {
            // The fraction of life used picks the look. Scale grows from 0.6 toward 1.3 and fades
            // out linearly over the last 30%, so at f = 0.85 it is 1.195*0.5 ≈ 0.6. A fraction of
            // 1 or more reports the effect as finished.
            float f = o.Age / o.Life;
            if (f >= 1f) return true;
            float grow = 0.6f + 0.7f * f;
            float fade = f < 0.7f ? 1f : 1f - (f - 0.7f) / 0.3f;
            o.Node.Scale = Vector3.One * Mathf.Max(grow * fade, Lift);
            o.Node.Position = o.Node.Position with { Y = o.Y0 + o.Rise * f };
            return false;
        }, (_, o) => ViewMath.Retire(o.Node));
    }

    private static uint Hash(int tx, int ty)
    {
        // Integer products wrap, and the multiply, xor and shift mixing gives each tile a fixed
        // pseudo-random word. Because of this, its look stays the same across rebuilds.
        int h = tx * unchecked((int)0x9E3779B1) ^ ty * unchecked((int)0x85EBCA77);
        h = (h ^ (int)((uint)h >> 15)) * 0x2C1B3C6D;
        return (uint)(h ^ (int)((uint)h >> 12));
    }

    private static string GroundOf(SurfaceType t) => t switch
    {
        SurfaceType.Tar => "surface_tar",
        SurfaceType.Fire => "surface_scorch",
        SurfaceType.Water => "surface_water",
        SurfaceType.Rot => "surface_rot",
        _ => "",
    };

    /// <summary>One mesh part of one ground type, drawn as a MultiMesh so a burning
    /// meadow is a handful of draw calls. Every part gets the tile's transform
    /// times its own local offset.</summary>
    private sealed class Piece
    {
        private readonly List<(MultiMeshInstance3D, Transform3D)> _parts = new();
        private int _count;

        public Piece(Node3D parent, string name, Node3D model, Mats mats)
        {
            // Without a model the piece has no parts and reports itself as not loaded.
            if (model == null) return;
            Collect(parent, name, model, Transform3D.Identity, mats);
            // Only the mesh resources are kept, and the source node is freed.
            model.Free();
        }
        public bool Loaded => _parts.Count > 0;

        /// <summary>Instances drawn; read by Probe.</summary>
        public int Count => _count;

        public void Set(List<Transform3D> at)
        {
            _count = at.Count;
            foreach ((MultiMeshInstance3D part, Transform3D local) in _parts)
            {
                MultiMesh mm = part.Multimesh;
                // Capacity at least doubles and never shrinks, so 10 slots that need 11 become 20.
                // VisibleInstanceCount hides the unused slots.
                if (mm.InstanceCount < at.Count) mm.InstanceCount = Math.Max(at.Count, mm.InstanceCount * 2);
                mm.VisibleInstanceCount = at.Count;
                // Each part keeps its local offset inside the model, applied after the tile
                // transform.
                for (int i = 0; i < at.Count; i++) mm.SetInstanceTransform(i, at[i] * local);
            }
        }

        private void Collect(Node3D parent, string name, Node n, Transform3D local, Mats mats)
        {
            // Transforms build up down the tree, so nested meshes keep their placement relative to
            // the model root.
            if (n is Node3D n3) local *= n3.Transform;
            if (n is MeshInstance3D mi && mi.Mesh != null)
            {
                string meshName = n.Name.ToString();
                var m = new MultiMeshInstance3D
                {
                    Name = name + "_" + meshName,
                    Multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mi.Mesh, InstanceCount = 0 },
                    MaterialOverride = mats.For(meshName, name),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                parent.AddChild(m);
                _parts.Add((m, local));
            }
            // Every descendant is visited, so meshes under non-mesh nodes are still collected.
            foreach (Node c in n.GetChildren()) Collect(parent, name, c, local, mats);
        }
    }

    private sealed class Mats
    {
        private readonly CozyKit _kit;
        private readonly ShaderMaterial _solid;
        private readonly ShaderMaterial _tar;

        public Mats(ActorKit kit)
        {
            _kit = kit.Cozy;
            _solid = _kit.Cozy();
            // The tar material is a copy of the solid one with a lower roughness.
            _solid.SetShaderParameter("contact_ao", 0f); // ground under ground, not contact shadow
            _tar = (ShaderMaterial)_solid.Duplicate();
            _tar.SetShaderParameter("roughness", 0.28f);
        }

        /// <summary>
        /// Meshes in the Mat or Paint role get the shared ground material, or the tar copy on the
        /// tar piece. Other meshes use the kit's material for that mesh name.
        /// </summary>
        public Material For(string meshName, string piece = "") => CozyKit.RoleOf(meshName) switch
        {
            MeshRole.Mat or MeshRole.Paint => piece == "surface_tar" ? _tar : _solid,
            _ => _kit.ForMesh(meshName),
        };

        public void Apply(Node n)
        {
            foreach (MeshInstance3D mi in NodeTree.Descendants<MeshInstance3D>(n))
            {
                // No piece name is passed here, so one-shot effects never receive the tar
                // material.
                mi.MaterialOverride = For(mi.Name.ToString());
                mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            }
        }
    }

    /// <summary>A burst plays once at its tile and is freed; the pool caps the worst case.</summary>
    private sealed class OneShotFx : TimedItem
    {
        public required Node3D Node;
        public float Y0;
        public float Rise;
    }
}
