using System;
using System.Collections.Generic;
using Godot;
using Calrivan.ClientCore;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>
/// The telegraph probe: how far the drawn edge of every ground attack is from
/// the area the host judges, measured on the pixels the game itself draws.
///
/// For every pixel of the picture it converts the pixel to a world point
/// through the camera and asks the attack's own predicate whether the point is
/// struck. The drawn side comes from the game: decals and floors from
/// <see cref="MonsterActionShow"/>, live strike windows from
/// <see cref="LiveHitArea"/>, the player's aim figures from
/// <see cref="AimIndicator"/>.
///
/// The cases: every damaging monster attack whole and per live tick, the
/// taproot specials' areas, floor and safe circle, the player's aim shapes,
/// and a control drawn 150 mm too wide, which must fail.
///
/// Every case renders alone on black under full white ambient light, camera
/// orthographic and looking straight down.
/// </summary>
public partial class TelegraphShapeProbe : Node3D
{
    /// <summary>
    /// Cases are built once in _Ready, and the test driver addresses them by index, so their order
    /// is the run's order.
    /// </summary>
    private readonly List<Case> _cases = new();
    /// <summary>
    /// Every case is placed on this one seat point, and the avoid radius is measured from it.
    /// </summary>
    private readonly int _x = WorldSpace.OriginXMm;
    private readonly int _y = WorldSpace.OriginYMm;

    /// <summary>
    /// Only Text gets a working value, and it returns each key unchanged. The drawing code is given
    /// nothing else to resolve.
    /// </summary>
    private readonly ViewFrame _frame = new()
    {
        Client = default!, Kit = default!, Fx = default!,
        Presses = default!, Text = s => s,
    };

    private SubViewport _vp = default!;
    private Camera3D _cam = default!;
    private Node3D _stage = default!;

    private static readonly Color GroundColour = new(0.45f, 0.42f, 0.38f);

    /// <summary>
    /// The camera sits 50 m above the frame centre. Far at 100 m leaves room for that height down
    /// to the ground plane.
    /// </summary>
    private const float CameraHeightM = 50f;
    /// <summary>
    /// Each case is rendered into a 768 px square. The camera's Size spans the whole square, so a
    /// frame side of S metres gives S/768 m per pixel.
    /// </summary>
    private const int SidePx = 768;
    /// <summary>
    /// The pass distance is 100 mm plus 1.5 px of quantisation. For a 4 m frame that is 0.1 + 1.5 ×
    /// 4/768 ≈ 0.108 m.
    /// </summary>
    private const float TolMetres = 0.1f;
    private const float SlackPx = 1.5f;
    /// <summary>
    /// Stays at -1 until TakeBare samples the ground. Every classification is a difference from
    /// this value.
    /// </summary>
    private (int R, int G, int B) _bare = (-1, -1, -1);
    private static readonly Color EdgeMark = new(0f, 1f, 1f);
    private static readonly Color MissMark = new(1f, 0f, 1f);
    private const int DrawnDelta = 4;
    private const int RimDrop = 40;

    /// <summary>The radial sweep: reaches from 1.5 m to 4.0 m in 100 mm steps.</summary>
    private const int SweepFromMm = 1500;
    private const int SweepToMm = 4000;
    private const int SweepStepMm = 100;
    private const int SweepBackPerMille = 500;
    /// <summary>
    /// Headings are bytes with 256 steps to a turn, as the brazier ring's i × 256 / 6 shows. 21 is
    /// about 29.5°.
    /// </summary>
    private const byte Heading = 21;
    private const int LobSteps = 8;
    private const int TargetAheadMm = 3000;
    private const float WindUpFill = 0.5f;
    private const int Braziers = 6;
    private const int BrazierRingMm = 7000;
    private const int RoomHalfMm = 11000;
    /// <summary>
    /// The control fails only while 150 mm exceeds the pass distance. 0.1 + 1.5·S/768 &lt; 0.15
    /// holds for frame sides under about 25.6 m.
    /// </summary>
    private const int ControlGrowMm = 150;
    private const int MarginMm = 1000;

