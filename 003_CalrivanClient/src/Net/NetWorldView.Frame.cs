using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net.Marks;
using Calrivan.Client.Game;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.World.Water;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net;

/// <summary>
/// The view's state and its frame: what is drawn of every player, monster and npc, keyed by
/// entity id, and the one pass per frame that reads the client and drives them.
/// </summary>
public partial class NetWorldView : Node3D
{
    private readonly Dictionary<uint, PlayerView> _players = new();
    private readonly Dictionary<uint, WolfView> _wolves = new();
    private readonly Dictionary<uint, NpcView> _npcs = new();
    private readonly Dictionary<uint, Placeholder> _placeholders = new();
    private readonly List<(Vector3 At, Threat Kind)> _threats = new();
    private readonly List<(uint, float)> _hitsFrom = new();
    private readonly Dictionary<uint, int> _hitsBy = new();
    private readonly List<(uint Species, Vector3 At, long Ms)> _kills = new();
    private readonly List<(LootGrantedPacket Packet, long Ms)> _waitingLoot = new();
    private readonly ThreatWatch _threatWatch = new();
    private readonly Dictionary<uint, bool> _pipWanted = new();
    private readonly Dictionary<uint, Label3D> _pips = new();
    private readonly List<QuietZone> _quiet = new();
    private readonly List<uint> _lateCues = new();
    private readonly List<uint> _ids = new();
    private readonly List<CombatEvent> _events = new();
    private readonly List<(PlayerView, RemoteSample, long)> _crowd = new();
    private readonly Dictionary<uint, DrawnBolt> _bolts = new();
    private readonly List<uint> _boltsGone = new();
    private readonly OwnArrowCalls _arrowCalls = new();
    private readonly ArrowSample[] _arrowSamples = new ArrowSample[64];
    private readonly ArrowSample[] _arrowEnds = new ArrowSample[OwnArrowCalls.Capacity];
    private readonly ArrowCall[] _arrowCallScratch = new ArrowCall[OwnArrowCalls.Capacity];
    private readonly ArrowImpact[] _impacts = new ArrowImpact[32];
    private readonly int[] _impactsBy = new int[3];
    private DrawnBody[] _drawn = new DrawnBody[16];
    private WolfView[] _drawnViews = new WolfView[16];
    private CursorAim.Body[] _aimBodies = new CursorAim.Body[16];
    private readonly List<WolfView> _aimWolves = new();
    private readonly HitchMeter _hitchMeter = new();
    private readonly StandardMaterial3D _ownMat = Flat(new Color(0.35f, 0.62f, 0.95f));
    private readonly StandardMaterial3D _otherMat = Flat(new Color(0.55f, 0.75f, 0.55f));
    private readonly StandardMaterial3D _monsterMat = Flat(new Color(0.6f, 0.45f, 0.35f));
    private readonly StandardMaterial3D _windUpMat = Flat(new Color(0.95f, 0.35f, 0.2f));
    private WaterMap _water = WaterMap.None;
    private string _lastNumber = "";
    private float _sinceFightS = float.MaxValue;
    private long _warmSinceMs = -1L;
    private readonly Dictionary<uint, ArrowView> _arrows = new();
    private readonly HashSet<uint> _arrowsSeen = new();
    private readonly HashSet<uint> _playersSeen = new();
    private readonly List<uint> _gone = new();

    public NetWorldView(NetSimHost host, ISettingsStore settings, Func<ILocalizer> localizer)
    {
        Name = "NetWorldView";
        _host = host;
        _settings = settings;
        _localizer = localizer;
    }

    /// <summary>The ground height under a scene point; flat until the scene reports its own.</summary>
    public Func<float, float, float> GroundHeight { get; set; } = static (_, _) => 0f;

    /// <summary>How many of the nearest on-screen players are drawn at full detail; below 0, every body is.</summary>
    public int CrowdFullDetail { get; set; } = 8;

    /// <summary>Where the own body stands; null before the world opens.</summary>
    public Vector3? OwnPosition => _client is { } c && _players.TryGetValue(c.Self, out var own) && GodotObject.IsInstanceValid(own.Root)
        ? own.Root.GlobalPosition : null;

