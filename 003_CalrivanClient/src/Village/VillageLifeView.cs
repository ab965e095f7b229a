using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.World;
using Calrivan.ClientCore;
using Calrivan.World.Ports;
using Calrivan.World.Village;

namespace Calrivan.Client.Village;

/// <summary>
///     The lived <b>village</b>: each villager walks, rests and works on the
///     shared world clock following <see cref="VillagePlan"/>, holds the
///     village's own prop presets, and the house doors open and close with
///     the plan.
/// </summary>
public partial class VillageLifeView : Node3D
{
    // ── turning ─────────────────────────────────────────────────────────
    /// <summary>
    ///     The rate handed to the on-spot turner when the villager turns
    ///     toward where they are walked to; the angle does not snap.
    /// </summary>
    private const float TurnRate = 9f;

    // ── walking ─────────────────────────────────────────────────────────
    // The locomotion clips were authored at 1.15 m/s; a pace faster or
    // slower is a PLAYBACK-RATE scale so the legs keep pace with the ground.
    private const float WalkClipSpeed = 1.15f;

    // ── doors ───────────────────────────────────────────────────────────
    private const float DoorSwingDegrees = 100f;

    // Each villager's looping clips are offset within this span so they do
    // not all start together.
    private const long CycleSpreadMs = 4000;

    // ────────────────────────────────────────────────────────────────────

    private readonly NetSimHost _host;
    private readonly VillageData _data;
    private readonly ActorKit _kit;

    // Props dropped because the rig has no bone for them.
    private int _loose;

    /// <summary>
    ///     Prop presets by id: model, bone, scale, offset and rotation.
    /// </summary>
    private readonly Dictionary<string, PropDef> _props;

    private VillagePlan _plan;
    // A seeked clock wins over both the server's and the local one, so a
    // test can look at any time of day without waiting for it.
    private long? _fixedClockMs;
    private long _localStartMs;
    private int _facingWalked;
    private int _facingAhead;
    private readonly List<Villager> _villagers = [];
    private readonly List<DoorFx> _doors = [];

    // Where door sounds go; silent until a speaker is set.
    public IWorldSfx Sound { get; set; } = SilentSfx.Instance;

    /// <summary>The world's heights — the chosen map's, like everything else.</summary>
    public Func<float, float, float> GroundHeight { get; set; } = (_, _) => 0f;

    public VillageLifeView(NetSimHost host, VillageData data, ActorKit kit,
        System.Collections.Generic.Dictionary<string, JsonElement> props)
    {
        Name = "VillageLifeView";
        _host = host;
        _data = data;
        _kit = kit;
        _props = new Dictionary<string, PropDef>(StringComparer.Ordinal);
        // Bone is required, and GetProperty throws without it. Model defaults to empty, and scale
        // defaults to 1.
        foreach (var (id, p) in props)
            _props[id] = new PropDef(
                p.TryGetProperty("model", out var m) ? m.GetString()! : "",
                p.GetProperty("bone").GetString()!,
                p.TryGetProperty("scale", out var s) ? s.GetSingle() : 1f,
                Vec(p, "offset"), Vec(p, "rot"));
    }

    public override void _Ready()
    {
        // The local clock counts from when the view enters the scene.
        _localStartMs = (long)Time.GetTicksMsec();
        foreach (var v in _data.Villagers) AddVillager(v);
        foreach (var d in _data.Doors) AddDoor(d);
    }

    public override void _ExitTree() => _kit.Release();

    /// <summary>Seek the village clock (global day cycle ms). Null → back to live.</summary>
    public void SetClock(long? dayClockMs) => _fixedClockMs = dayClockMs;

    public void SetClockMs(long dayClockMs) => _fixedClockMs = dayClockMs;

    /// <summary>
    /// The clamp keeps the result inside the given day. Day 2 at 500‰ of a 720,000 ms cycle is
    /// 1,440,000 + 360,000 = 1,800,000 ms.
    /// </summary>
    public void SetClockPermille(int day, int permille) =>
        _fixedClockMs = (long)day * CycleMs() + (long)CycleMs() * Math.Clamp(permille, 0, 999) / 1000;