    /// <summary>
    /// Judged takes world millimetres. FrameMm is a square world rectangle. Pixels within AvoidMm
    /// of the seat are left out of every count.
    /// </summary>
    private sealed record Case(
        string Name, Action<ViewFrame, Node3D> Draw, Func<int, int, bool> Judged,
        Rect2I FrameMm, int AvoidMm, bool Control = false);

    /// <summary>
    /// The player's own kit at full aim, measured alongside the monsters: the
    /// sword, every shipped moveset's moves and charged moves, and a radial sweep.
    /// </summary>
    private void AimCases()
    {
        // De-duplication is by (reach, back) across all families. A sweep step equal to a shipped
        // move is dropped, and the label keeps the first family seen.
        var seen = new HashSet<(int, int)>();
        AimCase(AimShape.Sword, "sword", seen);
        // Every byte key is tried, and keys with no shipped moveset are skipped.
        for (int key = 0; key <= 255; key++)
        {
            var def = MovesetDef.Shipped(key);
            if (def is null) continue;
            foreach (var m in def.Moves)
            {
                var move = m;
                AimCase(AimShape.Of(in move, 0), def.Family, seen);
            }
            for (int l = 0; l < def.Charged.Length; l++)
            {
                // Charged moves are measured at level l + 1. Plain moves are measured at 0.
                AimCase(AimShape.Of(in def.Charged[l], l + 1), def.Family, seen);
            }
        }
        for (int r = SweepFromMm; r <= SweepToMm; r += SweepStepMm)
        {
            var move = new MovesetMove("", 0, 0, 0, 0, r, 0, 0)
            {
                ArcBackPerMille = SweepBackPerMille,
            };
            AimCase(AimShape.Of(in move, 0), "sweep", seen);
        }
    }

    /// <summary>
    /// One aim case per distinct figure. The judgement is the host's melee-reach test from the
    /// seat, with a forward vector 1000 mm long.
    /// </summary>
    private void AimCase(AimShape shape, string family, HashSet<(int, int)> seen)
    {
        // Only traced and followed figures are measured, each reach and back once.
        if (shape.Kind is not (AimShapeKind.Trace or AimShapeKind.Followed)
            || !seen.Add((shape.ReachMm, shape.Move.ArcBackPerMille))) return;
        Lunge.Direction(Heading, out int fwdX, out int fwdY);
        // Direction components are divided by 10 000 here and in Live and TaprootCases, so they
        // are scaled to the distance given.
        int fx = fwdX * MarginMm / 10_000;
        int fy = fwdY * MarginMm / 10_000;
        MovesetMove move = shape.Move;
        int x = _x, y = _y;
        Vector3 from = WorldSpace.ToScene(x, y);
        // Scene Z runs opposite to world Y. Measure undoes the same flip when it maps pixels back
        // to the world.
        Vector3 dir = new Vector3(fwdX, 0f, -fwdY).Normalized();
        List<Case> cases = _cases;
        string label = $"aim {family} {shape.Kind} {shape.ReachMm}mm back {move.ArcBackPerMille}";
        {
            Action<ViewFrame, Node3D> draw = (f, stage) =>
            {
                var ind = new AimIndicator();
                stage.AddChild(ind);
                ind.Show(f, shape, false, from, dir, 1f, AimLook.Soft);
            };
            {
                // A circle of the reach is used only to size the frame: side 2 × (reach + 1000
                // mm), so 10 m for a 4000 mm reach.
                var area = new StrikeArea(StrikeShape.Pool, x, y, x, y, shape.ReachMm);
                cases.Add(new Case(label, draw,
                    (px, py) => MovesetDef.InMeleeReach(in move, px, py, x, y, fx, fy),
                    FrameOf(in area), 0));
            }
        }
    }