    /// <summary>Whether the own body is down.</summary>
    public bool OwnDown => _client?.OwnDown ?? false;

    /// <summary>The npcs the zone places, for the view's names and the dialogue.</summary>
    public NpcCatalog Npcs { get; } = NpcCatalog.Shipped;

    /// <summary>A display string: the localizer's text for the key, the key itself without one.</summary>
    private string Text(string key) => _localizer()?.Get(key) ?? key;

    public override void _Ready()
    {
        _kit = ActorKit.Load();
        _fx = new CombatFx();
        AddChild(_fx);
    }

    /// <summary>
    /// One frame of the world: the session's newest entities drawn where their samples put them at
    /// the render time, the own body where the prediction puts it, then the server's combat beats,
    /// the arrows and bolts, the casts, the overlays and the aim.
    /// </summary>
    public override void _Process(double delta)
    {
        var started = Time.GetTicksUsec();
        var client = _host.Client;
        if (client is not { Welcomed: true })
        {
            if (_client is not null) Reset();
            return;
        }
        if (!ReferenceEquals(client, _client))
        {
            Reset();
            _client = client;
        }
        var f = _frame ??= new ViewFrame
        {
            Client = client, Kit = _kit!, Fx = _fx!, Presses = _host.Presses!, Text = Text, Water = _water,
        };
        var dt = (float)delta;
        _tick++;
        long now = _host.NowMs;
        f.NowMs = now;
        f.RenderMs = client.RenderTime(now);
        f.ThreatMs = client.ThreatTime(now);
        f.Dt = dt;
        f.Height = GroundHeight;
        _fx!.Feel = HitFeelOverrides(_settings.Current.CombatFeel());
        RumblePad(_fx);
        _fx.Tick(dt);
        f.AnimDt = dt * _fx.AnimRate;
        f.HasOwn = client.HasPrediction;
        if (f.HasOwn) (f.OwnX, f.OwnY) = (client.Predicted.X, client.Predicted.Y);
        (f.OwnAimX, f.OwnAimY) = (_host.LastAimMm.X, _host.LastAimMm.Y);
        WireDungeonState(client);

        client.NewestIds(_ids);
        _playersSeen.Clear();
        RemoteSample s = default;
        foreach (uint id in _ids)
        {
            if (id == client.Self || !client.TrySample(id, f.RenderMs, out s)) continue;
            if (s.Kind == (byte)BodyKind.Player) RemotePlayer(f, client, id, in s);
            else if (s.Kind == (byte)BodyKind.Npc) NpcFrame(f, client, id, in s);
        }
        OwnPlayer(f, client);
        MonsterPass(f, client);
        UpdateCrowd(f);

        while (client.TryDequeueCombatEvent(out var e)) _events.Add(e);
        var self = client.Self;
        foreach (var e in _events) Combat(f, in e, self);
        _events.Clear();

        CallFrame(f, client);
        var n = client.ArrowsAt(f.RenderMs, _arrowSamples);
        Arrows(f, n);
        ArrowCalls(f, n);
        SweepBolts(f);
        ArrowImpacts(f, client);
        Casts(f);
        DoorFades(client);
        WatchFireForBow(client);
        Overlays(f, client);
        AimFrame(f, client);
        SeeThrough(client);
        WarmUp(f);
        Sweep();
        WatchHitches();
        _viewsMs = (Time.GetTicksUsec() - started) / 1000.0;
    }

    /// <summary>Another player: queued for the crowd pass, nearest first.</summary>
    private void RemotePlayer(ViewFrame f, GameClient client, uint id, in RemoteSample s)
    {
        if (!_kit!.Available)
        {
            Place(id, in s, false);
            return;
        }
        var p = PlayerOf(client, id, own: false);
        _playersSeen.Add(id);
        _crowd.Add((p, s, IntGeometry.DistSq(s.X, s.Y, f.OwnX, f.OwnY)));
    }

    /// <summary>The own body, from the prediction - unless the session holds it still.</summary>
    private void OwnPlayer(ViewFrame f, GameClient client)
    {
        if (!client.HasPrediction) return;
        if (!_kit!.Available)
        {
            Place(client.Self, new RemoteSample(client.Self, client.Predicted.X, client.Predicted.Y, (byte)BodyKind.Player,
                0, 0, 0, client.NextTick), own: true);
            return;
        }
        var own = PlayerOf(client, client.Self, own: true);
        _playersSeen.Add(client.Self);
        if (!OwnBodyWaits(client)) own.UpdateOwn(f, client);
    }

