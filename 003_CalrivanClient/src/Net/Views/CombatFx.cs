using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Calrivan.Client.Game;
using Calrivan.ClientCore;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// World-space combat presentation: spell bolts and their landing flares,
/// impact bursts, rings and ripples, floating numbers, camera shake and
/// kick, hitstop and controller rumble. <see cref="Tick"/> drives every
/// timed item.
/// </summary>
public partial class CombatFx : Node3D
{
    const int TrailSegments = 10;
    const float HotHead = 0.45f;
    const float TrailSaturation = 1.35f;
    const float TailHueShift = 0.04f;
    const float TailDim = 0.7f;
    const float TailCatchS = 0.12f;
    const float EmberLifeS = 0.55f;
    const float EmberSizeM = 0.06f;
    const float EmberEnergy = 1f;
    const float EmberTurbulenceScale = -1.51f;
    const float FlashSeconds = 0.28f;
    const float FlashGrowth = 1.6f;
    const float FlashLightPerM = 4f;
    const float FlashLight = 3f;
    const float FlashEnergy = 2.4f;
    const float BoltLight = 1.6f;
    const int BoltPool = 8;
    const float SplashDropM = 0.7f;

    public CombatFeelSettings Feel { get; set; } = CombatFeelSettings.Default;

    public HitFeel Tune { get; set; } = HitFeel.Load();

    IWorldSfx _sound = SilentSfx.Instance;
    IWorldSfx _tracedSound = new TracedSfx(SilentSfx.Instance);

    /// <summary>The world sound player; wrapped in a tracing player while
    /// combat tracing is on.</summary>
    public IWorldSfx Sound
    {
        get => CombatTrace.On ? _tracedSound : _sound;
        set
        {
            // Writing back the player or its traced wrapper, as read from the getter, is ignored,
            // so the player is never wrapped twice.
            if (ReferenceEquals(value, _sound) || ReferenceEquals(value, _tracedSound)) return;
            _sound = value;
            // The traced wrapper is built once per assignment, so turning tracing on or off
            // switches players without allocating.
            _tracedSound = new TracedSfx(value);
        }
    }

    public CombatFx()
    {
        Name = "CombatFx";
    }

    /// <summary>Whether weapon trails are enabled in the feel settings.</summary>
    public bool Trails => Feel.WeaponTrails;

    // The bolt node's children: the glowing head, the embers, the trail.
    const int HeadChild = 0;
    const int EmbersChild = 1;
    const int TrailChild = 2;

    int _lastSteered;

    public int BoltsFlown { get; private set; }
    public int Flashes { get; private set; }
    /// <summary>
    /// Flashes count here as well as flights.
    /// </summary>
    public int BoltsAlive => _flights.Count + _flashes.Count;

    /// <summary>A timed bolt from <paramref name="from"/> to <paramref name="to"/>
    /// at <see cref="BoltLook.SpeedMps"/>; it lands (flare, sparks, ring and an
    /// optional splash) when the flight is over.</summary>
    public void Bolt(Vector3 from, Vector3 to, Color colour, in BoltLook look,
        float splashM = 0f, float splashSeconds = 0f)
    {
        var node = TakeBolt(from, to, colour, in look);
        // Floor of 0.02 s keeps a zero-length shot from dividing by zero in StepFlight; for
        // example 12 m at 30 m/s gives 0.4 s.
        var flight = Mathf.Max(from.DistanceTo(to) / look.SpeedMps, 0.02f);
        var b = new Flight { Node = node, From = from, To = to, Colour = colour, Look = look, FlightS = flight,
            SplashM = splashM, SplashS = splashSeconds,
            Life = flight + TailCatchS + EmberLifeS };
        _flights.Add(b);
        StepFlight(b);  // the first frame is the first pose
    }

    /// <summary>An open-ended bolt that flies until <see cref="EndBolt"/>.
    /// Returns the id <see cref="SteerBolt"/> refers to — 0 is taken for
    /// <see cref="Bolt"/>'s timed flights.</summary>
    public int StartBolt(Vector3 at, Vector3 dir, Color colour, in BoltLook look)
    {
        var node = TakeBolt(at, at + dir, colour, in look);
        // Pre-increment starts ids at 1, keeping 0 as the marker StepFlight reads as a timed
        // flight.
        var id = ++_lastSteered;
        var b = new Flight { Node = node, From = at, To = at, Colour = colour, Look = look,
            FlightS = float.PositiveInfinity, Id = id, At = at, Dir = dir.Normalized() };
        _steered[id] = b;
        _flights.Add(b);
        StepFlight(b);
        return id;
    }

    /// <summary>Moves a steered bolt; its heading follows the motion.</summary>
    public void SteerBolt(int id, Vector3 at)
    {
        if (!_steered.TryGetValue(id, out var b)) return;
        var delta = at - b.At;
        var step = delta.Length();
        // Moves under 0.1 mm keep the old heading instead of normalising a near-zero vector; the
        // position still updates.
        if (step > 0.0001f) { b.Dir = delta / step; b.TravelledM += step; }
        b.At = at;
    }

    /// <summary>Ends a steered bolt: with <paramref name="burst"/> it lands
    /// where it is, otherwise it just goes out. Unknown ids are ignored.</summary>
    public void EndBolt(int id, bool burst, float splashM = 0f, float splashSeconds = 0f)
    {
        // The id leaves _steered first, so later SteerBolt or EndBolt calls with it do nothing.
        if (!_steered.Remove(id, out var b)) return;
        // EndAge is where the tail starts shrinking; Life is pushed out from now by the same
        // catch-up and ember time as a timed bolt.
        b.EndAge = b.Age;
        b.Life = b.Age + TailCatchS + EmberLifeS;
        if (burst) { Land(b, b.At, splashM, splashSeconds); return; }
        GoOut(b);
    }

    /// <summary>Steered bolts in the air.</summary>
    public int BoltsSteered => _steered.Count;

    Node3D TakeBolt(Vector3 from, Vector3 to, Color colour, in BoltLook look)
    {
        BoltsFlown++;
        var node = _boltNodes.Take() ?? NewBolt();
        var embers = (GpuParticles3D)node.GetChild(EmbersChild, false);
        SpellGlow.Paint(embers, colour, 1f);
        // Amount is rate times lifetime, the embers alive at once, with a minimum of 1: 20 per
        // second gives 11.
        embers.Amount = Mathf.Max(Mathf.RoundToInt(look.EmbersPerS * EmberLifeS), 1);
        node.GlobalPosition = from;
        // The seed depends only on the endpoint cells, so the same shot gives the same ember
        // pattern wherever it is drawn.
        embers.Seed = SeedAt(from) ^ SeedAt(to);
        // Restart clears particles left over from the node's last use, even when the new bolt
        // emits none.
        embers.Restart(true);
        embers.Emitting = look.EmbersPerS > 0;
        return node;
    }

