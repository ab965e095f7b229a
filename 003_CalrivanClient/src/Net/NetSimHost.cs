using System;
using System.Collections.Generic;
using System.Globalization;

using System.Text;

using Godot;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.Client.Shell.Perf;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net;

/// <summary>The net-side node. It owns the one <see cref="GameClient"/>, the press log part and the transport wiring. Registered parts run
/// before or after the client update each frame.</summary>
public partial class NetSimHost : Node, INetSimHost, IPerfWorldSource {
    readonly List<INetSimPart> _parts = [];
    readonly List<INetSimPart> _beforeUpdate = [];
    readonly List<INetSimPart> _afterUpdate = [];
    INetTransport? _transport;
    IControlSource? _controls;
    KeyFileLogin _login = new();   // replaced on each Start
    readonly PressLogPart _pressLog;
    NetSessionState _state = NetSessionState.Offline;
    Vector2I? _aimOverride;
    readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    public NetSimHost() {
        Name = "NetSimHost";
        ProcessPriority = -50;            // runs before the presentation nodes, so they read what we tick this frame
        NetSimParts.AddDefaults(this);
        // PressCount dereferences Presses without a check, so the constructor refuses to build a
        // host whose defaults lack a PressLogPart.
        _pressLog = Part<PressLogPart>() ?? throw new System.InvalidOperationException("NetSimParts registers no PressLogPart");
    }

    public ClientConfig Config { get; set; } = new();  // per-instance defaults
    public GameClient? Client { get; private set; }
    /// <summary>
    /// "-" when there is no client.
    /// </summary>
    public string ReportStatus() => Client is null ? "-" : $"{Client.ReportsAnswered} {Client.LastReportResult}{(Client.ReportSending ? " sending" : "")}";
    public PressLog? Presses => _pressLog.Log;

    internal void AddPart(INetSimPart part) {
        System.ArgumentNullException.ThrowIfNull(part);
        _parts.Add(part);
        // A part with any other phase stays in _parts, so Part<T> finds it and it gets OnStarted,
        // but it is never updated per frame.
        if (part.Phase == NetSimPhase.BeforeClientUpdate) _beforeUpdate.Add(part);
        else if (part.Phase == NetSimPhase.AfterClientUpdate) _afterUpdate.Add(part);
    }

    public T? Part<T>() where T : class, INetSimPart {
        for (int i = 0; i < _parts.Count; i++) if (_parts[i] is T typed) return typed;
        return null;
    }
    public NetSessionState State => _state;
    public event System.Action<NetSessionState>? StateChanged;
    public event System.Action<double>? FrameStarting;
    public event System.Action<double>? FrameUpdated;
    /// <summary>Monotonic timebase the host runs on — exposed so listen/solo callers stamp loopback frames with the same
    /// clock the GameClient reads.</summary>
    public long NowMs => _clock.ElapsedMilliseconds;
    public PerfWorld ReadWorld() {
        var s = Stats;
        return new PerfWorld(s.State.ToString(), s.ServerTickEstimate, s.RttMs, null);
    }

    /// <summary>Observer reads of the client's own transport/protocol state — the eval state hooks and debug panel read this, never the wire directly.</summary>
    public NetStats Stats {
        get {
            var c = Client;
            // With no client, RTT and the next field read -1 and every counter reads 0.
            if (c is null) return new NetStats(_state, 0, -1, -1, 0, 0, 0, 0, 0);
            // The server time estimate is divided by 20 for the tick figure, so 1000 becomes 50.
            // It is 0 until the clock is ready.
            return new NetStats(_state, c.ClockReady ? c.ServerTimeEstimate(NowMs) / 20 : 0,
                c.RttMs, -1, c.Welcomed ? c.Welcome.SnapshotHz : 0,
                c.Stats.Snapshots, c.Stats.Reconciles, c.Stats.Mispredictions, c.Stats.DecodeErrors);
        }
    }