    /// <summary>The player's view, made on first sight and made again when the player's look changes.</summary>
    private PlayerView PlayerOf(GameClient client, uint id, bool own)
    {
        var look = client.TryAppearance(id, out var a) ? a : Looks.Neutral;
        if (_players.TryGetValue(id, out var p) && p.IsOwn == own && p.Look.Equals(look)) return p;
        RemoveOther(id);
        p = new PlayerView(this, id, own, _kit!, look);
        _players[id] = p;
        return p;
    }

    /// <summary>A monster's view, made on first sight and made again when its id names another species.</summary>
    private WolfView Monster(uint id, uint species)
    {
        var entry = MonsterViews.For(species);
        if (_wolves.TryGetValue(id, out var wolf) && wolf.Entry == entry) return wolf;
        RemoveOther(id);
        wolf = new WolfView(this, id, _kit!, entry);
        _wolves[id] = wolf;
        return wolf;
    }

    /// <summary>Drops whatever view stands under an id, so the id maps to one view.</summary>
    private void RemoveOther(uint id)
    {
        if (_players.Remove(id, out var p)) ViewMath.Retire(p.Root);
        if (_wolves.Remove(id, out var w)) w.Free();
        if (_npcs.Remove(id, out var npc)) ViewMath.Retire(npc.Root);
        if (_placeholders.Remove(id, out var ph)) ViewMath.Retire(ph.Node);
    }

    /// <summary>Retires the views whose entities this frame did not name.</summary>
    private void Sweep()
    {
        _gone.Clear();
        foreach (var id in _players.Keys) if (!_playersSeen.Contains(id)) _gone.Add(id);
        foreach (var (id, w) in _wolves) if (w.Seen != _tick) _gone.Add(id);
        foreach (var (id, npc) in _npcs) if (npc.Seen != _tick) _gone.Add(id);
        foreach (var (id, ph) in _placeholders) if (ph.Seen != _tick) _gone.Add(id);
        foreach (var id in _gone) RemoveOther(id);
    }

    /// <summary>Everything drawn for a session goes when the session does.</summary>
    private void Reset()
    {
        foreach (var id in new List<uint>(_players.Keys)) RemoveOther(id);
        foreach (var id in new List<uint>(_wolves.Keys)) RemoveOther(id);
        foreach (var id in new List<uint>(_npcs.Keys)) RemoveOther(id);
        foreach (var id in new List<uint>(_placeholders.Keys)) RemoveOther(id);
        foreach (var arrow in _arrows.Values) arrow.Free();
        _arrows.Clear();
        _bolts.Clear();
        _crowd.Clear();
        _events.Clear();
        ClearOverlays();
        AimOff();
        _frame = null;
        _client = null;
    }

    /// <summary>One combat beat the server resolved, met by the local feel.</summary>
    private void Combat(ViewFrame f, in CombatEvent e, uint self)
    {
        TraceConfirm(in e, self);
        NumberAndKill(f, in e, self);
        HitFrom(in e, self);
        Opened(f, in e, self);
        switch (e.Outcome)
        {
            case CombatOutcome.CounterHit: CounterHit(f, in e, self); break;
            case CombatOutcome.CounterThrust or CombatOutcome.CounterChop: CounterThrust(f, in e, self); break;
            case CombatOutcome.CleanDodge: CleanDodge(f, in e, self); break;
            case CombatOutcome.Reaction: Reaction(f, in e, self); break;
            case CombatOutcome.Practice: Practice(f, in e, self); break;
            case CombatOutcome.ArrowHit or CombatOutcome.ArrowKill: ArrowHit(f, in e, self); break;
            default:
                if (e.Attacker != e.Target && _wolves.TryGetValue(e.Target, out var wolf)) WolfHit(f, in e, wolf, self);
                break;
        }
    }