    /// <summary>
    ///     The <c>[day, golden, night]</c> light mix at a permille of the day.
    /// </summary>
    public static Vector3I LookWeights(int permille)
    {
        var l = DayClock.Light(permille);
        return new Vector3I(l.Day, l.Golden, l.Night);
    }

    /// <summary>
    ///     The <c>[day, golden, night]</c> look weights at a world clock
    ///     reading, over the current day cycle length.
    /// </summary>
    public Vector3I LookWeightsAt(long dayClockMs)
    {
        var (day, golden, night) = DayLook.Weights(dayClockMs, CycleMs());
        return new Vector3I(day, golden, night);
    }

    /// <summary>Whether the lamps are lit at this permille of the day.</summary>
    public static bool LightsOn(int permille) => DayClock.LightsOn(permille);

    public long NowMs() => ClockMs(CycleMs());

    // ── day cycle ───────────────────────────────────────────────────────
    public override void _Process(double delta)
    {
        var cycle = CycleMs();
        var t = ClockMs(cycle);
        var day = t / cycle;
        // The plan is rebuilt whenever the day or the cycle length changes.
        var dayMs = (int)(t - day * cycle);

        // The plan is built lazily on the first frame and again whenever the day number or cycle
        // length changes.
        if (_plan is null || _plan.Day != day || _plan.CycleMs != cycle)
            _plan = VillagePlan.Build(_data, day, cycle);

        var client = _host?.Client;
        // The client is pointed at this village's data only when it holds another, so a live
        // client sees the same villagers.
        if (client is not null && !ReferenceEquals(client.Village, _data))
            client.Village = _data;

        var dt = (float)delta;
        // A per-villager offset spreads the looping clips so they do not
        // start together.
        for (var i = 0; i < _villagers.Count; i++)
        {
            // The offset depends only on the list index, so each villager keeps the same phase
            // from frame to frame. The second argument is that offset as a 0–1 fraction of the
            // spread.
            var off = Cosmetic.Offset((uint)i, 28945u, CycleSpreadMs);
            _villagers[i].Actor.ClockLoops(t + off, off / (float)CycleSpreadMs);
            Draw(_villagers[i], _plan.Sample(i, dayMs), dt);
        }

        foreach (var d in _doors)
            DrawDoor(d, _plan.DoorOpen(d.Data.Id, dayMs) / 1000f);
    }

    /// <summary>Probe: what the village looks like this frame, named for tests.</summary>
    public string ProbeText()
    {
        var cycle = CycleMs();
        var t = ClockMs(cycle);
        var sb = new StringBuilder();
        var inv = CultureInfo.InvariantCulture;
        // Permille is the fraction of the current day in thousandths: t 1,800,000 over cycle
        // 720,000 is day 2 and permille 500.
        sb.Append(inv, $"village day={t / cycle} permille={t % cycle * 1000 / cycle}");
        foreach (var v in _villagers)
            sb.Append(inv, $" {v.Data.Name}:{(v.Actor.Visible ? 1 : 0)}:{v.Clip}:{v.Hold}@{v.Actor.Position.X:0.0},{v.Actor.Position.Z:0.0}");
        foreach (var d in _doors) sb.Append(inv, $" door_{d.Data.Id}={(d.Leaf.Visible ? 1 : 0)}");
        sb.Append(inv, $" facing={_facingAhead}/{_facingWalked} loose={_loose}");
        return sb.ToString();
    }

