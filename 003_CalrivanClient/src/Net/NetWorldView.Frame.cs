using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net.Marks;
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
}