    /// <summary>A flare on its own: the growing glow quad, its light and
    /// its fade.</summary>
    public void Flare(Vector3 at, Color colour, float sizeM)
    {
        Flashes++;
        var node = _flashNodes.Take() ?? NewFlash();
        node.GlobalPosition = at;
        var e = new Flash { Node = node, Colour = colour, SizeM = sizeM, Life = FlashSeconds };
        _flashes.Add(e);
        StepFlash(e);
    }

    void StepBolts(float dt)
    {
        _flights.Tick(this, dt, static (fx, b, _) => fx.StepFlight(b), static (fx, b) =>
        {
            // Remove is a no-op when EndBolt has already taken the id out.
            if (b.Id != 0) fx._steered.Remove(b.Id);
            fx.RetireBolt(b.Node);
        });
        _flashes.Tick(this, dt, static (_, e, _) => StepFlash(e), static (fx, e) => fx._flashNodes.Put(e.Node));
    }

    /// <summary>One frame of one bolt (timed or steered); true once it is done.</summary>
    bool StepFlight(Flight b)
    {
        var look = b.Look;
        var steered = b.Id != 0;
        var k = steered ? 0f : Mathf.Min(b.Age / b.FlightS, 1f);
        var dir = steered ? b.Dir : (b.To - b.From).Normalized();
        var at = steered ? b.At : b.From.Lerp(b.To, k);
        var travelled = steered ? b.TravelledM : b.From.DistanceTo(b.To) * k;
        var cut = steered ? b.EndAge : b.FlightS;
        // The tail never reaches behind the launch point; after landing it shrinks linearly to
        // zero over TailCatchS. With TrailM 1.5 and 0.6 m flown it is 0.6 m, and half that 0.06 s
        // after landing.
        var tail = Mathf.Min(look.TrailM, travelled) * (b.Landed
            ? 1f - Mathf.Clamp((b.Age - cut) / TailCatchS, 0f, 1f) : 1f);
        b.Node.GlobalPosition = at;
        var head = (SpellGlow)b.Node.GetChild(HeadChild, false);
        if (!b.Landed)  // after landing the head is hidden
            head.Set(at, look.RadiusM, b.Colour, look.Energy, BoltLight, 0f);
        DrawTrail((MeshInstance3D)b.Node.GetChild(TrailChild, false), at, dir,
            tail, look.TrailWidthM, b.Colour, look.Energy);
        // The Landed flag makes the landing fire once, in the same frame the bolt reaches its
        // target.
        if (!steered && !b.Landed && k >= 1f) Land(b, b.To, b.SplashM, b.SplashS);
        return b.Age >= b.Life;
    }

    void Land(Flight b, Vector3 at, float splashM, float splashS)
    {
        // GoOut runs for both a landing and a quiet end; only a landing adds the flare, sparks,
        // ring and splash.
        GoOut(b);
        Flare(at, b.Colour, b.Look.FlashM);
        if (b.Look.Sparks > 0) Spark(at, b.Colour, b.Look.Sparks);
        Ring(at, b.Colour);
        if (splashM > 0f)
        {
            // The splash wave sits 0.7 m below the landing point.
            var foot = at; foot.Y = at.Y - SplashDropM;
            Wave(foot, splashM, b.Colour, splashS, WaveFrom);
        }
    }

    /// <summary>Flight-out shared by a landing and an end without one: the
    /// glow and the embers stop and the tail catches up over
    /// <see cref="TailCatchS"/>.</summary>
    static void GoOut(Flight b)
    {
        b.Landed = true;
        CombatTrace.Mark("land", "");
        b.Node.GetChild<SpellGlow>(HeadChild, false).Visible = false;
        b.Node.GetChild<GpuParticles3D>(EmbersChild, false).Emitting = false;
    }

    /// <summary>The ribbon: a camera-facing triangle strip behind the head,
    /// tapering and fading toward the tail, hot white at the head through the
    /// bolt colour to a dimmer, hue-shifted tail. <paramref name="lengthM"/>
    /// is <see cref="BoltLook.TrailM"/> capped to the distance flown.</summary>
    void DrawTrail(MeshInstance3D node, Vector3 at, Vector3 dir, float lengthM, float widthM, Color colour, float energy)
    {
        var mesh = (ImmediateMesh)node.Mesh;
        mesh.ClearSurfaces();
        // The surfaces are already cleared, so a tail under 1 cm leaves an empty mesh instead of a
        // degenerate strip.
        if (lengthM <= 0.01f) return;
        var cam = GetViewport()?.GetCamera3D();
        var toCam = cam is null ? Vector3.Up : (cam.GlobalPosition - at).Normalized();
        var across = dir.Cross(toCam);
        // A bolt flying straight at the camera gives a near-zero cross product; Up then serves as
        // the width axis.
        across = across.LengthSquared() > 1e-6f ? across.Normalized() : Vector3.Up;
        var head = Color.FromHsv(colour.H, Mathf.Min(colour.S * TrailSaturation, 1f), colour.V);
        var hot = colour.Lerp(Colors.White, HotHead);
        // PosMod wraps the hue, so 0.02 shifted by 0.04 becomes 0.98.
        var tail = Color.FromHsv(Mathf.PosMod(colour.H - TailHueShift, 1f), Mathf.Min(colour.S * TrailSaturation, 1f), colour.V * TailDim);
        mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
        // TrailSegments + 1 vertex pairs, which is 22 vertices for 10 segments.
        for (var n = 0; n <= TrailSegments; n++)
        {
            var s = (float)n / TrailSegments;
            var c = at - dir * lengthM * s;
            // widthM is the half-width on each side. It tapers to 0.375 of that at the middle and
            // to zero at the tail.
            var half = widthM * (1f - s) * (1f - s * 0.5f);
            // The first half of the strip blends from hot to head colour, the second half from
            // head to tail colour.
            var col = s < 0.5f ? hot.Lerp(head, s * 2f) : head.Lerp(tail, s * 2f - 1f);
            // Alpha falls off with the square, so the middle of the strip is at 0.25.
            col.A = (1f - s) * (1f - s);
            mesh.SurfaceSetColor(col);
            mesh.SurfaceSetUV(new Vector2(s, 0f));
            mesh.SurfaceAddVertex(c - across * half);
            mesh.SurfaceSetColor(col);
            mesh.SurfaceSetUV(new Vector2(s, 1f));
            mesh.SurfaceAddVertex(c + across * half);
        }
        mesh.SurfaceEnd();
        // Energy is set per instance, so one shared trail material serves every bolt.
        node.SetInstanceShaderParameter(s_trailEnergy, energy);
    }

