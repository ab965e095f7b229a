using System.Collections.Generic;
using Godot;
using Calrivan.Client.Hud.Model;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// <para>Draws rune casts heard from the rune event feed: bolts, chain arcs, area pulses and arrow rain.</para>
/// <para>Each cast's pulses are held until their wind-up and pulse waits have passed, then drawn where the
/// caster stood and aimed. The jitter of arcs and rain comes from <see cref="Cosmetic.Roll"/>, seeded from
/// the cast, so every client draws the same shapes.</para>
/// </summary>
public sealed class CastFx
{
    /// <summary>How long a chain arc stays. Seconds.</summary>
    private const float ArcSeconds = 0.35f;

    /// <summary>Half the arc's thickness. Metres.</summary>
    private const float ArcWidthM = 0.09f;

    /// <summary>How far the arc wanders off the straight line between links. Metres.</summary>
    private const float ArcJagM = 0.28f;

    /// <summary>How many straight pieces each link of an arc is drawn from.</summary>
    private const int ArcKinks = 6;

    /// <summary>How long one set of kinks holds before the arc redraws. Milliseconds.</summary>
    private const int ArcFlickerMs = 33;

    /// <summary>Salts for the arc's sideways and upward kink rolls.</summary>
    private const uint SideJag = 1449;
    private const uint UpJag = 1450;

    /// <summary>The most wolves one chain arc strikes.</summary>
    private const int MaxHops = 10;

    internal const float BoltLeadM = 0.5f;

    private StandardMaterial3D _arcMaterial;

    /// <summary>How long a pulse's wave takes. Seconds.</summary>
    private const float WaveSeconds = 0.45f;

    /// <summary>A caster's chest, where a flare starts.</summary>
    internal const float ChestM = 1.1f;

    /// <summary>Spacing of the sparks along a lane. Metres.</summary>
    private const float LaneSparkStepM = 1.2f;

    /// <summary>How many rays <see cref="FrontArc"/> traces its lit band with.</summary>
    private const int ArcSparks = 7;

    /// <summary>Half a band: <see cref="FrontArc"/>'s rays run from dead ahead to a quarter turn either
    /// way.</summary>
    private const float ArcHalfAngle = Mathf.Pi / 2;

    private readonly Node3D _parent;

    /// <summary>Arrows per pulse of rain.</summary>
    private const int RainArrows = 7;

    /// <summary>How long an arrow is in the air, from above to where it lands.</summary>
    private const float FallSeconds = 0.2f;

    private const float StuckSeconds = 0.45f;

    /// <summary>How far above its mark an arrow starts. Metres.</summary>
    private const float FallHeightM = 9f;

    /// <summary>How far back toward the caster it starts, so it is seen coming in at an angle
    /// rather than dropped straight down. Metres.</summary>
    private const float FallBackM = 2.5f;

    /// <summary>An arrow's size.</summary>
    private const float ArrowLengthM = 0.9f;
    private const float ArrowThickM = 0.06f;

    private BoxMesh _arrowMesh;
    private StandardMaterial3D _arrowMaterial;

    private const float StuckShare = 0.3f;

    /// <summary>How long the rain's circle fades after the last pulse lands. Seconds.</summary>
    private const float RainFadeSeconds = 0.4f;

    // Salts for each arrow's distance and turn rolls.
    private const uint ArrowReach = 0x0A11;
    private const uint ArrowTurn = 0x0A12;
    public int BoltsFired { get; private set; }
    public int ArcsDrawn { get; private set; }