    /// <summary>The arrows in flight: bolts ride their flight lines, shafts are drawn on the server's samples.</summary>
    private void Arrows(ViewFrame f, int n)
    {
        _arrowsSeen.Clear();
        for (var i = 0; i < n; i++)
        {
            ref readonly var a = ref _arrowSamples[i];
            if (a.Bolt)
            {
                BoltFrame(f, in a);
                continue;
            }
            _arrowsSeen.Add(a.Key);
            if (!_arrows.TryGetValue(a.Key, out var arrow))
            {
                _arrows[a.Key] = arrow = new ArrowView(this, _kit!);
                _arrowsDrawn++;
            }
            var at = LineAt(f, a.X, a.Y);
            if (arrow.Show(at, ViewMath.YawOf(a.Vx, a.Vy), a.Burning)) ArrowCaught(f, at);
        }
        _gone.Clear();
        foreach (var key in _arrows.Keys) if (!_arrowsSeen.Contains(key)) _gone.Add(key);
        foreach (var key in _gone)
        {
            _arrows[key].Free();
            _arrows.Remove(key);
        }
    }

    /// <summary>A bolt's first sample: the flame leaves the shooter's hand, nearest the flight line's start,
    /// and closes onto the line over its first metre. Null while the sample gives it no direction.</summary>
    private DrawnBolt? StartDrawnBolt(ViewFrame f, in ArrowSample a, Vector3 line0)
    {
        if ((a.Vx | a.Vy) == 0) return null;
        // The look whose radius is nearest the bolt's own.
        var level = 0;
        for (var i = 1; i < StaffLook.Bolts.Length; i++)
            if (Mathf.Abs(StaffLook.Bolts[i].RadiusM - a.RadiusMm / 1000f) < Mathf.Abs(StaffLook.Bolts[level].RadiusM - a.RadiusMm / 1000f))
                level = i;
        var look = StaffLook.Bolts[level];
        var shooter = NearestPlayer(line0 with { Y = f.Height(line0.X, line0.Z) });
        var from = shooter is not null && shooter.Root.GlobalPosition.DistanceTo(line0 with { Y = shooter.Root.GlobalPosition.Y }) <= ShooterSearchM
            ? shooter.Root.GlobalPosition + Vector3.Up * ArrowHeight
            : line0;
        var fx = f.Fx.StartBolt(from, new Vector3(a.Vx, 0f, -a.Vy), StaffLook.Colours[level], in look);
        _boltsDrawn++;
        return new DrawnBolt
        {
            Fx = fx, Loop = f.Fx.Sound.Loop("bolt_rush", from, !a.Own), Line0 = line0, Offset = from - line0, At = from,
            LastX = a.StartX, LastY = a.StartY, BoltMm = a.RadiusMm, SplashM = look.FlashM, FirstOnly = a.Pierce == 0,
            Own = a.Own, Seen = _tick,
        };
    }

    /// <summary>An arrow that struck a monster stays stuck in it a while, pointing the way it came.</summary>
    private void StickArrow(ViewFrame f, WolfView wolf, uint attacker)
    {
        var shaft = ArrowView.Stub(_kit!);
        wolf.Root.AddChild(shaft);
        var body = wolf.Root.GlobalPosition;
        var from = EntityPosition(attacker) ?? body + Vector3.Back;
        shaft.GlobalPosition = body + Vector3.Up * ((wolf.Entry.Rig?.Height ?? 1.4f) * 0.6f);
        shaft.GlobalRotation = new Vector3(0f, Mathf.Atan2(body.X - from.X, body.Z - from.Z), 0f);
        f.Fx.Keep(shaft, StuckArrowSeconds);
    }

    /// <summary>An own bolt called onto a drawn body: the flame ends there and the body takes the contact.</summary>
    private void BoltCall(ViewFrame f, in ArrowCall h, int drawn)
    {
        if ((uint)h.Body >= (uint)drawn) return;
        var wolf = _drawnViews[h.Body];
        var at = wolf.Root.GlobalPosition;
        if (_bolts.TryGetValue(h.Key, out var bolt))
        {
            at = bolt.At;
            EndDrawnBolt(f, bolt);
        }
        wolf.Contact(f, at, f.NowMs, BlowKind.Other, Sfx.HitStaff);
    }
}