    static bool StepFlash(Flash f)
    {
        var k = f.K;
        // An ease-out growth from SizeM at the start to 1.6 times SizeM at the end; at k = 0.5 the
        // factor is 1.45.
        f.Node.Scale = Vector3.One * f.SizeM * (1f + MergeSeconds * (1f - (1f - k) * (1f - k)));
        // The glow fades with the square of the remaining time while the light fades linearly.
        SpellGlow.Paint(f.Node, f.Colour, FlashEnergy * (1f - k) * (1f - k));
        var light = f.Node.GetChild<OmniLight3D>(0, false);
        light.LightColor = f.Colour;
        light.LightEnergy = FlashLight * (1f - k);
        // The light reaches 4 m for each metre of flare size.
        light.OmniRange = f.SizeM * FlashLightPerM;
        return f.Age >= f.Life;
    }

    /// <summary>Return a finished bolt to its pool, cleared and re-armed.</summary>
    void RetireBolt(Node3D node)
    {
        ((ImmediateMesh)node.GetChild<MeshInstance3D>(TrailChild, false).Mesh).ClearSurfaces();
        node.GetChild<GpuParticles3D>(EmbersChild, false).Emitting = false;
        // GoOut hid the head and TakeBolt never shows it, so it has to be made visible again
        // before the node goes back to the pool.
        node.GetChild<SpellGlow>(HeadChild, false).Visible = true;  // re-armed clean
        _boltNodes.Put(node);
    }

