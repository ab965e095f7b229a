using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Hud.Model;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Net.Views.Dungeon;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using Num3 = System.Numerics.Vector3;

namespace Calrivan.Client.Net;

/// <summary>
/// Towns and the field: the same ViewSet, driven by the world's snapshots at 60 Hz each frame.
///
/// The frame keeps the taste it has always had (crowded towns look churning; a dragon leaves
/// smoke hanging in the air) but it never renders at the 20 Hz simulation rate. Bodies move
/// where the remote sample says they are now, stairs run the staircase, the camera follows the
/// body, and every combat event still meets the local feel.
///
/// The player's own body is the one rule: it is never driven here. Movement already answers on
/// the next predicted frame and the server confirms the same path; a reconciliation would teleport.
/// </summary>
public partial class NetWorldView : Node3D
{
    private const float BackShare = 0.85f;
    private const int PreviewNearMm = 15000;
    public const float FightLingerS = 3f;
    private const float PreviewInS = 0.12f;
    private const float PreviewOutS = 0.6f;
    private const float HeldRim = 1f;
    private const float PreviewRim = 0.55f;
    private AimIndicator? _aim;
    private WolfView? _aimTarget;
    private float _previewFade;
    private const float ConvergeM = 1f;
    private const float ShooterSearchM = 2.5f;
    private long _boltsDrawn;
    private const uint NothingPierced = uint.MaxValue;
    private int _ownCounters;
    private int _ownCounterThrusts;
    private int _ownCounterChops;
    private int _crowdFull;
    private int _crowdReduced;
    private int _crowdHidden;
    public const int ReducedEvery = 3;
    private readonly NetSimHost _host;
    private readonly ISettingsStore _settings;
    private readonly Func<ILocalizer> _localizer;
    private ActorKit? _kit;
    private CombatFx? _fx;
    private ViewFrame? _frame;
    private GameClient? _client;
    private int _tick;
    private double _viewsMs;
    private int _ownArrowHits;
    private long _arrowsDrawn;
    private const float StuckArrowSeconds = 2f;
    private bool? _overlayOverride;
    private bool? _groundOverride;
    private const float OtherAlpha = 0.6f;
    private int _numberSlot;
    private int _numbersShown;
    private const int AffinitySizeStep = 6;
    private const long AffinityWordMs = 1500L;
    private const int AffinityTextSize = 40;
    private uint _affinityTarget;
    private long _affinityAtMs;
    private int _ownCleanDodges;
    public const float DoorArriveSeconds = 0.35f;
    private int _doorFadesSeen;
    private const int FireHintRangeMm = 8000;
    private const int FireHintEveryFrames = 15;
    private int _arrowsCaught;
    private int _fireHintFrame;
    private bool _fireNear;
    private HazardView? _hazards;
    private FrameCost _frameCost;
    public const float HitFromS = 1.2f;
    private bool? _kickOverride;
    private HitstopProfile? _hitstopOverride;
    private bool? _padOverride;
    private int? _callRttOverride;
    public const long HoldMs = 400L;
    private const float PileReachMetres = 4f;
    private const float ChestReachMetres = 6f;
    private LootDropView? _drops;
    private int _dropSeq;
    private const int PreviewDamage = 12;
    private int _ownPracticeGuards;
    private int _ownPracticeDodges;
    public const float NoOtherPlayerM = -1f;
    private const float ReactionWaveM = 2.2f;
    private const float ReactionWaveSeconds = 0.45f;
    private const int ReactionSparks = 18;
    private int _ownReactions;
    private CastFx? _casts;
    public const float SeeThroughChestM = 1f;
    private bool _seeThroughOn;
    private const float PlayerHeightM = 1.8f;
    private const float PlayerHalfWidthM = 0.4f;
    private SurfaceView? _surfaces;
    public const float CueOvershoot = 1.35f;
    private const float CueHeadM = 2.35f;
    private ThreatEdges? _edges;
    private float _cueAge;
    private bool _ownWindUp;
    private bool _ownUnguardable;
    private bool _ownBig;
    private const int WarmFrames = 3;
    private const float WarmDepthM = 4f;
    private const long WarmDecodeWaitMs = 3000L;
    private const float WarmModelScale = 0.2f;
    private WarmStep _warmStep;
    private int _warmLeft;
    private Node3D? _warmModels;
    private ArrowView? _warmArrow;