    /// <summary>Begin a connection attempt to <paramref name="server"/> over <paramref name="transport"/>, pulling per-frame input from
    /// <paramref name="controls"/>; <paramref name="sendCharacterLogin"/> is handed to the login as its auto-pick.</summary>
    public void Start(ServerEndpoint server, INetTransport transport, IControlSource controls, bool sendCharacterLogin = true) {
        System.ArgumentNullException.ThrowIfNull(server);
        // Stop runs first, so a second Start disposes the earlier transport and drops the old
        // client. Listeners see Offline and then Connecting.
        Stop();
        _transport = transport ?? throw new System.ArgumentNullException(nameof(transport));
        _controls = controls ?? throw new System.ArgumentNullException(nameof(controls));
        // Game output goes straight onto the transport. _transport is nulled before disposal, so an in-flight call degrades to a no-op
        // rather than touching a disposed transport.
        Client = new GameClient(
            Config,
            (ReadOnlySpan<byte> data) => { _transport?.Send(data); },
            (ReadOnlySpan<byte> data) => { _transport?.SendReliable(data); }) { SendBulk = (ReadOnlySpan<byte> data) => { _transport?.SendBulk(data); } };
        SetState(NetSessionState.Connecting);
        _login = new KeyFileLogin { AutoPick = sendCharacterLogin };
        // The handler is attached to the freshly made login. CharacterReplied is forwarded from
        // whichever login the last Start created.
        _login.Replied += reply => CharacterReplied?.Invoke(reply);
        _transport.Connect(server.Host, server.Port, ConnectKey.For(server.Key), _login.Proof(server));
        // Parts are started only after the client exists and the connect has been issued, and they
        // receive the same controls the frame loop reads.
        for (int i = 0; i < _parts.Count; i++) _parts[i].OnStarted(Client, controls);
    }

    public void Stop() {
        _transport?.Dispose();
        _transport = null;
        Client = null;
        // Guarded so that repeated Stop calls raise no StateChanged.
        if (_state != NetSessionState.Offline) SetState(NetSessionState.Offline);
    }

    public override void _Process(double delta) {
        FrameStarting?.Invoke(delta);
        // Polled every frame, even with no session.
        SteamTicket.PollShared();
        if (_transport is not null && Client is { } client) {
            // One timestamp for the whole frame. Receive, the controls read and the client update
            // all see the same now.
            long now = NowMs;
            // Roster bytes go to the login; everything else is the GameClient's.
            _transport.Poll(data => {
                // Packets whose first byte is 17 go to the login, which gets an all-zero
                // appearance while the own appearance is unknown. Empty packets fall through to
                // the client.
                if (data.Length > 0 && data[0] == 17) _login.Reply(data, client.OwnAppearance ?? new Appearance(0, 0, 0, 0, 0, ""), SendReliable);
                else client.Receive(data, now);
            }, connected => OnConnectedChanged(connected));
            // Checked after the poll, so a welcome that arrives this frame moves the session to
            // InWorld and reads controls in the same frame.
            if (_state == NetSessionState.Handshaking && client.Welcomed) {
                if (client.ZoneMismatch) GD.PushError("net: ZONE MISMATCH: the server runs another zone file than this client (welcome zone hash differs); colliders and prediction disagree and movement will rubber-band. Use the server's zone file on both (--zone=; the live server runs data/zones/well_shaft.json).");
                SetState(NetSessionState.InWorld);
            }
            if (_state == NetSessionState.InWorld && _controls is not null) {
                var frame = _controls.Read(now);
                // The override is applied before LastAimMm is recorded, so LastAimMm reports the
                // overridden aim.
                if (_aimOverride is { } over) { frame.AimX = over.X; frame.AimY = over.Y; }
                LastAimMm = new Vector2I(frame.AimX, frame.AimY);
                // Logs on attack/dodge frames only: what the client decided to send and when. Movement and aim are sampled every frame and would flood.
                if (Calrivan.Client.Settings.KeyInput.InputTrace.On && (frame.Attack || frame.Dodge)) Calrivan.Client.Settings.KeyInput.InputTrace.Line($"read attack={frame.Attack} dodge={frame.Dodge} next_tick={client.NextTick} pred={client.HasPrediction}");
                // Order matters: before-parts see the frame as read, with any aim override
                // applied. After-parts see it as client.Update left it, because Update takes the
                // frame by ref.
                for (int i = 0; i < _beforeUpdate.Count; i++) _beforeUpdate[i].Update(now, frame, client);
                client.Update(now, ref frame);
                for (int i = 0; i < _afterUpdate.Count; i++) _afterUpdate[i].Update(now, frame, client);
            }
        }
        // Fires every frame, including frames with no transport or no client.
        FrameUpdated?.Invoke(delta);
    }
    /// <summary>
    /// Leaving the tree disposes the transport and drops the client.
    /// </summary>
    public override void _ExitTree() => Stop();