    private void Fire(ViewFrame f, Pending cast, Color colour, int px, int py, Vector3 ground)
    {
        RuneDef def = cast.Def;
        int fxX = cast.Fx, fxY = cast.Fy;
        // Fx and Fy are the aim in thousandths: 1000 is one metre along the ground, and world y
        // goes into scene -Z, as in Show.
        Vector3 dir = new Vector3(fxX, 0, -fxY) / 1000f;
        // The flare or arc starts at chest height, half a metre out along the aim.
        Vector3 origin = ground + Vector3.Up * ChestM + dir * 0.5f;
        // Only Chain goes on to chain; every other effect that reaches here is drawn as a flare
        // and counted as a bolt.
        if (def.Effect != RuneEffect.Chain)
        {
            BoltsFired++;
            f.Fx.Flare(origin, colour, RuneBolt.FlashM * 0.55f);
            return;
        }

        WolfView struck = FirstInLane(f, def, px, py, fxX, fxY);
        // With no wolf in the lane, the arc runs the rune's full reach at chest height and stops
        // in the air.
        Vector3 end = struck == null ? ground + Vector3.Up * ChestM + dir * (def.ReachMm / 1000f) : Chest(struck);
        ChainArcs(f, def, colour, origin, struck, end, cast.Seed);
    }

    /// <summary>The nearest wolf along the aim that the rune covers.</summary>
    private static WolfView FirstInLane(ViewFrame f, RuneDef def, int px, int py, int fx, int fy)
    {
        WolfView hit = null;
        long near = long.MaxValue;
        foreach (WolfView w in f.Wolves)
        {
            if (!w.Alive || !def.Covers(w.SampleX, w.SampleY, px, py, fx, fy)) continue;
            // Distance along the aim in millimetres, used only to order wolves. The products go
            // through long so large coordinates cannot overflow int. A wolf 2000 mm dead ahead
            // with fx = 1000 gives 2000.
            long along = ((long)(w.SampleX - px) * fx + (long)(w.SampleY - py) * fy) / 1000;
            // Strictly less, so on a tie the wolf met first in iteration stays.
            if (along < near) { near = along; hit = w; }
        }
        return hit;
    }

    /// <summary>The next wolf along from <paramref name="from"/>: within <see cref="RuneDef.ChainRangeMm"/>
    /// of it, not already struck, nearest - ties to whichever is first in iteration order. Null if nothing
    /// qualifies.</summary>
    private WolfView NextHop(ViewFrame f, RuneDef def, WolfView from)
    {
        WolfView hit = null;
        // For a range of 3000 mm this starts at 9,000,001, so a wolf exactly 3000 mm away
        // (9,000,000) still qualifies.
        long bestSq = (long)def.ChainRangeMm * def.ChainRangeMm + 1; // must be strictly inside, like `d <= range`
        foreach (WolfView w in f.Wolves)
        {
            if (!w.Alive || _struck.Contains(w)) continue;
            long d = IntGeometry.DistSq(w.SampleX, w.SampleY, from.SampleX, from.SampleY);
            if (d < bestSq) { bestSq = d; hit = w; }
        }
        return hit;
    }

    /// <summary>One jump of an imbuement: an arc from <paramref name="struck"/> to the nearest other wolf
    /// within <paramref name="imbue"/>'s chain range, with a storm-coloured spark on
    /// <paramref name="struck"/>. Nothing is drawn if no wolf is in range. <paramref name="seed"/> picks
    /// the arc's kinks.</summary>
    public void ImbueArc(ViewFrame f, RuneDef imbue, WolfView struck, uint seed)
    {
        _struck.Clear(); // so NextHop below never picks the one just struck
        _struck.Add(struck);
        WolfView next = NextHop(f, imbue, struck);
        if (next == null) return;
        Color colour = ColourOf(DamageType.Lightning, burns: false);
        f.Fx.Spark(Chest(struck), colour, 8, false);
        ArcsDrawn++;
        MeshInstance3D node = _arcNodes.Take() ?? NewArcNode();
        _arcs.Add(new Arc { Node = node, Points = new[] { Chest(next), Chest(struck) }, Colour = colour, Life = ArcSeconds, Seed = seed });
    }

    /// <summary>
    /// Half the rig's height, or 0.7 m when the wolf has no rig.
    /// </summary>
    private static Vector3 Chest(WolfView w) => w.Root.GlobalPosition + Vector3.Up * ((w.Entry.Rig?.Height ?? 1.4f) * 0.5f);