    /// <summary>
    /// The cursor in its own terms, for the cast it would make: an aim the server accepts.
    /// <c>null</c> when there is no cursor to speak of — headless, no mouse position, nothing
    /// under it — and the legacy facing takes its place.
    /// </summary>
    public (int X, int Y)? MouseAimMm() => MouseAim(out _);

    /// <summary>
    /// The aim under the mouse, and where it was drawn. The chase goes through here too, so the
    /// threat belongs to the spell wherever the cursor points — a fixed view angle would make
    /// the reticle land behind glass. <c>drawnAt</c> is the same point the camera sits in and
    /// the same point the reticle draws at: one surface, one answer.
    /// </summary>
    private (int X, int Y)? MouseAim(out Vector3 drawnAt)
    {
        drawnAt = default;
        if (OwnPosition is not { } own) return null;
        // A headless display has no mouse to read.
        if (DisplayServer.GetName() == "headless" || !IsInsideTree()) return null;
        var viewport = GetViewport();
        if (viewport.GetCamera3D() is not { } cam) return null;
        var mouse = viewport.GetMousePosition();
        // A cursor outside the viewport gives no aim.
        if (!viewport.GetVisibleRect().HasPoint(mouse)) return null;

        var origin = Num(cam.ProjectRayOrigin(mouse));
        var dir = Num(cam.ProjectRayNormal(mouse));
        // Over a monster the body answers, and where it stood when drawn is where the reticle
        // went. Off to the side, or with nobody drawn, the cast goes where the arrow flies.
        if (MonsterUnder(origin, dir) is { } under && _client is { } client && client.HasPrediction)
        {
            drawnAt = under.Root.GlobalPosition;
            // The offset is taken from the predicted sample position, not the drawn body, so both
            // ends are in the same world millimetres.
            return NonZero(
                under.SampleX - client.Predicted.X,
                under.SampleY - client.Predicted.Y);
        }
        if (CursorAim.FlightPoint(origin, dir, Num(own)) is not { } point) return null;
        drawnAt = new Vector3(point.X, point.Y, point.Z);
        // Scene X is world X, but scene -Z is world Y. Metres become millimetres and the int cast
        // truncates toward zero, so 1.2349 m east and 0.5 m scene-forward give (1234, 500).
        return NonZero(
            (int)((point.X - own.X) * 1000f),
            (int)(-(point.Z - own.Z) * 1000f));
    }

    /// <summary>The drawn monster the ray strikes, <c>null</c> when it crosses open ground.</summary>
    private WolfView? MonsterUnder(Num3 origin, Num3 dir)
    {
        _aimWolves.Clear();
        var count = 0;
        foreach (var w in _wolves.Values)
        {
            if (!w.Alive || !w.Root.Visible || w.AimBody() is not { } body) continue;
            // Grows by doubling when full. _aimBodies and _aimWolves are filled in step, so the
            // index CursorAim returns maps straight back to the monster.
            if (count == _aimBodies.Length) System.Array.Resize(ref _aimBodies, count * 2);
            _aimBodies[count++] = body;
            _aimWolves.Add(w);
        }
        var hit = CursorAim.Under(origin, dir, _aimBodies.AsSpan(0, count));
        return hit < 0 ? null : _aimWolves[hit];
    }

    /// <summary>
    /// The cursor probe: the same aim, in the same rounded millimetres the spell cast carries, so
    /// an assertion reads what the cast sent.
    /// </summary>
    public Vector2I MouseAimProbe()
    {
        var aim = MouseAimMm();
        // Zero here can only mean no aim, since NonZero never returns a zero offset.
        return aim is { } a ? new Vector2I(a.X, a.Y) : Vector2I.Zero;
    }

    /// <summary>Where the own body stands, for game-level probes; zero before the world opens.</summary>
    public Vector3 OwnPositionProbe() => OwnPosition ?? Vector3.Zero;

    /// <summary>
    /// Three ways into a creature, bottom to top, for a caller that needs to stand the cross
    /// against the body rather than trust a ray to find it. Empty when the creature is not drawn.
    /// </summary>
    public Vector3[] MonsterAimPoints(long id)
    {
        // The id is narrowed to uint for the lookup.
        if (!_wolves.TryGetValue((uint)id, out var wolf) || wolf.AimBody() is not { } body) return [];
        var ground = new Vector3(body.Ground.X, body.Ground.Y, body.Ground.Z);
        // The points are the ground point, halfway between the body's low and high bounds, and
        // BackShare (85%) of its top.
        return
        [
            ground,
            ground + Vector3.Up * (body.Min.Y + body.Max.Y) / 2f,
            ground + Vector3.Up * body.Max.Y * BackShare,
        ];
    }