    /// <summary>One pooled bolt: glowing head, ember particles, ribbon trail.</summary>
    Node3D NewBolt()
    {
        var b = new Node3D { Name = "SpellBolt" };
        b.AddChild(new SpellGlow());
        b.AddChild(new GpuParticles3D
        {
            Name = "Embers",
            ProcessMaterial = _emberProcess ??= EmberProcess(),
            DrawPass1 = new QuadMesh { Size = Vector2.One * EmberSizeM, Material = _glowMaterial ??= SpellGlow.NewGlowMaterial() },
            Lifetime = EmberLifeS,
            LocalCoords = false,  // the sparks stay behind
            Emitting = false,
            FixedFps = 30,
            Interpolate = true,
            UseFixedSeed = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-16, -4, -16), new Vector3(32, 8, 32)),
        });
        b.AddChild(new MeshInstance3D
        {
            Name = "Trail",
            TopLevel = true,  // world space; the points stay where laid
            Mesh = new ImmediateMesh(),
            MaterialOverride = _trailMaterial ??= new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://scene/spell/spell_trail.gdshader"),
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        // Every pooled bolt is a child of this node and is freed with it.
        AddChild(b);
        return b;
    }

    static readonly StringName s_trailEnergy = "energy";

    /// <summary>A pooled flash node: the glow quad and its omni light.</summary>
    MeshInstance3D NewFlash()
    {
        var m = SpellGlow.GlowQuad("SpellFlash", _glowMaterial ??= SpellGlow.NewGlowMaterial());
        m.AddChild(new OmniLight3D { ShadowEnabled = false });
        AddChild(m);
        return m;
    }

    /// <summary>The ember particle process: a small sphere emitting outward,
    /// damped, turbulent, fading from bright white to transparent grey.</summary>
    static ShaderMaterial EmberProcess()
    {
        var m = new ShaderMaterial { Shader = GD.Load<Shader>("res://scene/fire/fire_embers.gdshader") };
        m.SetShaderParameter("emission_sphere_radius", 0.08f);
        m.SetShaderParameter("spread", 180f);
        m.SetShaderParameter("initial_linear_velocity_min", 0.2f);
        m.SetShaderParameter("initial_linear_velocity_max", 0.7f);
        m.SetShaderParameter("gravity", new Vector3(0f, 0.6f, 0f));
        m.SetShaderParameter("damping_min", 0.6f);
        m.SetShaderParameter("damping_max", 1.2f);
        m.SetShaderParameter("scale_min", 0.5f);
        m.SetShaderParameter("scale_max", 1.3f);
        m.SetShaderParameter("color_ramp", SpellGlow.Ramp(new[] { 0f, 0.15f, 1f },
            new[] { new Color(3f, 3f, 3f, 1f), new Color(2f, 2f, 2f, 1f), new Color(0.6f, 0.6f, 0.6f, 0f) }));
        m.SetShaderParameter("turbulence_noise_strength", 2.0f);
        m.SetShaderParameter("turbulence_noise_scale", EmberTurbulenceScale);
        m.SetShaderParameter("turbulence_influence_min", 0.15f);
        m.SetShaderParameter("turbulence_influence_max", 0.35f);
        return m;
    }

    readonly TimedFx<Flight> _flights = new();
    readonly Dictionary<int, Flight> _steered = new();
    readonly NodePool<Node3D> _boltNodes = new(BoltPool);
    readonly TimedFx<Flash> _flashes = new();
    readonly NodePool<MeshInstance3D> _flashNodes = new(BoltPool);
    ShaderMaterial _emberProcess;
    ShaderMaterial _trailMaterial;
    ShaderMaterial _glowMaterial;
    static readonly Color SplashColour = new(0.86f, 0.94f, 0.98f, 1f);
    static readonly Color RippleColour = new(0.88f, 0.95f, 0.97f, 0.75f);

    const float ShakeSeconds = 0.25f, Linger = 0.3f;

    // Pooled effect nodes; each pool owns its own nodes and materials.
    const int PoolMax = 48;
    readonly TimedFx<Effect> _effects = new();
    readonly NodePool<CpuParticles3D> _bursts = new(PoolMax);
    readonly NodePool<MeshInstance3D> _rings = new(PoolMax);
    readonly NodePool<Label3D> _labels = new(PoolMax);
    StandardMaterial3D _burstMaterial;
    TorusMesh _ringMesh;

    // ── Shake ─────────────────────────────────────────────────────────────
    const float DefaultShake = 0.35f;
    float _hitstop, _shakeT, _shakeAmp;
    long _frames;
    Camera3D _shaken;  // the camera whose offsets we own — reset when another one takes over
    float _hitstopRate;  // the held phase's animation rate
    float _clockS;
    readonly HitstopCooldown _hitstopCooldown = new();
    /// <summary>
    /// This matches the default target argument of Hitstop and OwnBlow.
    /// </summary>
    uint _hitstopTarget = uint.MaxValue;
    Vector3 _kickDir;
    float _kickAmp, _kickT = -1f;
    const float WaveFrom = 0.3f;
    const float RippleSeconds = 0.7f;
    const int SplashDrops = 9;
    const float SeedCellM = 0.5f;
    readonly TimedFx<FloatNumber> _numbers = new();
    Camera3D _numberCam;
    CanvasLayer _numberLayer;
    Font _numberFont;
    bool _numberFontTried;
    const string NumberFontPath = "res://fonts/logo/CinzelDecorative-Bold.ttf";
    public const float MergeSeconds = 0.6f;

    /// <summary>Screen rectangles floating numbers are pushed sideways out of.</summary>
    public List<Rect2> KeepOutBoxes { get; } = new();

    readonly Dictionary<ulong, (FloatNumber Number, int Total)> _merged = new();

    /// <summary>The shared allowance for live bursts.</summary>
    public BurstBudget Bursts { get; } = new(HitFeel.Load().Outcomes.BurstCap);

    readonly List<string> _layers = new();
    readonly RumbleTrack _rumble = new();

    // Scales every shake relative to the default strength; 0 turns shaking off.
    public float ShakeStrength { get; set; } = DefaultShake;
    public bool InHitstop => _hitstop > 0f;
    /// <summary>The speed factor the simulation samples after <see cref="Tick"/>
    /// each frame: the held rate while a hitstop is running, otherwise 1.</summary>
    public float AnimRate => _hitstop > 0f ? _hitstopRate : 1f;

    /// <summary>Hold for <paramref name="key"/>'s hitstop time (plus the crit
    /// term when <paramref name="crit"/>), subject to the per-target cooldown.
    /// Off when the feel settings disable hitstop; stacking keeps the longer
    /// hold.</summary>
    public void Hitstop(string key, uint target = 0xFFFFFFFF, bool crit = false)
    {
        if (!Feel.Hitstop) return;
        var tune = Tune.Hitstop(Feel.HitstopProfile);
        var s = tune.Seconds(key) + (crit ? tune.Seconds("crit") : 0f);
        // A key with no hold time returns before TryHold, so it neither counts nor uses up the
        // target's cooldown.
        if (s <= 0f || !_hitstopCooldown.TryHold(target, _clockS, tune.TargetCooldownS)) return;
        Hitstops++;
        if (CombatTrace.On)
            CombatTrace.Mark("hitstop", ((int)(s * 1000f)).ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Stacked holds keep the longer remaining time, but the rate and target always come from
        // the latest call.
        if (s > _hitstop) _hitstop = s;
        _hitstopRate = tune.PlayRate;
        _hitstopTarget = target;
    }

    /// <summary>Test/replay override of the hitstop scope.</summary>
    public HitstopScope? ScopeOverride { get; set; }

    /// <summary>Whether the running hitstop holds this body.</summary>
    public bool Holds(HeldBody body, uint id) =>
        _hitstop > 0f && HitstopHold.Holds(ScopeOverride ?? Tune.Scope, _hitstopTarget, body, id);
    public int Hitstops { get; private set; }

    /// <summary>Lean the camera by <paramref name="metres"/> along the blow,
    /// through the camera's h/v offsets. Off when the feel settings disable
    /// camera kick or at non-positive metres.</summary>
    public void Kick(Vector3 blow, float metres)
    {
        if (!Feel.CameraKick || metres <= 0f) return;
        Kicks++;
        CombatTrace.Mark("kick", "");
        blow.Y = 0f;
        // A blow with no horizontal part leaves the direction at zero, and Tick then leans the
        // camera straight down.
        _kickDir = blow.LengthSquared() > 1e-6f ? blow.Normalized() : Vector3.Zero;
        // A new kick during a running one starts from the larger of the current effective lean and
        // the new amount, so the camera never snaps back. A 0.2 m kick at weight 0.5 leans 0.1 m,
        // and a new 0.15 m kick then starts at 0.15 m.
        _kickAmp = _kickT >= 0f ? Mathf.Max(_kickAmp * KickWeight(), metres) : metres;
        _kickT = 0f;
    }

    /// <summary>Camera kicks since startup.</summary>
    public int Kicks { get; private set; }

    /// <summary>The kick's weight: ease-out rise, smooth return.</summary>
    float KickWeight()
    {
        if (_kickT < 0f) return 0f;
        var rise = Tune.KickRiseS;
        var back = Tune.KickReturnS;
        // Ease-out rise: the weight is 0.75 halfway through the rise.
        if (_kickT < rise) { var u = 1f - _kickT / rise; return 1f - u * u; }
        return _kickT >= rise + back ? 0f : 1f - Mathf.SmoothStep(0f, 1f, (_kickT - rise) / back);
    }

    /// <summary>Count of quiet hits, kept by callers.</summary>
    public int HitsQuiet { get; set; }

    /// <summary>An impact burst of <paramref name="material"/> scaled by
    /// <paramref name="countScale"/>, with its sound when <paramref name="sound"/>.
    /// Bursts for own hits (<paramref name="others"/> false) are exempt from the
    /// burst budget.</summary>
    public void Impact(Vector3 at, Vector3 away, ImpactMaterial material,
        float countScale, bool sound = true, bool others = false)
    {
        Burst(at, away, material, Mathf.Max(Mathf.RoundToInt(material.Count * countScale), 1), exempt: !others);
        Impacts++;
        CombatTrace.Mark("impact", "");
        if (sound) Sound.Play(material.Sound, at, null, others);
    }

    /// <summary>Impact bursts since startup.</summary>
    public int Impacts { get; private set; }

    /// <summary>Jolt the camera by <paramref name="amplitude"/> metres for
    /// <see cref="ShakeSeconds"/> — the larger shake wins, they never stack.</summary>
    public void Shake(float amplitude)
    {
        if (ShakeStrength <= 0f) return;
        CombatTrace.Mark("shake", "");
        // Amplitude scales by ShakeStrength over the default: 0.35 leaves it unchanged and 0.7
        // doubles it.
        amplitude *= ShakeStrength / DefaultShake;
        // The timer always restarts; the larger amplitude wins only while a shake is still
        // running.
        _shakeAmp = _shakeT > 0f ? Mathf.Max(amplitude, _shakeAmp) : amplitude; _shakeT = ShakeSeconds;
    }

    /// <summary>Per frame: the clock, the hitstop countdown, every timed effect,
    /// rumble, numbers, and the shake and kick as camera h/v offsets.</summary>
    public void Tick(float dt)
    {
        _frames++;
        _clockS += dt;
        // The hitstop counts down in real frame time, not at the held rate.
        if (_hitstop > 0f) _hitstop = Mathf.Max(_hitstop - dt, 0f);
        _effects.Tick(this, dt, static (_, e, _) => StepEffect(e), static (fx, e) => fx.RetireEffect(e));
        StepBolts(dt);
        TickRumble();
        var cam = GetViewport()?.GetCamera3D();
        // Offsets are plain writes, so the previous camera is reset when another camera takes
        // over; otherwise it would keep its last lean.
        if (_shaken != null && _shaken != cam && GodotObject.IsInstanceValid(_shaken)) { _shaken.HOffset = 0; _shaken.VOffset = 0; }
        _shaken = cam;
        // Without a camera StepNumber reports every live number as done, so all floating numbers
        // are freed this frame rather than waiting for one to return.
        TickNumbers(cam, dt);
        // Shake and kick timers only count down while a camera exists, so a jolt started with no
        // camera plays out once one appears.
        if (cam is null) return;
        var off = Vector2.Zero;
        if (_shakeT > 0f && ShakeStrength > 0f)
        {
            _shakeT = Mathf.Max(_shakeT - dt, 0f);
            var falloff = _shakeT / ShakeSeconds;
            // The wobble is driven by the frame count, not elapsed time, on two unrelated
            // frequencies, and fades linearly to zero.
            off = new Vector2(Mathf.Sin(_frames * 2.1f), Mathf.Cos(_frames * 2.9f)) * _shakeAmp * falloff;
        }
        if (_kickT >= 0f)
        {
            // The kick adds to the shake: the blow projected on the camera's
            // right/up axes, or straight down when it has no direction.
            var weight = KickWeight();
            // CameraKick is checked again here, so turning it off mid-kick stops the lean while
            // the timer still runs out.
            if (Feel.CameraKick && weight > 0f && _kickDir != Vector3.Zero)
            {
                var basis = cam.GlobalBasis;
                // A blow along the view axis projects to nearly nothing and adds no lean.
                var h = new Vector2(_kickDir.Dot(basis.X), _kickDir.Dot(basis.Y));
                if (h.LengthSquared() > 1e-6f) off += h.Normalized() * _kickAmp * weight;
            }
            else if (Feel.CameraKick && weight > 0f)
            {
                off += new Vector2(0f, -_kickAmp * weight);
            }
            _kickT += dt;
            if (_kickT >= Tune.KickRiseS + Tune.KickReturnS) _kickT = -1f;
        }
        cam.HOffset = off.X; cam.VOffset = off.Y;
    }

    static bool StepEffect(Effect e)
    {
        if (!GodotObject.IsInstanceValid(e.Node)) return true;
        var k = e.K;
        switch (e.Kind)
        {
            case EffectKind.Ring:  // grow from 0.5 to 2.7, fading
                if (e.Material != null) { e.Node.Scale = Vector3.One * (0.5f + 2.2f * k); e.Material.AlbedoColor = new Color(e.Colour, 1f - k); }
                break;
            case EffectKind.Ripple:  // eased from the start share to the full radius, fading
                if (e.Material != null)
                {
                    // The torus outer radius is 0.5, so a scale of twice the radius gives that
                    // radius in metres. It starts at From times the radius and eases out to the
                    // full radius.
                    var radius = (e.From + (1f - e.From) * (1f - (1f - k) * (1f - k))) * e.Y * 2f;
                    e.Node.Scale = new Vector3(radius, 0.15f, radius);
                    e.Material.AlbedoColor = new Color(e.Colour, e.Colour.A * (1f - k));
                }
                break;
            case EffectKind.Label:  // rise 0.5 m over the life, fading
                if (e.Node is Label3D label)
                {
                    label.Position = label.Position with { Y = e.Y + 0.5f * k };
                    label.Modulate = label.Modulate with { A = 1f - k * k };
                }
                break;
        }

        // Every effect is held 0.3 s past its life before it is retired.
        return e.Age >= e.Life + 0.3f;
    }

    /// <summary>Return a finished effect to its kind's pool.</summary>
    void RetireEffect(Effect e)
    {
        if (e.Kind == EffectKind.Burst) Bursts.Ended();  // the slot frees here, not at spawn
        if (!GodotObject.IsInstanceValid(e.Node)) return;
        switch (e.Kind)
        {
            case EffectKind.Burst: _bursts.Put((CpuParticles3D)e.Node); break;
            case EffectKind.Ring or EffectKind.Ripple: _rings.Put((MeshInstance3D)e.Node); break;
            case EffectKind.Label: _labels.Put((Label3D)e.Node); break;
            // Only Free effects, from Keep, are destroyed; the other kinds are parked in their
            // pools.
            default: e.Node.QueueFree(); break;
        }
    }

    /// <summary>Pooled effect nodes that are parked, not freed.</summary>
    public int SpareEffects => _bursts.Spare + _rings.Spare + _labels.Spare;

    /// <summary>Effects currently running.</summary>
    public int EffectsAlive => _effects.Count;

    /// <summary>A water splash: a burst of pale droplets and a ripple ring,
    /// both scaled by <paramref name="strength"/>.</summary>
    public void Splash(Vector3 at, float strength)
    {
        // At least 3 drops; a strength of 1 gives 9 drops and a 0.9 m ripple.
        var count = Mathf.Max(Mathf.RoundToInt(SplashDrops * strength), 3);
        Burst(at, Vector3.Zero, new ImpactMaterial(SplashColour, count,
            0.07f, 1f, 1.1f * strength, 2.6f * strength,
            11f, 0.42f, ""), count, exempt: false);
        Ripple(at, 0.55f + 0.35f * strength);
        Splashes++;
    }

    /// <summary>Splashes since startup.</summary>
    public int Splashes { get; private set; }

    /// <summary>A one-shot expanding pale ring on the water plane.</summary>
    public void Ripple(Vector3 at, float radiusM) => Wave(at, radiusM, RippleColour, RippleSeconds, WaveFrom);

    /// <summary>An expanding flat ring: <paramref name="fromShare"/> of the
    /// radius at the start, full size at the end.</summary>
    public void Wave(Vector3 at, float radiusM, Color colour, float seconds, float fromShare = 0.3f)
    {
        // Wave and Ring share the _rings pool and torus mesh, so each resets scale, rotation and
        // colour; a reused ring may have been tilted 50° by Ring.
        var node = _rings.Take();
        if (node == null)
        {
            node = new MeshInstance3D
            {
                Mesh = _ringMesh ??= new TorusMesh { InnerRadius = 0.42f, OuterRadius = 0.5f },
                MaterialOverride = Mats.Unshaded(colour, true),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };

            AddChild(node);
        }

        var mat = (StandardMaterial3D)node.MaterialOverride;
        mat.AlbedoColor = colour;
        // The factor of 2 undoes the 0.5 outer radius, so a share of 0.3 of 1 m starts at a scale
        // of 0.6.
        var r0 = fromShare * radiusM * 2;
        // The Y scale of 0.15 flattens the torus onto the plane.
        node.Scale = new Vector3(r0, 0.15f, r0);
        node.GlobalPosition = at;
        node.RotationDegrees = Vector3.Zero;
        _effects.Add(new Effect(node, seconds, EffectKind.Ripple) { Material = mat, Colour = colour, Y = radiusM, From = fromShare });
    }

    /// <summary>A small spark burst. <paramref name="own"/> bursts are exempt
    /// from the burst budget.</summary>
    public void Spark(Vector3 at, Color colour, int count, bool own = false)
        => Burst(at, Vector3.Zero, new ImpactMaterial(colour, count,
            0.09f, 1f, 2.5f, 5f, 9f, 0.35f, ""), count, own);

    void Burst(Vector3 at, Vector3 away, ImpactMaterial m, int count, bool exempt)
    {
        // A refused burst spawns nothing; the slot taken here is freed in RetireEffect.
        if (!Bursts.TryStart(exempt)) return;
        var p = _bursts.Take();
        if (p == null)
        {
            p = new CpuParticles3D
            {
                Mesh = new QuadMesh { Material = _burstMaterial ??= BurstMaterial() },
                OneShot = true, Explosiveness = 1f, ScaleAmountMin = 0.6f, ScaleAmountMax = 1.4f,
                ColorRamp = new Gradient(),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                UseFixedSeed = true,  // deterministic bursts
            };

            AddChild(p);
        }

        ((QuadMesh)p.Mesh).Size = new Vector2(m.SizeM, m.SizeM * m.Stretch);
        p.ColorRamp.Colors = new[] { new Color(m.Colour, 1f), new Color(m.Colour, 0f) };
        away.Y = 0f;
        // Away from the blow and up, or straight up without a direction.
        // Bursts are seeded by position, so one strike's particles match on every peer.
        var away_side = away.LengthSquared() > 1e-6f;
        p.Amount = count;
        p.Lifetime = m.LifeS;
        // The direction is 0.8 of the flattened away vector plus straight up, about 39° from
        // vertical.
        p.Direction = away_side ? (away.Normalized() * 0.8f + Vector3.Up).Normalized() : Vector3.Up;
        p.Spread = away_side ? 55f : 80f;
        p.InitialVelocityMin = m.SpeedMin;
        p.InitialVelocityMax = m.SpeedMax;
        p.Gravity = new Vector3(0f, -m.Gravity, 0f);
        p.AngleMin = m.Stretch < 1f ? -180f : 0f; p.AngleMax = m.Stretch < 1f ? 180f : 0f;  // fragments tumble; petals stay flat
        p.GlobalPosition = at;
        p.Seed = SeedAt(at);
        p.Restart(true);
        // The effect outlives the particles by 0.25 s so the last ones finish before the node can
        // be reused.
        _effects.Add(new Effect(p, m.LifeS + 0.25f, EffectKind.Burst));
    }

    /// <summary>A particle seed from the position's grid cell.</summary>
    public static uint SeedAt(Vector3 at)
        => Cosmetic.Roll((uint)Mathf.FloorToInt(at.X / SeedCellM), (uint)Mathf.FloorToInt(at.Z / SeedCellM), Mathf.FloorToInt(at.Y / SeedCellM));

    static StandardMaterial3D BurstMaterial() => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
        VertexColorUseAsAlbedo = true,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
    };

    /// <summary>Keep a node alive for <paramref name="seconds"/>, then free it.</summary>
    public void Keep(Node3D node, float seconds) => _effects.Add(new Effect(node, seconds, EffectKind.Free));

    /// <summary>A tilted ring expanding from <paramref name="at"/>.</summary>
    public void Ring(Vector3 at, Color colour)
    {
        var node = _rings.Take();
        if (node == null)
        {
            node = new MeshInstance3D
            {
                Mesh = _ringMesh ??= new TorusMesh { InnerRadius = 0.42f, OuterRadius = 0.5f },
                MaterialOverride = Mats.Unshaded(colour, true),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };

            AddChild(node);
        }

        var mat = (StandardMaterial3D)node.MaterialOverride;
        mat.AlbedoColor = colour;
        node.Scale = Vector3.One;
        node.GlobalPosition = at;
        node.RotationDegrees = new Vector3(50f, 0f, 0f);
        _effects.Add(new Effect(node, 0.3f, EffectKind.Ring) { Material = mat, Colour = colour });
    }

    /// <summary>World-space text (heals, calls) that rises and fades over
    /// <paramref name="life"/>; <paramref name="size"/> is the font size.</summary>
    public void Text(Vector3 at, string text, Color colour, float life = 0.9f, int size = 56)
    {
        var label = _labels.Take();
        if (label == null)
        {
            label = new Label3D
            {
                OutlineSize = 16, OutlineModulate = new Color(0.12f, 0.05f, 0.02f, 1f),
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, PixelSize = 0.006f,
            };
            AddChild(label);
        }

        label.Text = text;
        label.FontSize = size;
        label.Modulate = colour;
        label.GlobalPosition = at;
        // Y keeps the local height after placement, so the label rises from its own spot.
        _effects.Add(new Effect(label, life, EffectKind.Label) { Y = label.Position.Y });
    }

    /// <summary>A world-anchored, screen-space (CanvasLayer) damage number,
    /// sized relative to a 720 px tall view.</summary>
    public void Number(Vector3 at, string text, Color colour, int size, float life = 1.1f)
    {
        // The layer is created on first use; Layer 1 draws above the default canvas layer 0.
        if (_numberLayer == null)
        {
            _numberLayer = new CanvasLayer { Name = "DamageNumbers", Layer = 1 };
            AddChild(_numberLayer);
        }
        var vp = GetViewport();
        var height = vp == null ? 720f : vp.GetVisibleRect().Size.Y;
        // 1080 px tall gives a scale of 1.5; views shorter than 360 px stay at 0.5.
        var vp_scale = Mathf.Max(height, 360f) / 720f;  // on-screen size stays the tuned look across resolutions
        var label = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        label.LabelSettings = new LabelSettings
        {
            Font = NumberFont(),
            FontSize = Mathf.RoundToInt(size * vp_scale),
            FontColor = colour with { A = 1f },
            OutlineSize = Mathf.RoundToInt(Mathf.Max(size / 6, 4) * vp_scale),
            OutlineColor = new Color(0.16f, 0.07f, 0.03f, 1f),
            ShadowSize = Mathf.RoundToInt(2f * vp_scale),
            ShadowColor = new Color(0.08f, 0.03f, 0.01f, 0.45f),
            ShadowOffset = new Vector2(0f, 2f * vp_scale),
        };
        // The label starts invisible so it never shows at the canvas origin before its first step
        // places it.
        label.Modulate = new Color(1f, 1f, 1f, 0f);
        _numberLayer.AddChild(label);
        label.ResetSize();  // pivot = centre, so the entry pop never walks the text aside
        label.PivotOffset = label.Size / 2f;
        _numbers.Add(new FloatNumber(label, at, life, colour.A, 64f * vp_scale));
    }

    void TickNumbers(Camera3D cam, float dt)
    {
        _numberCam = cam;
        // Number labels are freed, not pooled.
        _numbers.Tick(this, dt, static (fx, n, _) => fx.StepNumber(n),
            static (_, n) => { if (GodotObject.IsInstanceValid(n.Label)) n.Label.QueueFree(); });
    }

    /// <summary>One frame of one number — the pop, the eased rise, the
    /// keep-off push, hiding while behind the camera, and the fade.</summary>
    bool StepNumber(FloatNumber n)
    {
        var cam = _numberCam;
        if (n.Age >= n.Life || cam == null || !GodotObject.IsInstanceValid(n.Label)) return true;
        var frac = n.Age / n.Life;
        // A number behind the camera is hidden but keeps ageing.
        if (cam.IsPositionBehind(n.Anchor)) { n.Label.Visible = false; return false; }  // behind the camera: hide
        var stack = n.RisePx * (1f - (1f - frac) * (1f - frac));
        n.Label.Visible = true;
        var centre = cam.UnprojectPosition(n.Anchor) - new Vector2(0f, stack);
        // Position is the top-left corner, so half the size is taken off to centre the label on
        // the anchor.
        n.Label.Position = KeepOff(n, centre, frac) - n.Label.Size / 2f;
        // The entry pop shrinks the label from 1.4 to 1.0 over the first 0.12 s.
        n.Label.Scale = Vector2.One * (n.Age < 0.12f ? 1.4f - 0.4f * (n.Age / 0.12f) : 1f);
        // Full opacity for the first 66% of the life, then a linear fade.
        n.Label.Modulate = new Color(1f, 1f, 1f, n.Alpha * (frac < 0.66f ? 1f : 1f - (frac - 0.66f) / 0.34f));
        return false;
    }

    Font NumberFont()  // Cinzel Decorative Bold, or the theme's fallback font
    {
        // The load is attempted only once, whatever it returned.
        if (_numberFontTried) return _numberFont;
        _numberFontTried = true;
        _numberFont = ResourceLoader.Exists(NumberFontPath, "") ? GD.Load<Font>(NumberFontPath) : ThemeDB.FallbackFont;
        return _numberFont;
    }

    /// <summary>Live floating numbers.</summary>
    public int NumbersAlive() => _numbers.Count;

    public override void _ExitTree()
    {
        // A reload or quit frees the shake's owner while the camera persists.
        if (_shaken != null && GodotObject.IsInstanceValid(_shaken)) { _shaken.HOffset = 0f; _shaken.VOffset = 0f; }
    }

    /// <summary>How many numbers were pushed aside out of a keep-out box.</summary>
    public int NumbersKeptOff { get; private set; }

    /// <summary>Pushes a number sideways out of every <see cref="KeepOutBoxes"/>
    /// rectangle it overlaps; once a side is chosen it sticks, drifting a little
    /// further out as the number ages.</summary>
    Vector2 KeepOff(FloatNumber n, Vector2 centre, float k)
    {
        // The half extents include the pop scale.
        var half = n.Label.Size * n.Label.Scale / 2f;
        foreach (var box in KeepOutBoxes)
        {
            var x = centre.X + n.Side * n.SidePx;
            if (n.Side == 0)
            {
                var shift = WindRead.ClearShiftPx(x, centre.Y, half.X, half.Y,
                    box.Position.X, box.Position.Y, box.End.X, box.End.Y);
                // The first overlapping box picks the side, and the side never changes after that.
                if (shift == 0f) continue;
                n.Side = shift < 0f ? -1 : 1;
                NumbersKeptOff++;
            }
            else if (centre.Y + half.Y <= box.Position.Y || centre.Y - half.Y >= box.End.Y)
            {
                continue;
            }
            // SidePx only grows, so a number never slides back into a box.
            n.SidePx = Mathf.Max(n.SidePx, WindRead.KeepSidePx(centre.X, half.X, box.Position.X, box.End.X, n.Side));
        }
        // On top of the push, the number drifts 36 px further out over its life.
        return n.Side != 0 ? centre + new Vector2(n.Side * (n.SidePx + 36f * k), 0f) : centre;
    }

    /// <summary>Hits folded into an existing number instead of spawning a new one.</summary>
    public int NumbersMerged { get; private set; }

    /// <summary>Fold a fresh hit of <paramref name="damage"/> into the number
    /// spawned for <paramref name="key"/> while it is younger than
    /// <see cref="MergeSeconds"/>. False when there is none, so the caller
    /// spawns a fresh one.</summary>
    public bool MergeNumber(ulong key, int damage)
    {
        if (!_merged.TryGetValue(key, out var entry)) return false;
        // Stale entries are dropped only when looked up here.
        if (entry.Number.Age >= MergeSeconds
            || !GodotObject.IsInstanceValid(entry.Number.Label)) { _merged.Remove(key); return false; }
        var total = entry.Total + damage;
        entry.Number.Label.Text = total.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The digit count may change, so the size and centred pivot are recomputed.
        entry.Number.Label.ResetSize();
        entry.Number.Label.PivotOffset = entry.Number.Label.Size / 2f;
        _merged[key] = (entry.Number, total);
        NumbersMerged++;
        return true;
    }

    /// <summary>Spawn the damage number that <see cref="MergeNumber"/> can
    /// later fold hits into.</summary>
    public void NumberMerging(ulong key, Vector3 at, int damage, Color colour, int size)
    {
        Number(at, damage.ToString(System.Globalization.CultureInfo.InvariantCulture), colour, size);
        // Number always appends, so the last item is the one just spawned; an older entry for the
        // key is replaced.
        _merged[key] = (_numbers.Items[^1], damage);
    }

    /// <summary>Plays the sound layers composed for an own hit and records
    /// its outcome; returns the layer count.</summary>
    public int OwnHitSounds(in OwnHit hit, Vector3 at, string species)
    {
        // Compose refills the shared _layers list each call.
        var count = Tune.Outcomes.Compose(in hit, _layers);
        foreach (var layer in _layers) Sound.Play(layer, at, species, false);
        LastLayers = string.Join(',', _layers);
        Outcome(OutcomeKind(in hit), count);
        return count;
    }

    /// <summary>An impact burst in the crit colour, scaled up, without sound.</summary>
    public void CritBurst(Vector3 at, Vector3 away, ImpactMaterial material, float countScale)
        => Impact(at, away, material with { Colour = Tune.CritColour }, countScale * Tune.Outcomes.CritBurstScale, sound: false);

    /// <summary>A death puff: the kill-pop burst, without sound.</summary>
    public void KillPop(Vector3 at) => Impact(at, Vector3.Zero, Tune.KillPop, 1f, sound: false);

    /// <summary>The sound layers of the last own hit, comma-separated.</summary>
    public string LastLayers { get; private set; } = "";

    /// <summary>A blocked blow: a ring and a spark burst in the counter colour.
    /// <paramref name="own"/> bursts are exempt from the budget and record a
    /// <c>counter</c> outcome.</summary>
    public void CounterFlash(Vector3 at, bool own)
    {
        var colour = Tune.CounterColour;
        Ring(at, colour);
        Spark(at, colour, Tune.Outcomes.CounterSparks, own);
        if (own) Outcome("counter", 0);
    }

    static string OutcomeKind(in OwnHit hit) =>
        hit.Kill ? (hit.Crit ? "crit_kill" : "kill") : hit.Crit ? "crit" : hit.BlowKey;

    /// <summary>The last recorded outcome, "kind:layers".</summary>
    public string LastOutcome { get; private set; } = "";

    /// <summary>
    /// Ordinal sorting keeps the report order stable across cultures.
    /// </summary>
    readonly SortedDictionary<string, int> _outcomes = new(StringComparer.Ordinal);

    /// <summary>Records one outcome of <paramref name="kind"/> with the number
    /// of sound layers that fired.</summary>
    public void Outcome(string kind, int layers)
    {
        LastOutcome = $"{kind}:{layers}";
        // The key includes the layer count, so each kind is counted separately per layer count.
        _outcomes[LastOutcome] = _outcomes.GetValueOrDefault(LastOutcome) + 1;
        if (s_logOutcomes) GD.Print($"OUTCOME {kind} layers={layers} bursts={Bursts.Live}");
    }

    /// <summary>
    /// The variable is read once, when the type is first used.
    /// </summary>
    static readonly bool s_logOutcomes = System.Environment.GetEnvironmentVariable("HG_SFX_LOG") == "1";

    /// <summary>The run's outcome counts, "key=n" in key order, then the burst report.</summary>
    public string OutcomeReport()
    {
        var sb = new StringBuilder();
        foreach (var (key, n) in _outcomes) sb.Append(key).Append('=').Append(n).Append(' ');
        return sb.Append("| ").Append(Bursts.Report()).ToString();
    }

    /// <summary>Whether a controller is in use; rumble plays only then.</summary>
    public bool PadInUse { get; set; }

    /// <summary>The device id that receives rumble.</summary>
    public int RumblePad { get; set; }

    /// <summary>Rumble patterns started since startup.</summary>
    public int Rumbles { get; private set; }

    /// <summary>The key of the last started rumble pattern.</summary>
    public string LastRumble { get; private set; } = "";

    /// <summary>Starts the rumble pattern for <paramref name="key"/>; silent
    /// with no pad in use or rumble turned off.</summary>
    public void Rumble(string key)
    {
        // A pattern that Start refuses is not counted or recorded.
        if (!Feel.Rumble || !PadInUse || !_rumble.Start(Tune.Rumble.Pattern(key), _clockS, Feel.RumbleStrength)) return;
        Rumbles++;
        LastRumble = key;
    }

    /// <summary>One own blow: hitstop, rumble and shake for <paramref name="key"/>.</summary>
    public void OwnBlow(string key, uint target = 0xFFFFFFFF, bool crit = false)
    {
        Hitstop(key, target, crit); Rumble(key); Shake(Tune.Shake(key));
    }

    void TickRumble()
    {
        if (_rumble.Due(_clockS) is { } pulse)
            Input.StartJoyVibration(RumblePad, pulse.Weak, pulse.Strong, pulse.DurationS);
    }

    sealed class Flight : TimedItem
    {
        public bool Landed;
        public int Id;
        public Vector3 At;
        public Vector3 Dir;
        public float TravelledM;
        public float EndAge;
        public required Node3D Node { get; init; }
        public required Vector3 From { get; init; }
        public required Vector3 To { get; init; }
        public required Color Colour { get; init; }
        public required BoltLook Look { get; init; }
        public required float FlightS { get; init; }
        public float SplashM { get; init; }
        public float SplashS { get; init; }
    }

    sealed class Flash : TimedItem
    {
        public required MeshInstance3D Node { get; init; }
        public required Color Colour { get; init; }
        public required float SizeM { get; init; }
    }

    sealed class FloatNumber : TimedItem
    {
        public int Side;
        public float SidePx;

        public FloatNumber(Label label, Vector3 anchor, float life, float alpha, float risePx)
        {
            Label = label;
            Anchor = anchor;
            Life = life;
            Alpha = alpha;
            RisePx = risePx;
        }

        public Label Label { get; }
        public Vector3 Anchor { get; }
        public float Alpha { get; }
        public float RisePx { get; }
    }

    sealed class Effect : TimedItem
    {
        public Effect(Node3D node, float life, EffectKind kind)
        {
            Node = node;
            Life = life;
            Kind = kind;
        }

        public Node3D Node { get; }
        public EffectKind Kind { get; }
        public StandardMaterial3D Material { get; init; }
        public Color Colour { get; init; }
        public float Y { get; init; }
        public float From { get; init; }
    }

    enum EffectKind
    {
        Free,
        Burst,
        Ring,
        Ripple,
        Label,
    }
}