    /// <summary>Draws an arc from the caster's point to <paramref name="to"/> and on through every wolf the
    /// chain rule reaches from <paramref name="first"/>; with no <paramref name="first"/> the arc ends at
    /// <paramref name="to"/> with a spark there.</summary>
    private void ChainArcs(ViewFrame f, RuneDef def, Color colour, Vector3 from, WolfView first, Vector3 to, uint seed)
    {
        _struck.Clear();
        var points = new List<Vector3> { from, to };
        // The first wolf plus up to ChainJumps more are struck, never more than MaxHops.
        // ChainJumps 2 strikes three wolves and the arc runs through four points. ChainJumps 0
        // strikes only the first.
        for (WolfView hit = first; hit != null && _struck.Count <= def.ChainJumps && _struck.Count < MaxHops; )
        {
            _struck.Add(hit);
            f.Fx.Spark(Chest(hit), colour, 10, false);
            // NextHop skips everything in _struck, so the chain never returns to a wolf it has
            // already passed through.
            hit = _struck.Count <= def.ChainJumps ? NextHop(f, def, hit) : null;
            if (hit != null) points.Add(Chest(hit));
        }
        if (first == null) f.Fx.Spark(to, colour, 8, false); // a cast that hit nothing still lands on something
        ArcsDrawn++;
        MeshInstance3D node = _arcNodes.Take() ?? NewArcNode();
        _arcs.Add(new Arc { Node = node, Points = points.ToArray(), Colour = colour, Life = ArcSeconds, Seed = seed });
    }

    /// <summary>
    /// The release clears the mesh before the node goes back to the pool, so a pooled node shows no
    /// ribbon.
    /// </summary>
    private void StepBolts(ViewFrame f) => _arcs.Tick(this, f.Dt, static (fx, arc, _) => fx.DrawArc(arc),
        static (fx, arc) => { ((ImmediateMesh)arc.Node.Mesh).ClearSurfaces(); fx._arcNodes.Put(arc.Node); });

    /// <summary>Redraws <paramref name="arc"/>'s ribbon: a strip per link, its inner points jagged off the
    /// straight line and every point lifted or lowered a little, re-rolled every
    /// <see cref="ArcFlickerMs"/> from the same seed. True once the arc has run out.</summary>
    private bool DrawArc(Arc arc)
    {
        var mesh = (ImmediateMesh)arc.Node.Mesh;
        mesh.ClearSurfaces();
        // The surfaces are cleared before this check, so a finished arc leaves nothing drawn.
        if (arc.K >= 1f) return true;

        Color c = new Color(arc.Colour, 1f - arc.K * arc.K);
        // This changes every 33 ms: at 0.1 s of age it is 3. The salt steps by 2 per bucket. Side
        // salts stay odd (1449 + 2b) and up salts stay even (1450 + 2b), so the two rolls never
        // share a salt.
        uint flickerBucket = (uint)(arc.Age * 1000f / ArcFlickerMs);
        // This counts on across every link, so links drawn in the same bucket still get different
        // kinks.
        int kinkSeq = 0;

        for (int li = 0; li + 1 < arc.Points.Length; li++)
        {
            Vector3 a = arc.Points[li];
            Vector3 seg = arc.Points[li + 1] - a;
            Vector3 side = new Vector3(-seg.Z, 0f, seg.X).Normalized();
            mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
            for (int k = 0; k <= ArcKinks; k++)
            {
                float t = k / (float)ArcKinks;
                // Only inner points move sideways, up to ±0.28 m, so each link starts and ends on
                // its line. Every point, ends included, moves up or down up to ±0.14 m.
                float sideJag = k is 0 or ArcKinks ? 0f : (Jag(arc.Seed, SideJag + flickerBucket * 2u, kinkSeq) * 2f - 1f) * ArcJagM;
                Vector3 p = (a + seg * t) + side * sideJag
                    + Vector3.Up * ((Jag(arc.Seed, UpJag + flickerBucket * 2u, kinkSeq) - 0.5f) * ArcJagM);
                kinkSeq++;
                mesh.SurfaceSetColor(c);
                // Two vertices per point give a strip 0.18 m wide, centred on the jagged line.
                mesh.SurfaceAddVertex(p - side * ArcWidthM);
                mesh.SurfaceSetColor(c);
                mesh.SurfaceAddVertex(p + side * ArcWidthM);
            }
            mesh.SurfaceEnd();
        }
        return false;
    }