    /// <summary>
    /// An all-zero offset names no direction, so it becomes null and the caller falls back to the
    /// facing. A real aim therefore never reads as (0, 0).
    /// </summary>
    private static (int, int)? NonZero(int x, int y)
        => (x | y) == 0 ? null : (x, y);

    private static Num3 Num(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// One aim frame, two paints. The mark is always the server's line; the threat is the local
    /// one: the shape the press would cast, held at zero intent (its own arc only) or hypothetically
    /// sprinting when a monster stands near, so the shape is where the cast would land — and, on
    /// gamepad, the light ring over the body the assist would lock.
    /// </summary>
    private void AimFrame(ViewFrame f, GameClient client)
    {
        var feel = _fx.Feel;
        var look = AimLook.Of(feel.AimLook);
        // Created on first use and kept.
        if (_aim is null) AddChild(_aim = new AimIndicator());
        // No aim while the own body is unknown, controls are not live, or the player is down.
        var ready = OwnPosition is not null && f.HasOwn && _host.ControlsLive && !client.OwnDown;
        FightFade(f, ready && (client.OwnAttacking || _threats.Count > 0));
        var (shape, preview) = ready && feel.AimIndicator
            ? ShapeNow(f, client, feel.AimPreview)
            : ((AimShape, bool))(AimShape.None, false);

        // The zero-intent cast is the own heading; the pressed threat ghosts face the heading the
        // aim will really fire, read at nominal intent.
        int fwdX = 0, fwdY = 0;
        // Outside preview this reads the own heading at zero intent; in preview, the aimed heading
        // at nominal intent.
        client.AimDirectionNow(f.OwnAimX, f.OwnAimY, !preview, out fwdX, out fwdY);
        var facing = new Vector3(fwdX, 0, -fwdY).Normalized();
        _aim.Show(f, shape, preview, OwnPosition ?? Vector3.Zero, facing, feel.AimOpacity * (preview ? _previewFade : 1f), look);

        var pad = ActiveInputTracker.Last == InputDevice.Gamepad;
        var held = shape.Kind != AimShapeKind.None && !preview;
        // Held shapes light at full strength. A preview lights at PreviewRim times the fade, e.g.
        // 0.55 × 0.5 = 0.275 halfway through a fade.
        OneTarget(f, client, shape, fwdX, fwdY, pad,
            ready && feel.AimIndicator && (held || feel.AimPreview && _previewFade > 0f),
            held ? 1f : PreviewRim * _previewFade);
        // The reticle is kept off on gamepad and over any hovered GUI control, so menus and chat
        // keep the real cursor.
        GameCursor(ready && (feel.AimIndicator || feel.GameCursor)
            && !pad && GetViewport().GuiGetHoveredControl() is null, feel, look);
    }

    /// <summary>What the view shows this frame. The pressed shape wins; the preview needs a monster near.</summary>
    private (AimShape Shape, bool Preview) ShapeNow(ViewFrame f, GameClient client, bool previewOn)
    {
        var shown = client.AimShapeNow();
        // The pressed shape short-circuits first. MonsterNear's scan runs only when a preview
        // could show.
        if (shown.Kind != AimShapeKind.None || !previewOn || _previewFade <= 0f || !MonsterNear(f))
            return (shown, false);
        return (client.AimShapeNow(forced: true), true);
    }

    /// <summary>The preview fades in while a fight is on, and out once the fight has lingered past its time.</summary>
    private void FightFade(ViewFrame f, bool fight)
    {
        // The timer restarts at zero on every fighting frame. Fade rises over PreviewInS while the
        // timer is under FightLingerS and falls over PreviewOutS after that. At 60 Hz (Dt about
        // 0.0167 s) fade-in takes about 8 frames and fade-out about 36, starting 3 s after the
        // fight ends.
        _sinceFightS = fight ? 0f : _sinceFightS + f.Dt;
        _previewFade = _sinceFightS < FightLingerS
            ? Mathf.Min(_previewFade + f.Dt / PreviewInS, 1f)
            : Mathf.Max(_previewFade - f.Dt / PreviewOutS, 0f);
    }

    /// <summary>
    /// The cursor as the game draws it: the reticle on the point the aim was drawn at. The real
    /// cursor is replaced by a blank one only over the ground / the field — menus and chat keep
    /// theirs — and only when the game cursor is on.
    /// </summary>
    private void GameCursor(bool mouse, CombatFeelSettings feel, AimLook look)
    {
        Vector3? drawn = mouse && MouseAim(out var at) is not null ? at : null;
        // The camera-to-point distance is passed as the reticle's reach; it is zero when nothing
        // is drawn.
        var reach = GetViewport().GetCamera3D() is { } cam && drawn is { } g
            ? cam.GlobalPosition.DistanceTo(g)
            : 0f;
        _aim!.ShowReticle(drawn, reach, feel.AimOpacity, look);
        // The OS cursor hides only while the reticle is actually drawn and the game cursor setting
        // is on.
        HideCursor(drawn is not null && feel.GameCursor);
    }

    /// <summary>What the view is drawing when the scene or an action leaves the show.</summary>
    private void AimOff()
    {
        _aim?.HideShape();
        _aim?.ShowReticle(null, 0f, 0f, AimLook.Soft); // no ground to meet: the ring goes with the shape
        if (_aimTarget is not null && GodotObject.IsInstanceValid(_aimTarget.Root))
            _aimTarget.Root.SetTargetRim(0f);
        _aimTarget = null;
        // float.MaxValue keeps the fight timer past FightLingerS. Adding a frame's Dt rounds back
        // to MaxValue, so the preview stays out until a fight resets the timer to zero.
        const float force = float.MaxValue;
        _sinceFightS = force;
        _previewFade = 0f;
        HideCursor(hide: false);
    }

    /// <summary>A live monster within 15 m.</summary>
    private static bool MonsterNear(ViewFrame f)
    {
        const long ReachMm = 15000;
        foreach (var w in f.Wolves)
        {
            if (!w.Alive) continue;
            // Squared distance against 15 m squared, in long, with the boundary included.
            if (IntGeometry.DistSq(w.SampleX, w.SampleY, f.OwnX, f.OwnY) <= ReachMm * (long)ReachMm)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The one-away-target indicator: the monster the next press would hit — the cursor's shape
    /// on mouse, the assist's pick on gamepad — lit with a light rim.
    /// </summary>
    private void OneTarget(ViewFrame f, GameClient client, AimShape shape, int fx, int fy,
        bool pad, bool shown, float strength)
    {
        // The assist's pick is used only on gamepad with assist on. Otherwise the cursor shape
        // chooses, even on a pad.
        if (pad && client.AimAssist != AimAssist.Off)
        {
            LightTarget(shown ? Wolf(f, client.PadTargetNow) : null, strength);
            return;
        }
        AimTarget(f, shape, fx, fy, strength);
    }

    /// <summary>
    /// The lock: the whole point the press casts through, the same hit the server makes.
    /// Nearest along the cast first; the lower id at an exact tie, no walk-order luck.
    /// </summary>
    private void AimTarget(ViewFrame f, AimShape shape, int fx, int fy, float strength)
    {
        WolfView? target = null;
        long best = long.MaxValue;
        foreach (var w in f.Wolves)
        {
            if (!w.Alive) continue;
            var along = shape.Along(w.SampleX, w.SampleY, f.OwnX, f.OwnY, fx, fy, w.BodyRadiusMm(f.Client));
            // -1 is a miss, and a larger distance loses. At equal distance the lower id keeps the
            // lock, whatever order the monsters come in.
            if (along == -1 || along > best) continue;
            if (along == best && target is not null && w.Id > target.Id) continue;
            (best, target) = (along, w);
        }
        LightTarget(target, strength);
    }

    /// <summary>The resolved candidate's living monster — <c>null</c> in the air.</summary>
    private static WolfView? Wolf(ViewFrame f, PadCandidate? pick)
    {
        if (pick is not { } p) return null;
        foreach (var w in f.Wolves)
            if (w.Alive && w.Id == p.Index) return w;
        return null;
    }

    /// <summary>Light one body and only one: ring never outlines two bodies at once.</summary>
    private void LightTarget(WolfView? target, float strength)
    {
        // The previous body's rim is cleared only when the lit body changes and its node still
        // exists. The new one is relit every frame so its strength follows the fade.
        if (!ReferenceEquals(target, _aimTarget) && _aimTarget is not null
            && GodotObject.IsInstanceValid(_aimTarget.Root))
            _aimTarget.Root.SetTargetRim(0f);
        _aimTarget = target;
        target?.Root.SetTargetRim(strength);
    }

    /// <summary>Hide the OS cursor over the game and set it back where the view releases it.</summary>
    private bool _cursorHidden;
    private static ImageTexture? s_noCursor;
    private const int CursorPx = 16;
    private void HideCursor(bool hide)
    {
        // Cursor calls go out only on a change, and never on a headless display.
        if (hide == _cursorHidden || DisplayServer.GetName() == "headless") return;
        _cursorHidden = hide;
        // One blank, transparent 16 px image is built once and shared by every view.
        if (hide) s_noCursor ??= ImageTexture.CreateFromImage(Image.CreateEmpty(CursorPx, CursorPx, false, Image.Format.Rgba8));
        // Null restores the system cursor.
        Input.SetCustomMouseCursor(hide ? s_noCursor : null);
    }
    public string AimText()
    {
        var shape = _aim?.Shown ?? AimShape.None;
        return $"kind={shape.Kind} reach={shape.ReachMm} half={shape.HalfWidthMm} level={shape.Level} preview={((_aim?.ShownPreview ?? false) ? 1 : 0)} " +
            $"ticks={_aim?.TicksShown ?? 0} target={_aimTarget?.Id ?? 0} reticle={((_aim?.ReticleShown ?? false) ? 1 : 0)} cursor_hidden={(_cursorHidden ? 1 : 0)} " +
            $"fight={(_sinceFightS < FightLingerS ? 1 : 0)} fade={_previewFade.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
    }
    // ----- arrow impacts ------------------------------------------------------

    private int _stuckInWorld;

    /// <summary>Height where the shaft is cut: the arrow's own flight line, a hand's-breadth above the floor.</summary>
    private const float ArrowHeight = 1.25f;

    /// <summary>How long a stuck shaft waits in the world before it goes (world/client/view/arrow_prefab.json).</summary>
    private const float WorldStuckArrowSeconds = 4f;
    /// <summary>How far a shaft that came down into the floor tips from flat.</summary>
    private const float GroundStickPitch = 0.62831855f;
    /// <summary>How far in it sits — low enough that the tuft, not the shaft, is what shows (arrow_prefab's stub).</summary>
    private const float StickDepthM = 0.12f;

    /// <summary>
    /// Arrows that already hit something, drawn where they ended. The hit point is the server's,
    /// the burst is the material's, and a shaft stays stuck there for a while.
    /// </summary>
    private void ArrowImpacts(ViewFrame f, GameClient client)
    {
        // The queue fills _impacts and returns a count; only the first n entries belong to this
        // frame.
        var n = client.TakeArrowImpacts(f.RenderMs, _impacts);
        for (var i = 0; i < n; i++) ShowArrowImpact(f, _impacts[i]);
    }

    private void ShowArrowImpact(ViewFrame f, in ArrowImpact a)
    {
        // Counted by the material's enum value; the probe text reads slots 0 to 2.
        _impactsBy[(int)a.Material]++;
        var at = WorldSpace.ToScene(a.X, a.Y);
        at.Y = f.Height(at.X, at.Z); // the floor under the hit — the terrain, not the roof above it
        var ground = a.Reason != ArrowEndReason.Collider;
        // Off the surface, back along the flight line: the feel spawns on the normal.
        var flight = new Vector3(a.Vx, 0, -a.Vy);
        // A zero velocity has no direction to normalize, so the flight falls back to Forward.
        flight = flight.LengthSquared() > 0 ? flight.Normalized() : Vector3.Forward;
        var off = at;
        // A shaft that ended on a collider is drawn at flight height; one that came down sits on the
        // floor.
        off.Y = at.Y + (ground ? 0f : ArrowHeight);
        var feel = f.Fx.Tune;
        // A floor hit bursts with no normal; a blocked one bursts back toward where the arrow came
        // from. Others' bursts are scaled by the "others" tune and played as distant.
        f.Fx.Impact(off, ground ? Vector3.Zero : -flight, feel.ForSurface(a.Material),
            a.Own ? 1f : feel.BurstScale("others"), true, !a.Own);
        // Bolts leave a burst but no shaft.
        if (_kit is null || a.Bolt) return;
        var shaft = ArrowView.Stub(_kit);
        AddChild(shaft, forceReadableName: false);
        var yaw = ViewMath.YawOf(a.Vx, a.Vy);
        // The pitch turns the shaft to point into the ground, the yaw keeps the direction the
        // server gave: a flat shaft on the floor says the arrow left flying, not that it was put there.
        var ground0 = new Basis(Vector3.Up, yaw) * new Basis(Vector3.Right, ground ? GroundStickPitch : 0f);
        // The shaft's origin is pushed 0.12 m along its own Z axis from the hit point.
        shaft.GlobalTransform = new Transform3D(ground0, off + ground0.Z * StickDepthM);
        f.Fx.Keep(shaft, WorldStuckArrowSeconds);
        _stuckInWorld++;
    }

    /// <summary>The impact line for the arrows probe: hits by surface, and the shafts left standing.</summary>
    public string ArrowImpactText()
        => FormattableString.Invariant($"stone={_impactsBy[0]} wood={_impactsBy[1]} earth={_impactsBy[2]} stuck={_stuckInWorld}");
    // ----- bolts in flight ----------------------------------------------------

    /// <summary>
    /// A bolt in flight, drawn on the flight line the server sampled: its offset from that line
    /// closes over the first metre it travels, and from there the flame rides the line.
    /// </summary>
    private void BoltFrame(ViewFrame f, in ArrowSample a)
    {
        var line = LineAt(f, a.X, a.Y);
        if (!_bolts.TryGetValue(a.Key, out var bolt))
        {
            // The first sample opens the bolt from its start point. When nothing can be drawn, the
            // key stays unknown and the next sample tries again.
            if (StartDrawnBolt(f, a, LineAt(f, a.StartX, a.StartY)) is not { } found) return;
            _bolts[a.Key] = bolt = found;
        }
        // Stamped before the Ended check. A bolt ended locally stays in the table, so later
        // samples with its key neither restart it nor replay its end. It leaves only when the
        // sweep finds it unnamed.
        bolt.Seen = _tick;
        if (bolt.Ended) return;
        var d = line - bolt.Line0;
        // Only flat distance counts. The height follows the terrain and does not count toward
        // closing.
        var flat = new Vector2(d.X, d.Z).Length();
        // The spawn offset shrinks linearly with flat travel from the first line point. After 0.25
        // m three quarters of it remain; from 1 m (ConvergeM) on none is left, and the flame rides
        // the server line.
        bolt.At = line + bolt.Offset * Mathf.Max(0f, 1f - flat / ConvergeM);
        f.Fx.SteerBolt(bolt.Fx, bolt.At);
        // The rush is whatever rides the flame: audio follows it, damage never does.
        if (bolt.Loop != 0) f.Fx.Sound.MoveLoop(bolt.Loop, bolt.At);
        MeetMonsters(f, a, bolt);
        (bolt.LastX, bolt.LastY) = (a.X, a.Y);
    }

    private static Vector3 LineAt(ViewFrame f, int x, int y)
    {
        var p = WorldSpace.ToScene(x, y);
        var line = p;
        line.Y = f.Height(p.X, p.Z) + ArrowHeight;
        return line;
    }

    /// <summary>The player standing nearest a point on the floor, within reach; <c>null</c> when nobody is.</summary>
    private PlayerView? NearestPlayer(Vector3 at)
    {
        // Reach is 2.5 m, inclusive, measured flat in XZ. A later player at the same distance
        // replaces an earlier one.
        const float ReachSquared = 2.5f * 2.5f;
        PlayerView? best = null;
        var bestD = ReachSquared;
        foreach (var p in _players.Values)
        {
            var d = p.Root.GlobalPosition - at;
            var dist = d.X * d.X + d.Z * d.Z;
            if (dist <= bestD) (bestD, best) = (dist, p);
        }
        return best;
    }

    /// <summary>A first-only bolt ends on the first drawn monster its last step met.</summary>
    private void MeetMonsters(ViewFrame f, in ArrowSample a, DrawnBolt bolt)
    {
        // Only first-only bolts are stopped locally. Others run until the server stops naming
        // them.
        if (!bolt.FirstOnly) return;
        var count = WolfView.Drawn(f, _drawn, _drawnViews);
        // The step runs from the last sample to this one. NothingPierced leaves no monster
        // excluded from the test.
        var hit = ContactJudge.FirstOnPath(
            _drawn.AsSpan(0, count), bolt.LastX, bolt.LastY, a.X - bolt.LastX, a.Y - bolt.LastY,
            NothingPierced, bolt.BoltMm, firstOnly: true);
        if (hit >= 0) EndDrawnBolt(f, bolt);
    }

    private static void EndDrawnBolt(ViewFrame f, DrawnBolt bolt)
    {
        // This guard makes ending idempotent. A bolt ended on contact and later swept plays its
        // impact only once.
        if (bolt.Ended) return;
        bolt.Ended = true;
        f.Fx.EndBolt(bolt.Fx, true, bolt.SplashM, 0.45f);
        if (bolt.Loop != 0) f.Fx.Sound.StopLoop(bolt.Loop);
        f.Fx.Sound.Play("bolt_impact", bolt.At, null, !bolt.Own);
    }

    /// <summary>
    /// A bolt the server stopped sending is over — the snapshot simply stopped naming it; the
    /// queue never says why. It ends where it was last drawn, as the core's arrow does.
    /// </summary>
    private void SweepBolts(ViewFrame f)
    {
        // Ids are gathered first and removed afterwards, because removing from a Dictionary while
        // enumerating it throws.
        _boltsGone.Clear();
        foreach (var (id, bolt) in _bolts)
            if (bolt.Seen != _tick) _boltsGone.Add(id);
        foreach (var id in _boltsGone)
        {
            EndDrawnBolt(f, _bolts[id]);
            _bolts.Remove(id);
        }
    }

    /// <summary>The "a bolt took shape" signal the bolt probe counts.</summary>
    public long BoltsDrawn() => _boltsDrawn;

    /// <summary>The bolts drawn right now — the counter that must empty once they have all landed.</summary>
    public int BoltsFlying() => _fx?.BoltsSteered ?? 0;

    // ----- counter duel -------------------------------------------------------

    /// <summary>
    /// A monster's blow parried by the player: the flash over the monster that opened.
    /// Only a parry wins the reveal (combat.md § 4.3, invariant #5).
    /// </summary>
    private void Opened(ViewFrame f, in CombatEvent e, uint self)
    {
        // Only a parry of a blow aimed at the own player opens the flash.
        if (e.Outcome != CombatOutcome.Countered || e.Target != self) return;
        if (!_wolves.TryGetValue(e.Attacker, out var monster)) return;
        DuelFlash(f, monster.Root.GlobalPosition);
    }

    private void CounterHit(ViewFrame f, in CombatEvent e, uint self)
    {
        if (e.Attacker != self) return; // her counter lands, the monster's could not
        // Counted and announced before the monster lookup, so a counter on a monster not drawn
        // here still reaches the probe. Only the flash and sound need the view.
        _ownCounters++;
        f.Fx.OwnBlow("counter", e.Target);
        var action = f.Client.HasPrediction
            ? f.Client.PredictedActions
            : default(ActionState);
        // A bow counter and a moveset counter each have their own sound; anything else plays none.
        var sound = action.Weapon == Weapon.Bow
            ? "spoiling_shot"
            : action.Moveset is not null
            ? "counterspell"
            : null;
        if (!_wolves.TryGetValue(e.Target, out var w)) return;
        f.Fx.CounterFlash(w.Root.GlobalPosition + DuelFlashHeight, own: true);
        if (sound is not null) f.Fx.Sound.Play(sound, w.Root.GlobalPosition);
    }

    /// <summary>The counter's touch: a thrust, flatter than the blow it answers (content/wolf.json pair_move 1; invariant #7).</summary>
    private void CounterThrust(ViewFrame f, in CombatEvent e, uint self)
    {
        if (!_wolves.TryGetValue(e.Target, out var w)) return;
        // The flash shows for anyone's counter. The counts and OwnBlow apply only to the own
        // player.
        f.Fx.CounterFlash(w.Root.GlobalPosition + DuelFlashHeight, own: e.Attacker == self);
        var chop = e.Outcome == CombatOutcome.CounterChop;
        f.Fx.Sound.Play(chop ? "counter_chop" : "counter_thrust", w.Root.GlobalPosition);
        if (e.Attacker != self) return;
        if (chop) _ownCounterChops++; else _ownCounterThrusts++;
        f.Fx.OwnBlow("counter", e.Target);
    }

    /// <summary>The opening flash over the monster: a ring and a burst of sparks.</summary>
    private static void DuelFlash(ViewFrame f, Vector3 monster)
    {
        // Over its head.
        var at = monster + DuelFlashHeight;
        f.Fx.Ring(at, new Color(1f, 0.86f, 0.4f, 1f));
        f.Fx.Spark(at, new Color(1f, 0.9f, 0.5f, 1f), 26, true);
        // One event, one sound (claude/audio-design/19-hit-feedback.md § 0, § 7).
    }

    public int OwnCounterThrusts() => _ownCounterThrusts;
    public int OwnCounterChops() => _ownCounterChops;
    public int OwnCounters() => _ownCounters;

    // ----- the field's snapshot path (claude/budget.md) -----------------------

    /// <summary>
    /// Judges every remote body NOW — by the player's distance and facing at the current
    /// render_ms — and sets how close to her it is drawn. The rig never stops animating and the
    /// staff never stops glowing; what drops away is the work that could not be seen
    /// (budget.md § 2.2, § 2.3). Nearest first gets the full figure (budget.md § 1.2).
    /// </summary>
    private void UpdateCrowd(ViewFrame f)
    {
        // Sorted ascending by the third element, so the full-detail slots go to the front of the
        // list first.
        _crowd.Sort((a, b) => a.Item3.CompareTo(b.Item3));
        // Without a camera every body counts as on screen.
        var cam = GetViewport()?.GetCamera3D();
        var full = 0;
        _crowdFull = _crowdReduced = _crowdHidden = 0;
        foreach (var (p, s, _) in _crowd)
        {
            var feet = WorldSpace.ToScene(s.X, s.Y);
            feet.Y = f.Height(feet.X, feet.Z);
            // Nothing off screen is drawn as a full figure (budget.md § 1.3): full detail fellow
            // travellers you did not see was the scene's whole bill. A body off screen talks again
            // the moment she can see him. The probe (CrowdFullDetail < 0) keeps the old every-body
            // rule so dark scenes still assert every remote figure.
            bool onScreen = CrowdFullDetail < 0 || cam is null || OnScreen(cam, feet);
            // Off-screen bodies are Hidden and never take a full slot. Of the rest, the first
            // CrowdFullDetail in sort order are Full. With CrowdFullDetail 4 and six on screen,
            // four are full and two reduced.
            var level = CrowdFullDetail < 0 ? PlayerView.Detail.Full
                : !onScreen ? PlayerView.Detail.Hidden
                : full < CrowdFullDetail ? PlayerView.Detail.Full
                : PlayerView.Detail.Reduced;
            if (level == PlayerView.Detail.Full) full++;
            switch (level)
            {
                case PlayerView.Detail.Full: _crowdFull++; break;
                case PlayerView.Detail.Reduced: _crowdReduced++; break;
                default: _crowdHidden++; break;
            }
            p.SetDetail(level);
            // Only full-detail figures carry a name tag.
            p.SetNickname(level == PlayerView.Detail.Full ? p.Look.Name : null);
            p.UpdateRemote(f, s);
            // Her Wisp (F‑8c, invariant #15): her own fog over a body she has already chosen.
            p.SetWisp(f.Client.IsWisp(p.Id));
            DoorFrame(f, p, s);
            // Her rune read (F‑8c, invariant #16): her own answer, whatever the player was given.
            if (level != PlayerView.Detail.Hidden)
                p.RuneFrame(f, RuneFeed, s.Work);
            p.SetBrand(DungeonStates.Current?.CarriesBrand(p.Id) == true);
        }
        // Emptied after the pass, so each frame starts with only the bodies queued for it.
        _crowd.Clear();
    }

    /// <summary>True when any of a standing figure's reference points is inside her camera's frustum.</summary>
    private static bool OnScreen(Camera3D cam, Vector3 feet)
        => cam.IsPositionInFrustum(feet) || cam.IsPositionInFrustum(feet + new Vector3(0, 2, 0))
        || cam.IsPositionInFrustum(feet + new Vector3(1.5f, 1, 0)) || cam.IsPositionInFrustum(feet + new Vector3(-1.5f, 1, 0))
        || cam.IsPositionInFrustum(feet + new Vector3(0, 1, 1.5f)) || cam.IsPositionInFrustum(feet + new Vector3(0, 1, -1.5f));

    public string CrowdText()
        => $"full={_crowdFull} reduced={_crowdReduced} hidden={_crowdHidden} views_ms={_viewsMs.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>The set the Tab ranking reads — the same bodies the world has on screen now.</summary>
    public Dictionary<uint, PlayerView>.ValueCollection Players => _players.Values;
}