    public override void _Ready()
    {
        // OwnWorld3D keeps the main scene out of the picture, so only the ground and the staged
        // case render.
        _vp = new SubViewport { Size = new Vector2I(SidePx, SidePx), OwnWorld3D = true };
        _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        AddChild(_vp);
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = Godot.Colors.Black,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = Godot.Colors.White,
            AmbientLightEnergy = 1f,
        };
        _vp.AddChild(new WorldEnvironment { Environment = env });
        // Rough, non-specular ground under flat ambient light renders one uniform colour, so a
        // single bare sample stands for the whole frame.
        var ground = new StandardMaterial3D
        {
            AlbedoColor = GroundColour, Roughness = 1f,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
        };
        _vp.AddChild(new MeshInstance3D
        {
            // 200 m square, comfortably larger than any footprint
            Mesh = new PlaneMesh { Size = new Vector2(200, 200), Material = ground },
        });
        _cam = new Camera3D
        {
            Projection = Camera3D.ProjectionType.Orthogonal,
            Current = true, Far = 100f,
        };
        _vp.AddChild(_cam);
        // Pitching by -90° makes the camera look straight down. With orthographic projection the
        // pixel scale is then the same everywhere.
        _cam.RotationDegrees = new Vector3(-90f, 0f, 0f);
        _stage = new Node3D { Name = "Stage" };
        _vp.AddChild(_stage);
        BuildCases();
    }

    public int Cases() => _cases.Count;
    public string NameOf(int i) => _cases[i].Name;

    /// <summary>Stage exactly one case, or none when i is negative.</summary>
    public void Stage(int i)
    {
        // QueueFree removes the old case only at the end of the frame. At least one rendered frame
        // must pass after Stage before Grab.
        foreach (Node c in _stage.GetChildren()) c.QueueFree();
        // A negative index frames a 2 m square round the seat with nothing drawn. TakeBare relies
        // on this for its bare-ground sample.
        Rect2I frame = i < 0
            ? new Rect2I(_x - MarginMm, _y - MarginMm, 2 * MarginMm, 2 * MarginMm)
            : _cases[i].FrameMm;
        float side = Math.Max(frame.Size.X, frame.Size.Y) / 1000f;
        Vector3 centre = WorldSpace.ToScene(
            frame.Position.X + frame.Size.X / 2, frame.Position.Y + frame.Size.Y / 2);
        _cam.Size = side;
        _cam.Position = centre + Vector3.Up * CameraHeightM;
        if (i >= 0) _cases[i].Draw(_frame, _stage);
    }

    /// <summary>
    /// Every damaging shipped monster attack, once per definition with the
    /// smallest body that carries it, then the aim shapes and the control.
    /// </summary>
    private void BuildCases()
    {
        // Sorted by definition name so the case order is the same every run.
        var radius = new Dictionary<string, int>(StringComparer.Ordinal);
        var rows = new List<(MonsterAttack Move, bool Charge)>();
        foreach (var sp in HgContent.Species(HgContent.Shipped))
        {
            foreach (var m in MonsterAttackTable.Shipped.MovesOf(sp.Hash))
            {
                if (m.DamagePercent == 0) continue;
                // Later species only lower the body radius. The row and its charge flag come from
                // the first species that carries the definition.
                if (radius.TryGetValue(m.Def, out int bodyMm)) radius[m.Def] = Math.Min(bodyMm, sp.BodyRadiusMm);
                else
                {
                    radius[m.Def] = sp.BodyRadiusMm;
                    rows.Add((m, (int)m.Id == MonsterActionShow.ChargeOf(sp.Id)));
                }
            }
        }
        rows.Sort((p, q) => string.CompareOrdinal(p.Move.Def, q.Move.Def));

        foreach (var (a, charge) in rows)
        {
            int avoidMm = BodyBlock.Contact(radius[a.Def]);
            if (MonsterAttacks.IsTaprootSpecial(in a)) TaprootCases(a, avoidMm);
            else { Whole(in a, avoidMm); Live(a, charge, radius[a.Def]); }
        }
        AimCases();
        Control();
    }

    /// <summary>A sample from the seat under test, not the host's.</summary>
    private RemoteSample Sample(AttackId id) => new(Id: 1,
        X: _x, Y: _y, Kind: 2, Flags: (byte)MonsterState.Chase, Aux: 0, Hp: 100,
        Tick: 0, Facing: Heading, Action: (byte)id);

    private void Whole(in MonsterAttack a, int avoidMm, int growMm = 0, bool control = false)
    {
        // An attack with no client strike area yields no case.
        if (!GameClient.TryStrikeArea(sample: Sample(a.Id), out StrikeShape shape,
                out int x0, out int y0, out int x1, out int y1, out int radius))
            return;
        // growMm widens only the drawn radius. The judged area stays the host's, so the control's
        // error is exactly growMm.
        var drawn = new StrikeArea(shape, x0, y0, x1, y1, radius + growMm);
        // Judged through the host's own area function, centred on the seat.
        MonsterAttacks.Area(in a, _x, _y, Heading, 8,
            out int cX0, out int cY0, out int cX1, out int cY1, out int cRadius);
        var judged = new StrikeArea(a.Shape, cX0, cY0, cX1, cY1, cRadius);
        {
            bool dryrot = a.Dryrot, big = a.Big;
            _cases.Add(new Case(
                Name: control ? $"control {a.Def} +{growMm}mm" : $"{a.Def} whole",
                Draw: (f, stage) => Decal(f, stage, in drawn, dryrot, big),
                Judged: (px, py) => MonsterAttacks.Covers(
                    judged.Shape, px, py, judged.X0, judged.Y0, judged.X1, judged.Y1, judged.Radius),
                FrameMm: FrameOf(in judged),
                AvoidMm: ApexOnly(in judged, avoidMm),
                Control: control));
        }
    }

    /// <summary>
    /// One case per active tick of a live strike aimed at a target ahead of
    /// the seat.
    /// </summary>
    private void Live(MonsterAttack a, bool charge, int bodyMm)
    {
        var reach = new MonsterStrikeMessage();
        int player = BodyBlock.Contact(bodyMm);
        int dirX, dirY;
        Lunge.Direction(Heading, out dirX, out dirY);
        int tx = _x + dirX * TargetAheadMm / 10_000;
        int ty = _y + dirY * TargetAheadMm / 10_000;
        if (!GameClient.TryLiveStrike(Sample(a.Id), tx, ty, bodyMm, out reach, charge: charge))
            return;
        // At least one case is made even when there are no active ticks.
        int frames = Math.Max(reach.ActiveTicks, 1);
        bool dryrot = a.Dryrot;
        for (int t = 0; t < frames; t++)
        {
            // The for-loop variable is shared across iterations. Each draw lambda needs its own
            // copy of the tick.
            int tick = t;
            // The live area at this tick — decal and judgement both.
            LiveArea live = StrikeWindow.At(in reach, tick);
            List<Case> cases = _cases;
            string name = $"{a.Def} live {tick + 1}/{frames}";
            {
                Action<ViewFrame, Node3D> draw = (f, stage) =>
                {
                    var area = new LiveHitArea(stage);
                    area.Start(in reach, 0, dryrot);
                    area.ShowTick(f, tick);
                };
                StrikeArea area = live.Area;
                cases.Add(new Case(name, draw, Judged: live.Covers, FrameMm: FrameOf(in area), AvoidMm: ApexOnly(in area, player)));
            }
        }
    }

    /// <summary>
    /// The taproot specials, with six braziers on a ring around the seat: the
    /// floor attacks go to <see cref="Floor"/>, the others give one case per
    /// area and one for all of them together.
    /// </summary>
    private void TaprootCases(MonsterAttack a, int avoidMm)
    {
        var braziers = new (int, int, bool)[Braziers];
        for (int i = 0; i < Braziers; i++)
        {
            // Byte arithmetic wraps the heading. Six braziers land at offsets 0, 42, 85, 128, 170
            // and 213.
            Lunge.Direction((byte)(Heading + i * 256 / Braziers), out int dx, out int dy);
            braziers[i] = (_x + dx * BrazierRingMm / 10_000, _y + dy * BrazierRingMm / 10_000, i % 2 == 0);
        }
        if (a.Def is "tardale:old_taproot_heartrot" or "tardale:old_taproot_eruption")
        {
            Floor(a, braziers);
            return;
        }
        int litRequest = a.Def switch
        {
            "tardale:old_taproot_lanes" => 68, "tardale:old_taproot_douse" => 1,
            "tardale:old_taproot_seeds" => 3, _ => 0,
        };
        // The areas buffer is reused. Only the first n entries are valid.
        var areas = new StrikeArea[5];
        int n = MonsterAttacks.Areas(in a, _x, _y, Heading, litRequest, braziers, areas);
        bool dryrot = a.Dryrot, big = a.Big;
        for (int i = 0; i < n; i++)
        {
            var area = areas[i];
            _cases.Add(new Case(
                Name: $"{a.Def} area {i + 1}/{n}",
                Draw: (f, stage) => Decal(f, stage, in area, dryrot, big),
                Judged: (px, py) => MonsterAttacks.Covers(
                    area.Shape, px, py, area.X0, area.Y0, area.X1, area.Y1, area.Radius),
                FrameMm: FrameOf(in area),
                AvoidMm: ApexOnly(in area, avoidMm)));
        }
        // A single area already has its own case, so the joined view is added only for two or
        // more.
        if (n > 1) Together(a.Def, areas[..n], dryrot, big);
    }

    /// <summary>
    /// All the areas at once, their rims joined, in one square frame over all
    /// of them.
    /// </summary>
    private void Together(string def, StrikeArea[] areas, bool dryrot, bool big)
    {
        Rect2I frame = FrameOf(in areas[0]);
        for (int i = 1; i < areas.Length; i++) frame = frame.Merge(FrameOf(in areas[i]));
        int side = Math.Max(frame.Size.X, frame.Size.Y);
        // The merged rectangle is squared about its centre, with integer halving.
        frame = new Rect2I(frame.Position.X + (frame.Size.X - side) / 2,
            frame.Position.Y + (frame.Size.Y - side) / 2, side, side);
        _cases.Add(new Case(
            Name: $"{def} together",
            Draw: (f, stage) =>
            {
                var decals = new List<MonsterActionShow.Area>();
                foreach (var area in areas)
                    decals.Add(MonsterActionShow.DecalOf(f, in area, dryrot, big));
                // Rims are joined before drawing, so the picture shows one outline over the union
                // that the judgement tests.
                MonsterActionShow.JoinRims(decals, 0);
                foreach (var decal in decals)
                {
                    Draw(stage, decal);
                }
            },
            Judged: (px, py) =>
            {
                foreach (var a in areas) if (MonsterAttacks.Covers(
                    a.Shape, px, py, a.X0, a.Y0, a.X1, a.Y1, a.Radius)) return true;
                return false;
            },
            FrameMm: frame, AvoidMm: 0));
    }

    /// <summary>
    /// A radial summon: the whole room floor, then the safe circle around the
    /// first brazier.
    /// </summary>
    private void Floor(MonsterAttack a, (int, int, bool)[] braziers)
    {
        var room = new DungeonRoom(1, 0, DungeonRoomKind.Boss,
            _x - RoomHalfMm, _y - RoomHalfMm, _x + RoomHalfMm, _y + RoomHalfMm);
        var frame = new Rect2I(room.MinX - MarginMm, room.MinY - MarginMm,
            room.MaxX - room.MinX + 2 * MarginMm, room.MaxY - room.MinY + 2 * MarginMm);
        bool dryrot = a.Dryrot;
        _cases.Add(new Case(
            Name: $"{a.Def} floor",
            Draw: (f, stage) => Draw(stage, MonsterActionShow.FloorOf(f, in room, dryrot)),
            Judged: (px, py) => px >= room.MinX && px <= room.MaxX && py >= room.MinY && py <= room.MaxY,
            FrameMm: frame, AvoidMm: 0));
        var (wx, wy, safe) = braziers[0];
        var lit = new StrikeArea(StrikeShape.Pool, wx, wy, wx, wy, TargetAheadMm);
        // Squared distances are long, so they cannot overflow.
        long safe2 = (long)TargetAheadMm * TargetAheadMm;
        _cases.Add(new Case(
            Name: $"{a.Def} safe circle",
            Draw: (f, stage) => Draw(stage, MonsterActionShow.SafeRingOf(f, wx, wy)),
            Judged: (px, py) => { long dx = px - wx, dy = py - wy; return dx * dx + dy * dy <= safe2; },
            FrameMm: FrameOf(in lit), AvoidMm: 0));
    }

    /// <summary>
    /// The negative control: the first single-circle attack drawn 150 mm too
    /// wide. This case must FAIL.
    /// </summary>
    private void Control()
    {
        // The carrier is the first damaging, unthrown circle of one fixed reach.
        foreach (var sp in HgContent.Species(HgContent.Shipped))
        {
            foreach (var a in MonsterAttackTable.Shipped.MovesOf(sp.Hash))
            {
                // Only a circle with NearMm equal to FarMm is taken, so the 150 mm growth is the
                // only difference between drawn and judged.
                if (a.DamagePercent <= 0 || a.Shape != StrikeShape.Pool
                    || a.NearMm != a.FarMm || a.Thrown || MonsterAttacks.IsTaprootSpecial(in a))
                    continue;
                Whole(in a, BodyBlock.Contact(sp.BodyRadiusMm), growMm: ControlGrowMm, control: true);
                return;
            }
        }
        // A missing control would leave the check untested, so it stops the run.
        throw new InvalidOperationException("telegraph shape: no circle attack for the control");
    }

    /// <summary>Only arcs and wedges keep the avoid radius around the seat.</summary>
    private static int ApexOnly(in StrikeArea a, int avoidMm)
        => a.Shape is StrikeShape.Cone or StrikeShape.WideCone ? avoidMm : 0;

    private static void Decal(ViewFrame f, Node3D stage, in StrikeArea a, bool dryrot, bool big)
        => Draw(stage, MonsterActionShow.DecalOf(f, in a, dryrot, big));

    /// <summary>Put a decal on the stage and draw it.</summary>
    private static void Draw(Node3D stage, MonsterActionShow.Area decal)
    {
        stage.AddChild(decal.Node);
        MonsterActionShow.Draw(decal, 0.5f);
    }

    private static Rect2I FrameOf(in StrikeArea a)
    {
        long dx = a.X1 - a.X0, dy = a.Y1 - a.Y0;
        // An arc is framed around its seat X0,Y0 with its full length as the
        // pad; any other shape around its two points with its radius.
        bool arcLike = a.Shape is StrikeShape.Cone or StrikeShape.WideCone;
        // An arc's pad is its full seat-to-far length. For a circle of radius 2000 mm the frame is
        // a 6000 mm square about its centre.
        int pad = (arcLike ? (int)IntGeometry.ISqrt(dx * dx + dy * dy) : a.Radius)
            + MarginMm;
        int fx = arcLike ? a.X0 : a.X1, fy = arcLike ? a.Y0 : a.Y1;
        int minX = Math.Min(a.X0, fx) - pad, maxX = Math.Max(a.X0, fx) + pad;
        int minY = Math.Min(a.Y0, fy) - pad, maxY = Math.Max(a.Y0, fy) + pad;
        int side = Math.Max(maxX - minX, maxY - minY);
        return new Rect2I((minX + maxX - side) / 2, (minY + maxY - side) / 2, side, side);
    }

    // -- measurement -------------------------------------------------------

    public void TakeBare()
    {
        // Needs the empty stage from Stage(-1). The centre pixel is then the bare ground under the
        // seat.
        var p = Grab().GetPixel(SidePx / 2, SidePx / 2);
        _bare = (p.R8, p.G8, p.B8);
    }

    public string Measure(int i, string outDir)
    {
        var c = _cases[i];
        Image img = Grab();
        // Ray origins at pixel centres. right and down are one pixel's step in the world, so
        // right.Length() is metres per pixel.
        Vector3 ray0 = _cam.ProjectRayOrigin(new Vector2(0.5f, 0.5f));
        Vector3 right = _cam.ProjectRayOrigin(new Vector2(1.5f, 0.5f)) - ray0;
        Vector3 down = _cam.ProjectRayOrigin(new Vector2(0.5f, 1.5f)) - ray0;
        float pxPerMetre = right.Length();
        int n = SidePx * SidePx;
        int judgedPx = 0, drawnPx = 0;
        var judged = new bool[n];
        var drawn = new bool[n];
        var rim = new bool[n];
        var skip = new bool[n];
        long avoid2 = (long)c.AvoidMm * c.AvoidMm;
        for (int py = 0; py < SidePx; py++)
        {
            for (int px = 0; px < SidePx; px++)
            {
                int i0 = py * SidePx + px;
                Vector3 w = ray0 + right * px + down * py;
                // The inverse of the scene mapping: world Y grows toward scene -Z.
                int wx = WorldSpace.OriginXMm + Mathf.RoundToInt(w.X * 1000f);
                int wy = WorldSpace.OriginYMm - Mathf.RoundToInt(w.Z * 1000f);
                skip[i0] = (long)(wx - _x) * (wx - _x) + (long)(wy - _y) * (wy - _y) < avoid2;
                judged[i0] = c.Judged(wx, wy);
                Classify(img.GetPixel(px, py), out drawn[i0], out rim[i0]);
                if (drawn[i0] && !skip[i0]) drawnPx++;
                if (judged[i0] && !skip[i0]) judgedPx++;
            }
        }
        var toEdge = EdgeDistancePx(judged);
        float worst = 0f;
        int missed = 0, extra = 0, insideAndRim = 0;
        for (int i0 = 0; i0 < n; i0++)
        {
            if (skip[i0]) continue;
            // Only pixels where drawn and judged disagree, or where the rim lies
            // inside the judged area, count against the boundary.
            if (drawn[i0] == judged[i0] && !(rim[i0] && judged[i0])) continue;
            float d = toEdge[i0];
            // The worst distance covers every disagreeing pixel, even those within tolerance.
            worst = Math.Max(worst, d);
            if (rim[i0] && judged[i0]) insideAndRim++;
            else if (judged[i0]) missed++;
            else extra++;
        }
        // The pass distance, plus the pixel quantisation the measurement itself
        // carries.
        float passPx = TolMetres / pxPerMetre + SlackPx;
        float worstMetres = worst * pxPerMetre;
        // A case that paints nothing fails instead of passing without evidence.
        bool pass = drawnPx > 0 && worstMetres <= TolMetres + SlackPx * pxPerMetre;
        // Marking happens after classification, so the marks never feed the counts.
        Mark(img, judged, toEdge, skip, drawn, rim, passPx);
        string png = $"{i:D3}_{Safe(c.Name)}.png";
        img.SavePng(outDir.PathJoin(png));
        // The control's verdict is inverted: it is OK only when the check fails it.
        bool ok = c.Control ? !pass : pass;
        string note = c.Control
            ? pass ? "control passed: the check cannot see a radius change" : "control fails as it must"
            : "";
        return $"{(ok ? "OK" : "FAIL")} {c.Name}: off {worstMetres:F3} m (pass {TolMetres + SlackPx * pxPerMetre:F3} m) "
            + $"drawn {drawnPx} judged {judgedPx} px missed {missed} extra {extra} "
            + $"rim-inside {insideAndRim} {note} [{png}]";
    }

    private Image Grab()
    {
        var img = _vp.GetTexture().GetImage();
        // Converted so R8, G8 and B8 read plain 8-bit channels.
        img.Convert(Image.Format.Rgba8);
        return img;
    }

    /// <summary>
    /// A pixel against the bare ground: a luma drop past <see cref="RimDrop"/>
    /// is the rim, any other channel difference past <see cref="DrawnDelta"/>
    /// is drawn paint.
    /// </summary>
    private void Classify(Color c, out bool drawn, out bool rim)
    {
        int r = c.R8 - _bare.R, g = c.G8 - _bare.G, b = c.B8 - _bare.B;
        // Rec. 709 luma weights in parts per 10 000. A positive drop means darker than the bare
        // ground.
        int drop = -(r * 2126 + g * 7152 + b * 722) / 10000;
        rim = drop > RimDrop;
        drawn = !rim && Math.Max(Math.Abs(r), Math.Max(Math.Abs(g), Math.Abs(b))) > DrawnDelta;
    }

    /// <summary>
    /// Distance in pixels from each pixel to the judged boundary, by a two-pass
    /// chamfer sweep. A pixel with no boundary anywhere keeps float.MaxValue.
    /// </summary>
    private static float[] EdgeDistancePx(bool[] judged)
    {
        var d = new float[judged.Length];
        for (int y = 0; y < SidePx; y++)
        for (int x = 0; x < SidePx; x++)
        {
            int i0 = y * SidePx + x;
            bool edge = x > 0 && judged[i0 - 1] != judged[i0]
                || x < SidePx - 1 && judged[i0 + 1] != judged[i0]
                || y > 0 && judged[i0 - SidePx] != judged[i0]
                || y < SidePx - 1 && judged[i0 + SidePx] != judged[i0];
            // A boundary pixel is half a pixel from the edge that lies between it and its
            // neighbour. If nothing is judged, or everything is, no pixel is an edge and every
            // distance stays float.MaxValue.
            d[i0] = edge ? 0.5f : float.MaxValue;
        }
        Chamfer(d, 1);
        Chamfer(d, -1);
        return d;
    }

    private static void Chamfer(float[] d, int step)
    {
        // The forward pass reads left and upper neighbours, and the backward pass reads right and
        // lower ones. Together they reach every pixel from every boundary.
        int x0 = step > 0 ? 0 : SidePx - 1;
        for (int y = step > 0 ? 0 : SidePx - 1; y >= 0 && y < SidePx; y += step)
        for (int x = x0; x >= 0 && x < SidePx; x += step)
        {
            int i0 = y * SidePx + x;
            d[i0] = Math.Min(d[i0], Near(d, x - step, y, 1f));
            d[i0] = Math.Min(d[i0], Near(d, x, y - step, 1f));
            d[i0] = Math.Min(d[i0], Near(d, x - step, y - step, 1.4142135f));
            d[i0] = Math.Min(d[i0], Near(d, x + step, y - step, 1.4142135f));
        }
    }

    private static float Near(float[] d, int u, int v, float cost)
        => (u < 0 || v < 0 || u >= SidePx || v >= SidePx) ? float.MaxValue : d[v * SidePx + u] + cost;

    private static void Mark(Image img, bool[] judged, float[] toEdge, bool[] skip, bool[] drawn, bool[] rim, float passPx)
    {
        for (int py = 0; py < SidePx; py++)
        for (int px = 0; px < SidePx; px++)
        {
            int i0 = py * SidePx + px;
            if (skip[i0]) continue;
            // Magenta marks disagreements beyond the pass distance. Cyan marks judged boundary
            // pixels.
            if ((drawn[i0] != judged[i0] || (rim[i0] && judged[i0])) && toEdge[i0] > passPx)
                img.SetPixel(px, py, MissMark);
            // Judged pixels on the boundary itself.
            else if (toEdge[i0] <= 0.5f && judged[i0])
                img.SetPixel(px, py, EdgeMark);
        }
    }

    private static string Safe(string name)
    {
        var chars = name.ToCharArray();
        // Keeps only ASCII letters and digits, so case 12 "aim sword" is saved as
        // 012_aim_sword.png.
        for (int i = 0; i < chars.Length; i++) if (!char.IsAsciiLetterOrDigit(chars[i])) chars[i] = '_';
        return new string(chars);
    }
}