    /// <summary>
    /// This keeps the roll's top 24 bits. 16777216 is 2^24, so every result converts to float
    /// exactly and lies in [0, 1).
    /// </summary>
    private static float Jag(uint seed, uint salt, int kink) =>
        (Cosmetic.Roll(seed, salt, kink) >> 8) / 16777216f;

    private MeshInstance3D NewArcNode()
    {
        // One ribbon material, made on first need, is shared by every arc node.
        var node = new MeshInstance3D { Name = "CastArc", Mesh = new ImmediateMesh(), MaterialOverride = _arcMaterial ??= Mats.Ribbon(), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        _parent.AddChild(node);
        return node;
    }

    private void ClearBolts() => _arcs.Clear(this, static (fx, arc) =>
    {
        ((ImmediateMesh)arc.Node.Mesh).ClearSurfaces();
        fx._arcNodes.Put(arc.Node);
    });

    private readonly TimedFx<Arc> _arcs = new();

    private readonly NodePool<MeshInstance3D> _arcNodes = new(4);

    /// <summary>The wolves the arc being built has already struck.</summary>
    private readonly List<WolfView> _struck = [];

    private RuneEventFeed _feed = new();

    private readonly List<RuneCastPacket> _fresh = [];

    /// <summary>The last cast's shape, for a probe.</summary>
    public string LastShape { get; private set; } = "none";

    private readonly TimedFx<Pending> _pending = new();
    private readonly TimedFx<Rain> _rains = new();
    private readonly TimedFx<Falling> _falling = new();
    private readonly NodePool<AreaDecal> _rainDecals = new(2);
    private readonly NodePool<MeshInstance3D> _arrowNodes = new(14);

    public CastFx(Node3D parent) => _parent = parent;

    public int Casts { get; private set; }
    public int Shapes { get; private set; }

    public void Update(ViewFrame f)
    {
        GameClient c = f.Client;

        _fresh.Clear();
        _feed.Update(c.RuneEvents, c.RuneEventCount, c.RuneDefs, f.NowMs, _fresh);
        foreach (RuneCastPacket e in _fresh)
        {
            if (e.Kind != 1) continue;
            RuneDef def = c.RuneDefs.Of(e.Rune);
            if (def != null) Start(f, e, def);
        }

        // A pulse is shown only once its wait has passed, and Show's true then ends it. The
        // release does nothing because a Pending holds no node.
        _pending.Tick((this, f), f.Dt, static (a, p, _) => p.Age >= p.Life && a.Item1.Show(a.Item2, p), static (_, _) => { });
        StepBolts(f);
        StepRain(f);
    }

    private void Start(ViewFrame f, in RuneCastPacket e, RuneDef def)
    {
        Casts++;
        var aim = new CastAim(e.AimX, e.AimY);
        aim.Direction(e.Facing, out int dirX, out int dirY);
        def.AimPoint(aim, (int)e.AimMm, e.X, e.Y, e.Facing, out int tx, out int ty);

        if (!def.Lands)
        {
            // A rune that does not land is drawn on the frame it is heard, with no wait. Its seed
            // is 0 rather than rolled from the cast.
            Show(f, new Pending { Def = def, Caster = e.Caster, X = e.X, Y = e.Y, Fx = dirX, Fy = dirY, Seed = 0, Tx = tx, Ty = ty });
            return;
        }

        // This is rolled from the caster and the cast's time, so every client that hears the same
        // cast gets the same seed.
        uint seed = Cosmetic.Roll(e.Caster, e.AtMs, 0);
        if (def.AtAim) StartRain(f, def, e.X, e.Y, tx, ty, seed); // the rain stands where the rune was aimed
        // One pending pulse per pulse, each drawn once its own wait has passed.
        for (int i = 0; i < def.Pulses; i++)
            _pending.Add(new Pending { Def = def, Caster = e.Caster, X = e.X, Y = e.Y, Fx = dirX, Fy = dirY, Seed = seed, Tx = tx, Ty = ty, Life = (def.WindUpTicks + i * def.PulseTicks) * 20 / 1000f });
    }

    /// <summary>Draws one pulse, from where the caster stands - your own position if the cast is
    /// yours.</summary>
    private bool Show(ViewFrame f, Pending p)
    {
        RuneDef def = p.Def;
        Color colour = ColourOf(def);
        bool own = p.Caster == f.Client.Self && f.HasOwn;
        int px = own ? f.OwnX : p.X, py = own ? f.OwnY : p.Y;
        Vector3 ground = f.OnGround(WorldSpace.ToScene(px, py));
        Vector3 dir = new Vector3(p.Fx, 0, -p.Fy) / 1000f;
        float reach = def.ReachMm / 1000f;

        Shapes++;
        switch (def.Effect)
        {
            case RuneEffect.Chain:
            case RuneEffect.Bolt:
                Fire(f, p, colour, px, py, ground);
                LastShape = def.Effect == RuneEffect.Chain ? "chain" : "bolt";
                break;
            case RuneEffect.Strike:
                // Rain: a wave and a ring of sparks where the rune was aimed.
                if (def.AtAim)
                {
                    Vector3 at = f.OnGround(WorldSpace.ToScene(p.Tx, p.Ty));
                    f.Fx.Wave(at + Vector3.Up * 0.05f, def.AreaMm / 1000f, colour, WaveSeconds, StuckShare);
                    Round(f, at, def.AreaMm / 1000f, colour);
                    f.Fx.Spark(at + Vector3.Up * ChestM, colour, 6);
                    LastShape = "rain";
                    break;
                }

                // A lane: sparks along it and a band at its far end.
                if (def.HalfWidthMm > 0)
                {
                    // Sparks fall every 1.2 m from 1.2 m out up to the reach. A 4 m reach gives
                    // 1.2, 2.4 and 3.6 m. A reach under 1.2 m gives none.
                    for (float along = LaneSparkStepM; along <= reach; along += LaneSparkStepM)
                        f.Fx.Spark(ground + dir * along + Vector3.Up * RainFadeSeconds, colour, 4);
                    // The band spans the lane's whole width, twice HalfWidthMm.
                    f.Fx.Wave(ground + dir * reach, def.HalfWidthMm / 1000f * 2f, colour, WaveSeconds, StuckShare);
                    LastShape = "lane";
                    break;
                }
                // A cone short of a full circle: a lit band across its front.
                if (def.ArcBackPerMille < 1000)
                {
                    FrontArc(f, ground, dir, reach, colour);
                    LastShape = "arc";
                    break;
                }
                f.Fx.Wave(ground + Vector3.Up * 0.05f, reach, colour, WaveSeconds, StuckShare);
                Round(f, ground, reach, colour);
                LastShape = "round";
                break;
            default:
                // A rune with no reach still gets a 1 m wave.
                f.Fx.Wave(ground + Vector3.Up * 0.05f, def.ReachMm > 0 ? reach : 1f, colour, WaveSeconds, StuckShare);
                f.Fx.Ring(ground + Vector3.Up * FallSeconds, colour);
                f.Fx.Spark(ground + Vector3.Up * ChestM, colour, 14);
                LastShape = def.Effect.ToString().ToLowerInvariant();
                break;
        }
        return true;
    }

    /// <summary>Lit rays fanned across the front of the cone, from a quarter turn left to a quarter turn
    /// right: a spark at the full reach of each and a smaller one halfway.</summary>
    private static void FrontArc(ViewFrame f, Vector3 ground, Vector3 dir, float reach, Color colour)
    {
        for (int i = 0; i < ArcSparks; i++)
        {
            // Rays run from -π/2 at i = 0 to +π/2 at the last one. With 7 rays they are 30° apart.
            // This needs ArcSparks of at least 2.
            float a = ArcHalfAngle * (2f * i / (ArcSparks - 1) - 1f);
            Vector3 point = dir.Rotated(Vector3.Up, a);
            f.Fx.Spark(ground + point * reach + Vector3.Up * RainFadeSeconds, colour, 5);
            f.Fx.Spark(ground + point * reach * 0.5f + Vector3.Up * RainFadeSeconds, colour, 3);
        }
    }

    private static void Round(ViewFrame f, Vector3 ground, float reach, Color colour)
    {
        for (int i = 0; i < 8; i++)
        {
            // Eight sparks, 45° apart.
            Vector3 d = Vector3.Forward.Rotated(Vector3.Up, Mathf.Tau * i / 8f);
            f.Fx.Spark(ground + d * reach + Vector3.Up * StuckShare, colour, 4);
        }
    }

    internal static readonly BoltLook RuneBolt = new(0.12f, 26f, 2.6f, 0.18f, 2.4f, 50, 1.2f, 16);

    /// <summary>What a telegraph is drawn in: the element it deals in, or what it does.</summary>
    private static readonly Color FireColour = new(1f, 0.55f, 0.18f);
    private static readonly Color FrostColour = new(0.62f, 0.86f, 1f);
    private static readonly Color StormColour = new(0.78f, 0.74f, 1f);
    private static readonly Color RotColour = new(0.62f, 0.78f, 0.3f);
    private static readonly Color PhysicalColour = new(0.96f, 0.9f, 0.76f);
    private static readonly Color HealColour = new(1f, 0.82f, 0.42f);
    private static readonly Color WardColour = new(0.9f, 0.95f, 1f);
    private static readonly Color TauntColour = new(0.95f, 0.36f, 0.26f);

    /// <summary>A cold steel-blue.</summary>
    private static readonly Color SteelColour = new(0.7f, 0.78f, 0.88f);

    /// <summary>The rain arrows' shaft.</summary>
    private static readonly Color ShaftColour = new(0.3f, 0.19f, 0.1f);

    /// <summary>The colour a spell's own telegraph is drawn in, from its effect rather than its element:
    /// a healing rune glows like healing, and a taunt reads as the provocation it is.</summary>
    public static Color ColourOf(RuneDef def) => def.Effect switch
    {
        RuneEffect.Mend or RuneEffect.HealAlly or RuneEffect.HealCircle or RuneEffect.Lifeline => HealColour,
        RuneEffect.Ward or RuneEffect.Bulwark or RuneEffect.Unbroken or RuneEffect.LastLight => WardColour,
        RuneEffect.Taunt => TauntColour,
        RuneEffect.Imbue => SteelColour,
        _ => ColourOf(def.DamageType, def.Fire),
    };

    /// <summary>The colour a projectile is drawn in, from its damage type.</summary>
    public static Color ColourOf(DamageType type, bool burns = false) => type switch
    {
        DamageType.Fire => FireColour,
        DamageType.Frost => FrostColour,
        DamageType.Lightning => StormColour,
        DamageType.Rot => RotColour,
        _ => burns ? FireColour : PhysicalColour,
    };

    public void Clear()
    {
        // The feed is replaced rather than emptied, so nothing heard before a Clear is replayed.
        _feed = new RuneEventFeed();
        _pending.Clear<int>(0, static (_, _) => { });
        ClearBolts();
        ClearRain();
    }

    public string Probe()
        => $"casts={Casts} shapes={Shapes} last={LastShape} bolts={BoltsFired} arcs={ArcsDrawn} rains={Rains} arrows={RainArrowsDropped}";

    /// <summary>How many rains have been started.</summary>
    public int Rains { get; private set; }

    /// <summary>Arrows dropped over all of that rain. Zero when none arrived.</summary>
    public int RainArrowsDropped { get; private set; }

    /// <summary>Lays a circle down where the rune was aimed. Arrows are not dropped here: each pulse drops
    /// its own, beginning at <c>def.WindUpTicks + k * def.PulseTicks</c> after the cast is heard.</summary>
    private void StartRain(ViewFrame f, RuneDef def, int x, int y, int tx, int ty, uint seed)
    {
        Rains++;
        Vector3 ground = f.OnGround(WorldSpace.ToScene(tx, ty));
        // Arrows come in from the caster's side.
        Vector3 back = WorldSpace.ToScene(x, y) - ground;
        back.Y = 0;
        // If the caster stands within 1 cm of the centre (length² 1e-4), arrows come from
        // Vector3.Back instead.
        back = back.LengthSquared() > 1e-4f ? back.Normalized() : Vector3.Back;

        AreaDecal decal = _rainDecals.Take();
        if (decal == null) _parent.AddChild(decal = new AreaDecal());
        // Ticks are 20 ms each, as for pending pulses. WindUpTicks 10 and PulseTicks 25 give
        // FirstS 0.2 s and PulseS 0.5 s, so pulse k lands at 0.2 + 0.5k s.
        _rains.Add(new Rain
        {
            Decal = decal,
            Centre = ground,
            RadiusM = def.AreaMm / 1000f,
            Colour = ColourOf(def),
            Back = back,
            Seed = seed,
            FirstS = def.WindUpTicks * 20 / 1000f,
            PulseS = def.PulseTicks * 20 / 1000f,
            Pulses = def.Pulses,
        });
    }

    private void StepRain(ViewFrame f)
    {
        _rains.Tick((this, f), f.Dt,
            static (a, r, _) =>
            {
                // DrawRain hides the decal itself before it reports done, so the release only
                // returns the decal to the pool.
                bool done = a.Item1.DrawRain(a.Item2, r);
                return done;
            },
            static (a, r) => a.Item1._rainDecals.Put(r.Decal));

        _falling.Tick(this, f.Dt, static (_, a, _) => Fly(a), static (fx, a) => fx._arrowNodes.Put(a.Node));
    }

    private bool DrawRain(ViewFrame f, Rain r)
    {
        // The circle fades out once the last pulse has landed.
        float fade = 1f - Mathf.Clamp((r.Age - r.LastLandS) / RainFadeSeconds, 0f, 1f);
        // With the last pulse landing at 1.2 s, the circle is at half strength at 1.4 s and gone
        // at 1.6 s.
        if (fade <= 0f)
        {
            r.Decal.HideArea();
            return true;
        }
        r.Decal.ShowCircle(r.Centre, r.RadiusM, r.Age / r.FirstS, r.Colour with { A = fade });

        // Each pulse drops its arrows so that they land as the pulse does.
        while (r.Dropped < r.Pulses && r.Age >= r.FirstS + r.Dropped * r.PulseS - FallSeconds)
        {
            // Pulse k's arrows drop FallSeconds before it lands, at FirstS + k·PulseS - 0.2 s, so
            // they touch down with it. With 0.2 and 0.5 that is 0, 0.5 and 1.0 s. The loop drops
            // every pulse now due, so a long frame still catches up.
            for (int i = 0; i < RainArrows; i++) Drop(f, r, i);
            r.Dropped++;
        }
        return false;
    }

    /// <summary>One arrow: a uniform spot in the circle, falling in from the caster's side and standing
    /// where it lands for a while.</summary>
    private void Drop(ViewFrame f, Rain r, int i)
    {
        // Unique per arrow across pulses: pulse 2, arrow 3 gives 17. No two arrows of one rain
        // share a roll.
        long a = r.Dropped * RainArrows + i;
        // The square root spreads marks evenly over the area rather than bunching them at the
        // centre. A roll of 0.25 gives half the radius. Dividing by 65535 lets the roll reach 1,
        // so an arrow can land on the rim.
        float t = r.RadiusM * Mathf.Sqrt((Cosmetic.Roll(r.Seed, ArrowReach, a) & 0xFFFF) / 65535f);
        float turn = Mathf.Tau * (Cosmetic.Roll(r.Seed, ArrowTurn, a) & 0xFFFF) / 65535f;
        Vector3 mark = f.OnGround(r.Centre + new Vector3(Mathf.Sin(turn), 0, Mathf.Cos(turn)) * t);

        // The arrow starts 9 m up and 2.5 m toward the caster. It flies for FallSeconds and then
        // stands for StuckSeconds, 0.65 s in all.
        Vector3 from = mark + r.Back * FallBackM + Vector3.Up * FallHeightM;
        Vector3 aim = (mark - from).Normalized();
        // The box is centred on the node and reaches 0.45 m either way. With its centre stopping
        // 0.27 m short of the mark, the tip ends 0.18 m past it.
        var arrow = _arrowNodes.Take() ?? NewArrow();
        // Start facing its own way of travel rather than whatever it stood last flying.
        arrow.GlobalTransform = new Transform3D(Basis.LookingAt(aim), from);
        // Its centre stops short of the mark, so its tip sinks into the ground.
        _falling.Add(new Falling { Node = arrow, From = from, To = mark - aim * (ArrowLengthM * 0.3f), Life = FallSeconds + StuckSeconds });
        RainArrowsDropped++;
    }

    private static bool Fly(Falling a)
    {
        Transform3D at = a.Node.GlobalTransform;
        // The clamp holds the arrow at To for the rest of its life once the fall is over.
        at.Origin = a.From.Lerp(a.To, Mathf.Clamp(a.Age / FallSeconds, 0f, 1f));
        a.Node.GlobalTransform = at;
        return a.K >= 1f;
    }

    private MeshInstance3D NewArrow()
    {
        // One mesh and one material, made on first need, are shared by every arrow.
        _arrowMesh ??= new BoxMesh { Size = new Vector3(ArrowThickM, ArrowThickM, ArrowLengthM) };
        _arrowMaterial ??= Mats.Unshaded(ShaftColour);
        var node = new MeshInstance3D
        {
            Name = "RainArrow",
            Mesh = _arrowMesh,
            MaterialOverride = _arrowMaterial,
            // Its own transform is the whole of how it moves.
            TopLevel = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _parent.AddChild(node);
        return node;
    }

    private void ClearRain()
    {
        _rains.Clear(this, static (fx, r) => { r.Decal.HideArea(); fx._rainDecals.Put(r.Decal); });
        _falling.Clear(this, static (fx, a) => fx._arrowNodes.Put(a.Node));
    }

    /// <summary>One chain arc being drawn: its node, the points it runs through, its colour and the seed
    /// its kinks are rolled from.</summary>
    private sealed class Arc : TimedItem
    {
        public required MeshInstance3D Node { get; init; }
        public required Vector3[] Points { get; init; }
        public required Color Colour { get; init; }
        public required uint Seed { get; init; }
    }

    /// <summary>One pulse of a cast waiting to be drawn, with where it was cast and aimed.</summary>
    private sealed class Pending : TimedItem
    {
        public required RuneDef Def { get; init; }
        public required uint Caster { get; init; }
        public required int X { get; init; }
        public required int Y { get; init; }
        public required int Fx { get; init; }
        public required int Fy { get; init; }
        public required uint Seed { get; init; }
        public int Tx { get; init; }
        public int Ty { get; init; }
    }

    /// <summary>A rain standing in the world, with its circle and its pulses.</summary>
    private sealed class Rain : TimedItem
    {
        public required AreaDecal Decal { get; init; }
        public required Vector3 Centre { get; init; }
        public required float RadiusM { get; init; }
        public required Color Colour { get; init; }  // the cast's own colour (CastFx.ColourOf), fixed at start
        public required float FirstS { get; init; }
        public required float PulseS { get; init; }
        public required int Pulses { get; init; }
        /// <summary>Flat direction from the circle's centre toward the caster.</summary>
        public required Vector3 Back { get; init; }
        public required uint Seed { get; init; }
        /// <summary>How many pulses' arrows have been dropped so far.</summary>
        public int Dropped { get; set; }
        /// <summary>When the last pulse lands, in seconds after the cast.</summary>
        public float LastLandS => FirstS + (Pulses - 1) * PulseS;
    }

    /// <summary>One arrow of rain falling onto its mark.</summary>
    private sealed class Falling : TimedItem
    {
        public required MeshInstance3D Node { get; init; }
        public required Vector3 From { get; init; }
        public required Vector3 To { get; init; }

    }
}