    /// <summary>The aim the last read input frame carried, recorded as the controls were read.</summary>
    public Vector2I LastAimMm { get; private set; }

    /// <summary>Replace the read aim with a fixed one (millimetres from the caster). Every following input frame carries this aim until cleared.</summary>
    public void SetAimOverride(int x, int y) => _aimOverride = new Vector2I(x, y);
    public void ClearAimOverride() => _aimOverride = null;

    /// <summary>True unless the controls are a key source that is disabled or whose buttons are switched off.</summary>
    public bool ControlsLive => _controls is not KeyControlSource keys || (keys.LastEnabled && keys.ButtonsOff?.Invoke() != true);

    /// <summary>
    /// -1 until the first prediction exists.
    /// </summary>
    public int OwnWeapon() => Client is { HasPrediction: true } c ? (int)c.PredictedActions.Weapon : -1;
    // Hold-duration reads for the charged-arrow probe: the client's own draw ticks, the arrows seen, and the arrow speed for a draw duration.
    public int OwnDrawTicks() => Client?.DrawTicksNow ?? 0;
    public long ArrowsSeen() => Client?.ArrowsSeen ?? 0;
    /// <summary>
    /// The draw duration is clamped to 0..30, so 45 is priced as 30 and a negative draw as 0.
    /// </summary>
    public int ArrowSpeedMmPerTick(int drawTicks) => BowShots.Speed(Calrivan.World.Ports.CombatTuning.Default, System.Math.Clamp(drawTicks, 0, 30));
    public int StateCode() => (int)_state;
    /// <summary>The server's current day/night position, permille across one cycle — -1 until welcomed.</summary>
    public int DayPermille() => Client is { Welcomed: true } c ? c.DayPermille(NowMs) : -1;
    /// <summary>The day/golden/night light weights at the current day position, as permille; (1000,0,0) before welcome.</summary>
    public Vector3I DayLightWeights() { int dp = DayPermille(); if (dp < 0) return new Vector3I(1000, 0, 0);
        var l = DayClock.Light(dp); return new Vector3I(l.Day, l.Golden, l.Night); }
    /// <summary>The day-look weights (day, golden, night) from the client's day clock; (1000000,0,0) before welcome.</summary>
    public Vector3I DayLookWeights() {
        if (Client is not { Welcomed: true } c) return new Vector3I(1000000, 0, 0);
        // The welcome's cycle length is narrowed to int for the look weights.
        var (day, golden, night) = DayLook.Weights(c.DayClockMs(NowMs), (int)c.Welcome.DayCycleMs);
        return new Vector3I(day, golden, night);
    }
    /// <summary>True inside the lights-on band of the day clock.</summary>
    public bool LightsOn() { int dp = DayPermille(); return dp >= 0 && DayClock.LightsOn(dp); }
    public string StatsText() => Stats.ToString();
    public int SelfId() => Client is { Welcomed: true } c ? (int)c.Self : -1;
    /// <summary>Own look as <c>build,outfit,skin,hair,freckles Name</c>; empty before welcome or before the own appearance is known.</summary>
    public string OwnLookText() {
        // The welcome's entity generation is narrowed to a byte for the lookup.
        if (Client is not { Welcomed: true } c || !c.TryAppearance(c.Self, (byte)c.Welcome.EntityGeneration, out var a)) return "";
        return $"{a.Build},{a.Outfit},{a.Skin},{a.Hair},{a.Freckles} {a.Name}";
    }
    /// <summary>The client's own predicted position in millimetres; <c>(-1,-1)</c> before the first prediction.</summary>
    public Vector2I PredictedMm() => Client is { HasPrediction: true } c ? new Vector2I(c.Predicted.X, c.Predicted.Y) : new Vector2I(-1, -1);
    /// <summary>Source debug sample (INetSimHost); the window/scenario build supplies the closure — the host never reads the input source families directly.</summary>
    public System.Func<string>? InputDiagnostics { get; set; }
    public string InputDebugText() => InputDiagnostics?.Invoke() ?? "no controls";
    /// <summary>Press counts by PressKind (0..2) from the process-wide press log; 0 for any other kind.</summary>
    public long PressCount(int kind) => kind is >= 0 and <= 2 ? Presses!.Count((PressKind)kind) : 0;
    /// <summary>The client's own latest snapshot flags; -1 before welcome or before any snapshot.</summary>
    public int OwnFlags() => Client is { Welcomed: true } c && c.TryLatest(c.Self, out var s, out _) ? s.Flags : -1;
    /// <summary>Entity sample for probes: <c>flags hp x y flags2</c>; empty before welcome or latest sample.</summary>
    public string EntityProbe(int id) => Client is { Welcomed: true } c && c.TryLatest((uint)id, out var s, out _) ? $"flags={s.Flags} hp={s.Hp} x={s.X} y={s.Y} flags2={s.Flags2}" : "";
    public bool RequestRevive() => Client is { Welcomed: true } c && c.RequestRevive(NowMs);
    public bool OwnCanRise() => Client is { Welcomed: true } c && c.CanRise;
    public int HearthDistanceMm(int id) {
        ZoneData? zone; // distance from the entity to the zone's hearth
        // Each difference is widened to long before squaring so the sum cannot overflow int. A
        // 50000 mm gap squares to 2500000000, which is past int.MaxValue. Returns -1 when not
        // welcomed, when the config has no zone, or when the entity has no latest sample.
        return Client is { Welcomed: true } c && (zone = c.Config.Zone) is not null && c.TryLatest((uint)id, out var s, out _)
            ? (int)System.Math.Sqrt((long)(s.X - zone.HearthX) * (s.X - zone.HearthX) + (long)(s.Y - zone.HearthY) * (s.Y - zone.HearthY)) : -1;
    }
    /// <summary>Test-only hook: sends op with an offset (clamped to 16 bits) to the server. Never called by gameplay.</summary>
    public bool TestHook(int op, int dx, int dy) => Client is { Welcomed: true } c && c.SendTestHook((byte)op, (short)System.Math.Clamp(dx, short.MinValue, short.MaxValue), (short)System.Math.Clamp(dy, short.MinValue, short.MaxValue), 0);
    /// <summary>
    /// The species hash travels in the fourth argument, and the offsets are clamped exactly as in
    /// TestHook.
    /// </summary>
    public bool TestHookSpecies(int op, int dx, int dy, string species) => Client is { Welcomed: true } c && c.SendTestHook((byte)op, (short)System.Math.Clamp(dx, short.MinValue, short.MaxValue), (short)System.Math.Clamp(dy, short.MinValue, short.MaxValue), ContentId.Hash(species));
    /// <summary>
    /// The 32-bit hash is split across the two 16-bit slots, low half in dx and high half in dy.
    /// 0x12345678 gives dx 0x5678 and dy 0x1234. A high half above 0x7FFF becomes a negative short
    /// with its bits kept.
    /// </summary>
    public bool TestHookItem(int op, string item) { uint hash = ContentId.Hash(item); return Client is { Welcomed: true } c && c.SendTestHook((byte)op, (short)(hash & 0xFFFF), (short)(hash >> 16), 0); }
    /// <summary>
    /// An empty node name is sent as 0 rather than hashed. Success means the send returned a
    /// positive result.
    /// </summary>
    public bool TalentIntent(int op, int arg, string node, int kind) => Client is { Welcomed: true } c
        && c.SendTalentIntent((TalentOp)(byte)op, (byte)arg, node.Length == 0 ? 0 : ContentId.Hash(node), (AbilityKind)kind) > 0;
    public bool TestGrantItem(string id) { uint hash = ContentId.Hash(id); return Client is { Welcomed: true } c && c.SendTestHook(5, (short)(hash & 0xFFFF), (short)(hash >> 16), 0); }
    /// <summary>Test-only: grants the content id <c>id</c> as gear through test hook opcode 6.</summary>
    public bool TestGrantGear(string id) { uint hash = ContentId.Hash(id); return Client is { Welcomed: true } c && c.SendTestHook(6, (short)(hash & 0xFFFF), (short)(hash >> 16), 0); }
    /// <summary>Test-only: grants the content id <c>id</c> as loot through test hook opcode 8.</summary>
    public bool TestGrantLoot(string id) { uint hash = ContentId.Hash(id); return Client is { Welcomed: true } c && c.SendTestHook(8, (short)(hash & 0xFFFF), (short)(hash >> 16), 0); }
    /// <summary>One-line read of the client's last loot grant: "grants=N def=H bag=B rarity=R source=S slot=L item=I".</summary>
    public string LootProbe() { var c = Client; if (c is null) return "grants=0"; var g = c.LastLoot; var ic = System.Globalization.CultureInfo.InvariantCulture;
        return string.Create(ic, $"grants={c.LootGrants} def={g.Item.Def} bag={(g.InBag ? 1 : 0)} rarity={g.Rarity} source={g.Source} slot={g.Item.Slot} item={g.Item.ItemId}"); }
    public string ChestProbe() { var c = Client; if (c is null) return "chests=0 piles=0"; var pl = string.Create(CultureInfo.InvariantCulture, $" piles={c.Piles.Count}");
        if (c.Chests.Count == 0) return "chests=0" + pl;
        // Only the most recently listed chest is reported. dx and dy read 0 without a prediction,
        // the same as a chest exactly at the player.
        var g = c.Chests[^1]; int dx = c.HasPrediction ? g.X - c.Predicted.X : 0, dy = c.HasPrediction ? g.Y - c.Predicted.Y : 0;
        return string.Create(CultureInfo.InvariantCulture, $"chests={c.Chests.Count} chest={g.Chest} boss={g.Boss} state={g.State} dx={dx} dy={dy}") + pl; }
    /// <summary>Own-bag slot index holding a content id, or -1.</summary>
    public int BagSlotOf(string id) { uint hash = ContentId.Hash(id); var c = Client; if (c is null) return -1;
        // The first slot whose Def matches the hash is returned.
        for (int i = 0; i < c.OwnBag.Length; i++) { if (c.OwnBag[i].Def == hash) return i; } return -1; }
    /// <summary>First empty own-bag index, or -1 if full or there is no client.</summary>
    public int FreeBagSlot() { var c = Client; if (c is null) return -1; for (int i = 0; i < c.OwnBag.Length; i++) { if (c.OwnBag[i].Def == 0) return i; } return -1; }
    /// <summary>One-line read of the own gear mirror: "full=1 updates=1 armour=67" followed by each equipped slot as " g6=itemId".</summary>
    public string GearProbe() { var c = Client; if (c is null) return ""; var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"full={(c.HasGear ? 1 : 0)} updates={c.GearUpdates} armour={c.OwnStats.ArmourPerMille}");
        for (int s = 0; s < c.OwnGear.Length; s++) {
            if (c.OwnGear[s].Def != 0) sb.Append(CultureInfo.InvariantCulture, $" g{s}={c.OwnGear[s].ItemId}"); }
        return sb.ToString(); }
    /// <summary>Fires one inventory intent; count 0 = whole stack. Returns the send result, or 0 when not welcomed.</summary>
    public int ItemIntent(int op, int from, int to, int count) => Client is { Welcomed: true } c
        ? c.SendItemIntent((ItemOp)(byte)op, (byte)from, (byte)to, (ushort)count, 0L) : 0;
    /// <summary>Destroys the occupant of an own-bag slot, carrying its item id. 0 when the slot is out of range or empty, or the client is not welcomed.</summary>
    public int DestroyBagSlot(int slot) => Client is { Welcomed: true } c && (uint)slot < (uint)c.OwnBag.Length && c.OwnBag[slot].Def != 0
        ? c.SendItemIntent(ItemOp.Destroy, (byte)slot, 0, 0, c.OwnBag[slot].ItemId) : 0;
    /// <summary>One-line read of the own bag mirror and the last item reject:
    /// "full=1 updates=7 rejects=1 last=reason items=1 s0=2".</summary>
    public string BagProbe() { var c = Client; if (c is null) return ""; var sb = new StringBuilder();
        int items = 0; for (int i = 0; i < c.OwnBag.Length; i++) { if (c.OwnBag[i].Def != 0) items++; }
        // A reject reason that is null or empty prints as "-".
        sb.Append(CultureInfo.InvariantCulture, $"full={(c.HasBag ? 1 : 0)} updates={c.BagUpdates} rejects={c.ItemRejects} last={(c.LastItemReject.Item2 is { Length: > 0 } r ? r : "-")} items={items}");
        for (int i = 0; i < c.OwnBag.Length; i++) {
            if (c.OwnBag[i].Def != 0) sb.Append(CultureInfo.InvariantCulture, $" s{i}={c.OwnBag[i].Count}"); }
        return sb.ToString(); }
    /// <summary>
    /// NearestPlayer's uint.MaxValue is read as no player in range, and maps to -1 like the
    /// not-welcomed case.
    /// </summary>
    public int Nearest(int maxMm) { var c = Client; return c is { Welcomed: true } && c.NearestPlayer(maxMm) is { } best and not uint.MaxValue ? (int)best : -1; }
    /// <summary>Party intents, one call each; 0 when not welcomed.</summary>
    public int PartyInvite(int entity) => Client is { } c && c.Welcomed ? c.InviteToParty((uint)entity) : 0;
    public int PartyAnswer(bool accept) => Client is { } c && c.Welcomed ? c.AnswerInvite(accept) : 0;
    public int PartyLeave() => Client is { } c && c.Welcomed ? c.LeaveParty() : 0;
    /// <summary>Sends a speech line; returns the send result (0 when not welcomed).</summary>
    public int Say(string text) => Client is { Welcomed: true } c ? c.Say(text) : 0;

    /// <summary>Transport probe: non-null when the handshake came back as a deliberate refusal rather than a drop — its text names the server's reason.</summary>
    public string? Refusal => _transport?.Refusal;

    /// <summary>The pending update offer the transport reports, or null.</summary>
    public UpdateOffer? Update => _transport?.Update;

    /// <summary>The server's reason when it booted this connection after admission — null otherwise. Distinct from <see cref="Refusal"/>.</summary>
    public string? Kick => _transport?.Kick;

    /// <summary>On disconnect, logs the kick/refusal reason when the server stated one, then moves the session state.</summary>
    void OnConnectedChanged(bool connected) {
        // Kick and refusal are checked separately, so both are logged when the transport reports
        // both.
        if (!connected && _transport?.Kick is { } kick) GD.PushError("net: kicked: " + kick);
        if (!connected && _transport?.Refusal is { } refusal) GD.PushError("net: " + refusal);
        // The login is told about the connection before the state moves to Handshaking.
        if (connected) _login.Connected(SendReliable);
        // A drop moves the session to Disconnected, not Offline. The transport and client stay
        // until Stop, so Refusal and Kick can still be read.
        SetState(connected ? NetSessionState.Handshaking : NetSessionState.Disconnected);
    }
    void SendReliable(byte[] data) => _transport?.SendReliable(data);

    void SetState(NetSessionState state) {
        // Setting the current state again is a no-op and raises no event.
        if (_state == state) return;
        _state = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>Test-only: asks the server through the test hook to plant other connections' positions in this client's party;
    /// <c>all</c> widens it to every other connection.</summary>
    public bool TestPartyPositions(bool all) => Client is { Welcomed: true } c
        && c.SendTestHook(23, (short)(all ? 1 : 0), 0, 0);

    /// <summary>One-line read of the live party map: "members=3 reported=3 fresh=2 err_mm=0" — err_mm is the worst distance between a
    /// reported position and the entity's latest snapshot position.</summary>
    public string PartyMapProbe() {
        var c = Client; if (c is null) return "";
        long now = NowMs; int members = 0, reported = 0, fresh = 0; long worst = -1;
        foreach (var p in c.PartyMembers) {
            // Self and offline members are left out of every count.
            if (p.Entity == c.Self || !p.Online) continue; members++;
            if (!c.TryPartyPosition(p.CharacterId, now, out var pos)) continue; reported++;
            // A reported position counts as fresh for 1500 ms after it was received.
            if (now - pos.ReceivedMs <= 1500) fresh++;
            // Members with entity 0xFFFFFFFF are counted but not compared. worst stays -1 when no
            // member had both a reported position and a snapshot.
            if (p.Entity != 0xFFFFFFFFu && c.TryLatest(p.Entity, out var sample, out _))
                worst = System.Math.Max(worst, (long)System.Math.Sqrt((long)(sample.X - pos.X) * (sample.X - pos.X) + (long)(sample.Y - pos.Y) * (sample.Y - pos.Y)));
        }
        return string.Create(CultureInfo.InvariantCulture, $"members={members} reported={reported} fresh={fresh} err_mm={worst}");
    }

    /// <summary>One-line discovery-set probe: ids the player found this session, in content order.</summary>
    public string DiscoveryProbe() {
        var c = Client; if (c is null) return "";
        var ids = new List<string>();
        // Ids follow the shipped content order, not discovery order. The count comes from the
        // client's own set.
        foreach (var p in HgContent.Places(HgContent.Shipped)) if (c.HasDiscovered(p.Hash)) ids.Add(p.Id);
        return string.Create(CultureInfo.InvariantCulture, $"places={c.DiscoveredPlaces.Count} ids={string.Join(',', ids)}");
    }

    /// <summary>Asks the server for another player's look and equipped slots. 0 when not welcomed.</summary>
    public int InspectPlayer(int entity) => Client is { Welcomed: true } c ? c.Inspect((uint)entity) : 0;
    /// <summary>One-line read of the latest inspect reply: "seq=1 id=5 found=1 level=2 items=1 s6=12345".</summary>
    public string InspectProbe() {
        var c = Client; if (c is null) return "";
        var sb = new StringBuilder("seq=").Append(c.InspectedSeq).Append(" id=").Append(c.InspectedId)
            .Append(" found=").Append(c.InspectedFound ? 1 : 0).Append(" level=").Append(c.InspectedLevel);
        int items = 0; var e = c.Inspected;
        for (int i = 0; i < e.Length; i++) { if (e[i].Def != 0) items++; }
        sb.Append(CultureInfo.InvariantCulture, $" items={items}");
        for (int s = 0; s < e.Length; s++)
            if (e[s].Def != 0) sb.Append(CultureInfo.InvariantCulture, $" s{s}={e[s].Def}");
        return sb.ToString(); }

    /// <summary>The login of the current session: it mints the proof and receives the roster and character replies.</summary>
    public KeyFileLogin Login => _login;
    public event System.Action<CharacterReplyPacket>? CharacterReplied;

    /// <summary>Sends a character op with an appearance over the reliable path.</summary>
    public void SendCharacter(CharacterOp op, ulong id, Appearance look) => _login.Send(SendReliable, op, id, look);
    /// <summary>One-line probe of the last roster reply: "op= code= n= names=" with the names joined by '|'.</summary>
    public string CharactersText() {
        if (_login.LastReply is not { } r) return "";
        var names = new string[r.Characters.Length];
        for (int i = 0; i < names.Length; i++) names[i] = r.Characters[i].Look.Name;
        // An empty result code prints as "-".
        return $"op={r.Op} code={(r.Code.Length > 0 ? r.Code : "-")} n={names.Length} names={string.Join('|', names)}";
    }
    // Instance read: transfer count, whether inside an instance, and the last transfer's tier.
    public string InstanceText() { var c = Client; if (c is null) return ""; return $"transfers={c.Transfers} inside={(c.InInstance ? 1 : 0)} tier={c.LastTransfer?.Tier ?? 0}"; }
    public bool TestEnterInstance(string id) => TestEnterInstanceTier(id, 0);
    /// <summary>
    /// The tier travels in the fourth argument, next to the split content hash.
    /// </summary>
    public bool TestEnterInstanceTier(string id, int tier) { uint hash = ContentId.Hash(id); return Client is { Welcomed: true } c && c.SendTestHook(7, (short)(hash & 0xFFFF), (short)(hash >> 16), (uint)tier); }
    /// <summary>Test-only: sends <paramref name="count"/> reliable packets carrying an unknown opcode. Returns false with no session.</summary>
    public bool SendUnknownPackets(int count) { if (_transport is null) return false; for (int i = 0; i < count; i++) _transport.SendReliable(new byte[] { 254 }); return true; }
    public bool InInstance() => Client is { } c && c.InInstance;
    public bool LeaveInstance() => Client is { } c && c.LeaveInstance(0) != 0;
    public bool TestQuestGrant(string questId) {
        // Test-only: grants the quest by its index in the quest content (opcode 13, step 1). Not gameplay.
        uint raw = Calrivan.World.Ports.ContentId.Hash(questId); var qs = Calrivan.Client.Ui.Quests.QuestContent.Quests;
        // The first quest whose hash matches wins, and its index travels in the dy slot. An
        // unknown id returns false without sending anything.
        for (int i = 0; i < qs.Count; i++) if (qs[i].Hash == raw)
            return Client is { Welcomed: true } c && c.SendTestHook(13, 1, (short)i, 0);
        return false;
    }
    /// <summary>One quest's current row: "status= step= counters=" with the counters joined by ','.</summary>
    public string QuestProbe(string questId) { var c = Client; return c is not null && c.Quests.TryGetValue(ContentId.Hash(questId), out var e)
        ? string.Create(CultureInfo.InvariantCulture, $"status={e.Status} step={e.Step} counters={string.Join(",", e.Counters ?? [])}") : ""; }
}