    // Every walking frame with a head target: how often the body actually
    // FACES where it walks. A villager is facing where it walks when the
    // heading lies within ~45 degrees of the body's forward axis
    // `(sin yaw, cos yaw)`, i.e. their dot product is at least cos 45°.
    private void CountFacing(float yaw, int headX, int headZ)
    {
        var head = new Vector2(headX, headZ).Normalized();
        _facingWalked++;
        if (new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw)).Dot(head) >= 0.7071f) _facingAhead++;
    }

    /// <summary>
    /// Below 60,000 ms, or before the welcome, the cycle falls back to 720,000 ms.
    /// </summary>
    private int CycleMs() => _host?.Client is { Welcomed: true, Welcome.DayCycleMs: >= 60000 } c
        ? (int)c.Welcome.DayCycleMs : 720000;

    private long ClockMs(int cycle)
    {
        if (_fixedClockMs is { } a) return a;
        var c = _host?.Client;
        // A negative server reading is ignored and falls through to the local clock.
        if (c is { Welcomed: true } && c.DayClockMs(_host!.NowMs) is { } server && server >= 0) return server;
        // Offline or before the welcome: the local ticks, started 320‰
        // into the day.
        return DayClock.OffsetMs(cycle, 320) + (long)Time.GetTicksMsec() - _localStartMs;
    }

    // ── cast ────────────────────────────────────────────────────────────

    private void AddVillager(VVillager v)
    {
        // This copy of the default outfit lets a villager's slots override it without touching the
        // shared table.
        Dictionary<string, string> slots = new(AppearanceTables.OutfitSlots[0], StringComparer.Ordinal);
        foreach (var (slot, part) in v.Slots)
            slots[slot] = part;

        // The same character actor every human is built from, dressed in
        // the default outfit with the villager's own slots on top.
        var actor = new CharacterActor { Name = $"Villager_{v.Name}", Visible = false, ClockedLoops = true };
        AddChild(actor);
        // A villager whose rig fails setup is freed and never added to the list.
        if (!actor.Setup(_kit, $"human_{v.Build}", slots, Colors.White, 0f))
        {
            actor.QueueFree();
            return;
        }

        actor.BuildTree(_kit.HumanClips, "idle", "walk", []);
        _villagers.Add(new Villager { Data = v, Actor = actor });
    }

    // ── one villager, one frame ─────────────────────────────────────────

    private void Draw(Villager v, VPose pose, float dt)
    {
        var actor = v.Actor;
        actor.Visible = pose.Visible;
        if (!pose.Visible)
        {
            // Off stage (asleep, abed): the next appearance PLACES rather
            // than walks in from the last seen stop.
            v.Placed = false;
            return;
        }

        // Plan positions are millimetres: 2500 becomes 2.5 m. Height comes from the ground at that
        // spot.
        var x = pose.Pos.X / 1000f;
        var z = pose.Pos.Z / 1000f;
        actor.Position = new Vector3(x, GroundHeight(x, z), z);

        // The body aims the way they walk; stood still it holds the way
        // they were last walked — never snapped, the turner swings the body
        // toward the target. The first frame faces at once, with nothing
        // to blend from.
        var target = pose.HeadX != 0 || pose.HeadZ != 0
            ? Mathf.Atan2(pose.HeadX, pose.HeadZ)
            : v.Yaw;
        v.Yaw = v.Placed ? v.Turn.Turn(actor, v.Yaw, target, TurnRate, !pose.Moving, dt) : target;
        v.Placed = true;
        actor.Rotation = new Vector3(0, v.Yaw, 0);
        if (pose.Moving && (pose.HeadX != 0 || pose.HeadZ != 0))
            CountFacing(v.Yaw, pose.HeadX, pose.HeadZ);

        SetHold(v, pose.Hold);

        // A planted move outranks a turn, which outranks posture.
        if (v.Turn.Stepping)
        {
            // While the turner steps, its side is shown as the clip name and the act cycle is
            // cleared.
            v.Clip = v.Turn.Side;
            v.Cycle = -1;
        }
        else if (pose.Moving)
        {
            if (actor.State != "loco") actor.PlayLocomotion(0.15f);
            // The village's walking pace, as a playback rate of the walk clip.
            actor.SetLocomotion(1f, _data.WalkMmPerS / 1000f / WalkClipSpeed);
            v.Clip = "walk";
            v.Cycle = -1;
        }
        else
        {
            // The first offered clip the body carries, else plain "idle"
            // on the locomotion blend.
            var clip = "idle";
            foreach (var offered in pose.Clip)
                if (offered == "idle" || actor.HasClip(offered)) { clip = offered; break; }
            if (clip == "idle")
            {
                if (actor.State != "loco") actor.PlayLocomotion(0.15f);
                actor.SetLocomotion(0f, 1f);
                v.Cycle = -1;
            }
            else
            {
                // A timed act's cycle number is ActMs / EveryMs, so ActMs 9000 over EveryMs 4000
                // gives cycle 2 and the clip restarts when it ticks to 3. EveryMs 0 gives cycle 0
                // and never divides by zero.
                var cycle = pose.EveryMs > 0 ? pose.ActMs / pose.EveryMs : 0;
                // A timed act plays again with each new cycle; an untimed one
                // restarts only when another clip has taken over.
                if (cycle != v.Cycle || pose.EveryMs == 0 && actor.State != clip && !actor.ActionFinished && v.Clip != clip)
                    actor.Play(clip, 0.2f);
                else if (actor.ActionFinished)
                    actor.PlayLocomotion(0.25f);
                v.Cycle = cycle;
            }
            v.Clip = clip;
        }

        // Step runs once per frame, after every clip choice above, so a new clip blends in on the
        // same frame.
        actor.Step(dt, dt);
    }

    private void SetHold(Villager v, string hold)
    {
        // An unchanged hold returns early so props are not hidden and reshown each frame.
        if (hold == v.Hold) return;
        foreach (var kv in v.Props) kv.Value.Visible = false;
        v.Hold = hold;
        if (hold.Length == 0) return;

        // Only the part after the first colon names the preset. With no colon, IndexOf gives -1
        // and the whole string is used.
        var prop = hold[(hold.IndexOf(':') + 1)..];
        if (!v.Props.TryGetValue(prop, out var node))
        {
            node = MakeProp(prop, out var def);
            // Hold is already updated, so an unknown preset or a model that fails to load is not
            // tried again until the hold changes.
            if (node is null || def is null) return;
            // Hung on the preset's bone with its rotation, scale and offset.
            v.Actor.Attach(node, def.Bone, new Transform3D(
                Basis.FromEuler(def.Rot * Mathf.DegToRad(1), EulerOrder.Yxz).Scaled(Vector3.One * def.Scale),
                def.Offset));
            // When Attach leaves the node without a parent, no bone took it. The node is freed at
            // once, and it is not cached, so the next hold of this prop tries again.
            if (node.GetParent() is null)
            {
                // A prop with no socket on this rig is NAMED, never hung
                // loose in the middle of the man.
                GD.PushError($"village: prop {prop} has no bone {def.Bone} on {v.Data.Name}");
                node.Free();
                _loose++;
                return;
            }
            v.Props[prop] = node;
        }
        node.Visible = true;
    }

    /// <summary>The village's own presets — no asset path of its own.</summary>
    private Node3D MakeProp(string id, out PropDef def)
    {
        if (!_props.TryGetValue(id, out def)) return null;
        // The axe is built in code whatever Model says, but it still needs a preset entry for its
        // bone and transform.
        if (id == "axe") return Axe();
        var root = _kit.Instance(def.Model);
        if (root is not null) Paint(root);
        return root;
    }

    /// <summary>
    ///     A textured surface keeps its texture through the kit's shared soft
    ///     material; an untextured one takes the shared solid material. Every
    ///     mesh goes on render layer 3.
    /// </summary>
    private void Paint(Node n)
    {
        foreach (var m in NodeTree.Descendants<MeshInstance3D>(n))
        {
            Material paint;
            if (CozyKit.SoftTexture(m) is { } texture)
                paint = _kit.Cozy.SoftShared(texture);
            else
                paint = _kit.Cozy.Solid;
            for (var i = 0; i < (m.Mesh?.GetSurfaceCount() ?? 0); i++)
                m.SetSurfaceOverrideMaterial(i, paint);
            m.Layers = 0b100;
        }
    }

    /// <summary>A built axe: a timber haft and a dark steel head.</summary>
    private Node3D Axe()
    {
        var axe = new Node3D { Name = "axe" };
        axe.AddChild(Box(new Vector3(0.035f, 0.72f, 0.035f), new Vector3(0, 0.22f, 0), _kit.Swatch("timber", new Color(0.55f, 0.4f, 0.26f, 1))));
        axe.AddChild(Box(new Vector3(0.05f, 0.14f, 0.2f), new Vector3(0, 0.52f, 0.08f), _kit.Swatch("steel_dark", new Color(0.3f, 0.31f, 0.33f, 1))));
        return axe;
    }

    private static MeshInstance3D Box(Vector3 size, Vector3 at, Color color) => new()
    {
        Mesh = new BoxMesh { Size = size }, Position = at, Layers = 0b100,
        MaterialOverride = new StandardMaterial3D { AlbedoColor = color, Roughness = 0.9f },
    };

    // ── doors ───────────────────────────────────────────────────────────
    // Each door: a dark doorway quad and a plank leaf on a side hinge, both
    // shown only while the door stands open, the leaf swinging with it.
    private void AddDoor(VDoor d)
    {
        // Side is the outward direction in the ground plane, and along is side turned a quarter.
        // As basis columns they make the door's local Z point out of the house.
        var side = new Vector3(d.OutX / 1000f, 0, d.OutZ / 1000f).Normalized();
        var along = new Vector3(side.Z, 0, -side.X);
        var w = d.WidthMm / 1000f;
        var h = d.HeightMm / 1000f;
        var pivot = new Node3D
        {
            Name = $"Door_{d.Id}",
            Transform = new Transform3D(new Basis(along, Vector3.Up, side),
                new Vector3(d.Face.X / 1000f, d.SillMm / 1000f, d.Face.Z / 1000f)),
        };

        AddChild(pivot);
        var dark = new MeshInstance3D
        {
            Name = "Doorway", Mesh = new QuadMesh { Size = new Vector2(w, h) },
            Position = new Vector3(0, h / 2, 0.1f), Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.07f, 0.05f, 0.035f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            },
        };

        pivot.AddChild(dark);
        // The hinge sits at the left edge, 0.13 m out, just ahead of the doorway quad at 0.1 m.
        // The leaf is shifted half its width so it swings about that edge.
        var axis = new Node3D { Name = "Hinge", Position = new Vector3(-w / 2, 0, 0.13f) };
        pivot.AddChild(axis);
        var leaf = Box(new Vector3(w, h, 0.06f), new Vector3(w / 2, h / 2, 0), _kit.Swatch("plank", new Color(0.42f, 0.29f, 0.18f, 1)));
        leaf.Name = "Leaf";
        // The leaf renders on layer 1, unlike props and axe boxes on layer 3.
        leaf.Layers = 0b001;
        leaf.Visible = false;
        axis.AddChild(leaf);
        _doors.Add(new DoorFx { Data = d, Pivot = axis, Leaf = leaf, Dark = dark });
    }

    private void DrawDoor(DoorFx d, float open)
    {
        var was = d.WasOpen;
        // Anything at or under 1% open counts as shut.
        var now = open > 0.01f;
        // WasOpen is null on a door's first frame, so its starting state plays no sound.
        // GlobalPosition needs the pivot in the tree.
        if (was is { } prev && prev != now && d.Pivot.IsInsideTree())
            Sound.Play(now ? "door_open" : "door_close", d.Pivot.GlobalPosition);
        d.WasOpen = now;
        d.Leaf.Visible = now;
        d.Dark.Visible = now;
        if (now)
            d.Pivot.Rotation = new Vector3(
                0, -Mathf.DegToRad(DoorSwingDegrees) * Mathf.SmoothStep(0, 1, open), 0);
    }

    private static Vector3 Vec(JsonElement p, string key)
    {
        if (!p.TryGetProperty(key, out var e)) return Vector3.Zero;
        // A present offset or rot must be an array of at least three numbers.
        return new Vector3(e[0].GetSingle(), e[1].GetSingle(), e[2].GetSingle());
    }

    private sealed record PropDef(string Model, string Bone, float Scale, Vector3 Offset, Vector3 Rot);

    private sealed class Villager
    {
        public required VVillager Data;
        public required CharacterActor Actor;
        public float Yaw;
        public bool Placed;
        public readonly Dictionary<string, Node3D> Props = new(StringComparer.Ordinal);
        public string Hold = "";
        public string Clip = "";
        public int Cycle = -1;
        public readonly TurnOnSpot Turn = new();
    }

    private sealed class DoorFx
    {
        public required VDoor Data;
        public required Node3D Pivot;
        public required MeshInstance3D Leaf;
        public required MeshInstance3D Dark;
        public bool? WasOpen;
    }
}
