using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using Obririx.Sim.Kernel;
using Obririx.Net;
using Obririx.Net.Action;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

public sealed partial class GameClient
{
    /// <summary>Apply one server packet, dispatching on its type byte.</summary>
    public void Receive(ReadOnlySpan<byte> data, long nowMs)
    {
        if (data.Length == 0) return;
        // Counted before decoding, so a packet that later fails to parse still shows up here. The
        // mask keeps the index in 0..127, while the switch below dispatches on the full byte.
        ReceivedByType[data[0] & 0x7F]++;
        try
        {
            // Types not listed here fall through to ReceiveSkills, then ReceiveWindows, then
            // ReceiveChat. All of them run inside this try, so a FormatException from any handler
            // is counted the same way.
            switch ((PacketType)data[0])
            {
                case PacketType.Welcome: OnWelcome(data); break;
                case PacketType.Appearances: OnAppearances(data); break;
                case PacketType.EntityInfo: OnEntityInfo(data); break;
                case PacketType.Snapshot: OnSnapshot(data, nowMs); break;
                case PacketType.CombatEvents: OnCombatEvents(data); break;
                case PacketType.Stats: OnStats(data); break;
                case PacketType.WorldObjects: OnWorldObjects(data); break;
                case PacketType.Items: OnItems(data); break;
                case PacketType.LootGranted: OnLootGranted(data); break;
                case PacketType.LootChest: OnLootChest(data); break;
                case PacketType.IntentReject: OnIntentReject(data); break;
                case PacketType.ReportResult: OnReportResult(data); break;
                case PacketType.PartyState: OnPartyState(data); break;
                case PacketType.PartyVitals: OnPartyVitals(data); break;
                case PacketType.DoorFade: OnDoorFade(data); break;
                case PacketType.DiscoverySnapshot: OnDiscoverySnapshot(data); break;
                case PacketType.PartyPositions: OnPartyPositions(data, nowMs); break;
                case PacketType.DialogueOpen: OnDialogueOpen(data); break;
                case PacketType.QuestUpdate: OnQuestUpdate(data, nowMs); break;
                case PacketType.QuestSnapshot: OnQuestSnapshot(data); break;
                case PacketType.DialogueClose: OnDialogueClose(data); break;
                case PacketType.RuneCast: OnRuneCast(data); break;
                case PacketType.TalentState: OnTalentState(data, nowMs); break;
                case PacketType.FoodState: OnFoodState(data); break;
                case PacketType.InstanceTransfer: OnInstanceTransfer(data, nowMs); break;
                case PacketType.EntryInfo: OnEntryInfo(data); break;
                case PacketType.ReadyCheck: OnReadyCheck(data); break;
                default: ReceiveSkills(data); break;
            }
        }
        // Malformed bytes are counted, not thrown.
        catch (FormatException) { Stats.DecodeErrors++; }
    }

    private void ReceiveSkills(ReadOnlySpan<byte> data)
    {
        switch ((PacketType)data[0])
        {
            case PacketType.WorkMeter: OnWorkMeter(data); break;
            case PacketType.WorkStep: OnWorkStep(data); break;
            case PacketType.PartMarks: HuntedParts = Packet.Read<PartMarksPacket>(data).Hunted; break;
            case PacketType.MakerNames: OnMakerNames(data); break;
            case PacketType.Inspect: OnInspect(data); break;
            case PacketType.SwingResult: OnSwingResult(data); break;
            case PacketType.ArrowExile: OnArrowEnd(data); break;
            case PacketType.SkillXp: OnSkillXp(data); break;
            case PacketType.FishCast: OnFishCast(data); break;
            case PacketType.FishResult: OnFishResult(data); break;
            case PacketType.FishCaught: OnFishCaught(data); break;
            case PacketType.FishLog: OnFishLog(data); break;
            case PacketType.FishBoard: OnFishBoard(data); break;
            default: ReceiveWindows(data); break;
        }
    }

    private void ReceiveWindows(ReadOnlySpan<byte> data)
    {
        switch ((PacketType)data[0])
        {
            case PacketType.VendorOpen: OnVendorOpen(data); break;
            case PacketType.VendorResult: OnVendorResult(data); break;
            case PacketType.BankContents: OnBankContents(data); break;
            case PacketType.TradeState: OnTradeState(data); break;
            case PacketType.TradeResult: OnTradeResult(data); break;
            case PacketType.DayClock: OnDayClock(data); break;
            case PacketType.RunState: OnRunState(data); break;
            case PacketType.RunLevel: OnRunLevel(data); break;
            case PacketType.Objective: OnObjective(data); break;
            case PacketType.RunStairs: OnRunStairs(data); break;
            case PacketType.RunEnd: OnRunEnd(data); break;
            case PacketType.RunBoard: OnRunBoard(data); break;
            case PacketType.Trinkets: OnTrinkets(data); break;
            case PacketType.RunCamp: OnRunCamp(data); break;
            case PacketType.ModifierFx: OnModifierFx(data); break;
            default: ReceiveChat(data); break;
        }
    }

    // ---------------------------------------------------------------------
    // Inbound
    // ---------------------------------------------------------------------

    private void OnWelcome(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data);
        // Skips the type byte. This reader starts at offset 0, whereas the entry handlers slice
        // the byte off instead.
        r.U8();
        Welcome = WelcomePacket.Read(ref r);
        Welcomed = true;
        // Admin is sticky: a later welcome without the flag does not clear it.
        IsAdmin |= Welcome.Admin;
        ZoneMismatch = Welcome.ZoneHash != _zone.Hash();
        // A look set before the welcome landed may have been dropped by the gate — re-send once.
        if (_ownLookSet) SendOwnLook();
    }

    // ---------------------------------------------------------------------
    // Per-frame tick
    // ---------------------------------------------------------------------

    public void Update(long nowMs, in ControlFrame control)
    {
        // Before the welcome and a ready clock, no ticks are made and _lastFrameMs is not
        // advanced.
        if (!Welcomed || !_clock.Ready) return;
        PumpReport(nowMs);

        // A negative _lastFrameMs means there was no previous frame, which gives a 0 ms first
        // frame. Otherwise, for example, 1016 − 1000 = 16 ms.
        long frame = _lastFrameMs < 0 ? 0 : nowMs - _lastFrameMs;
        _lastFrameMs = nowMs;
        _clock.Slew(frame);

        // The dodge the local press rule refuses — predicted state never executes it.
        if (control.Dodge && _havePred && !_act.Down && !PlayerActions.CanDodge(ref _act))
            DodgeRefusedAtMs = nowMs;

        // With a bow in predicted state, both the attack press and the guard press are suppressed,
        // because the bow uses the held and release bits instead.
        bool draw = _havePred && _act.Weapon == Weapon.Bow;
        BufferPresses(control.Attack && !draw, control.Dodge, control.DodgeDx, control.DodgeDy);
        AimSwing(in control);

        // A block is an edge press like the dodge — it fires on the press, stamped on the threat clock.
        if (control.Guard && !draw)
        {
            // Bit 4 is the guard edge. The stamped time travels as GuardViewMs in the next tick
            // entry.
            _pendActions |= 4;
            _pendGuardView = ThreatTime(nowMs);
        }

        // Arrow switching is a press — it fires the moment the key goes down.
        if (control.Swap) _pendActions |= 16;

        // Bow — hold to draw, release to loose. The held bit rides every tick; the release bit is the
        // one-tick edge, same grid as everything else. A release fires only after a held draw.
        bool drawing = control.AttackHeld && HoldsDraw(draw);
        // The release is the falling edge of drawing: held last frame and not held now.
        if (!drawing && _drawHeld)
        {
            _pendActions |= 64;
            ReleaseAim(nowMs, control.AimX, control.AimY,
                out _pendAimX, out _pendAimY);
            _pendReleaseView = RenderTime(nowMs);
        }
        _drawHeld = drawing;

        // A negative _nextTickMs means no tick has run yet, so the first tick is due at once.
        if (_nextTickMs < 0) _nextTickMs = nowMs;
        bool madeChange = false;
        int simulated = 0;
        // At most 8 ticks run per frame. After a long stall the remaining backlog is not replayed
        // (see the reset after the loop).
        while (_nextTickMs <= nowMs && simulated < 8)
        {
            // The held tick goes out with the CURRENT tick number before it's captured — so the record
            // and the prediction scan it under the same number the server sees.
            SendBuffered(nowMs);
            var entry = new InputEntry
            {
                Vx = control.Vx, Vy = control.Vy,
                Sprint = control.Sprint, GuardHeld = control.GuardLevel,
                Actions = (byte)(_pendActions | (drawing ? 32 : 0)),
                AimX = _pendAimX,
                DrawHeading = drawing ? Heading(control.AimX, control.AimY) : (byte)0,
                AimY = _pendAimY, ReleaseViewMs = _pendReleaseView,
                ReleaseFlashMs = _pendReleaseFlash, DodgeDx = _pendDx, DodgeDy = _pendDy,
                ActionId = _pendActionId, ActionArg = _pendActionArg,
                ActionViewMs = _pendActionView,
                ActionAimX = _pendCastAimX, ActionAimY = _pendCastAimY,
                ViewMs = RenderTime(nowMs),
                DodgeViewMs = _pendDodgeView, GuardViewMs = _pendGuardView,
                AttackViewMs = _pendAttackView,
                AttackAimX = _pendAttackAimX, AttackAimY = _pendAttackAimY,
                TargetIndex = _pendTargetIndex, TargetGen = _pendTargetGen,
            };
            // The Hold bit alone changes nothing — drawing's already on in predicted state — so it
            // doesn't count as a change here; a release, action, dodge, or swing does, and must break
            // the send predicate's gap rule right away.
            madeChange |= (_pendActions & ~32) != 0
                || _pendActionId != 0;
            // Edge fields are cleared after capture so each press goes out in exactly one entry.
            // The aim, view-time and dodge-direction fields are not cleared here; they carry into
            // later entries until overwritten.
            _pendActions = 0; _pendActionId = 0; _pendActionArg = 0;
            _pendCastAimX = _pendCastAimY = _pendAttackAimX = _pendAttackAimY = 0;
            _pendTargetIndex = 0; _pendTargetGen = 0;
            // The entry is pushed before prediction, so the input buffer fills even while
            // _havePred is false.
            _inputs.Push(entry);
            // Prediction runs only once the predicted state exists.
            if (_havePred) PredictTick(in entry);
            _sched.Made();
            _nextTickMs += SpawnTickLeadMs;
            simulated++;
            Stats.Ticks++;
            // Cut the packet here rather than overflow it.
            if (_sched.PacketFull) SendInputs(nowMs);
        }
        // Drops any ticks the 8-tick cap left behind: the next tick is scheduled one lead past now
        // instead of catching up.
        if (!(_nextTickMs > nowMs)) _nextTickMs = nowMs + SpawnTickLeadMs;
        // The scheduler is told whether any tick this frame carried an edge, and how many entries
        // are buffered.
        if (_sched.Due(nowMs, madeChange, _inputs.Count))
        {
            SendInputs(nowMs);
            _sched.Scheduled(nowMs);
        }

        // Decays once per frame by the frame length, not once per simulated tick.
        _smooth.Decay(frame);
    }

    /// <summary>Own releases predicted to land in the true window.</summary>
    public int TrueShots { get; private set; }
    /// <summary>Whether the most recent own release was predicted to be the true window.</summary>
    public bool LastShotTrue { get; private set; }

    // ---------------------------------------------------------------------
    // Client-side prediction
    // ---------------------------------------------------------------------

    private void PredictTick(in InputEntry e)
    {
        // The pre-step position is the origin handed to OnOwnRelease below.
        _prevX = _now.X; _prevY = _now.Y;
        byte prevFacing = _now.Facing;
        // True-window prediction must read the PRE-step state — the active frame's age ticks up on the
        // step — and the executed action isn't known yet at predict time.
        var pre = _act;
        bool exec = PlayerActions.InTrueWindow(ref _act, NextTick);
        // A non-negative index means this step produced a release.
        int index = Apply(ref _now, ref _act, ref _rune, in e, NextTick);

        // Bolt prediction reads the PRE-step state.
        PredictBolt(in pre, prevFacing, in e, NextTick);

        if (index >= 0)
        {
            if (exec) TrueShots++;
            LastShotTrue = exec;
            int dirX = e.AimX, dirY = e.AimY;
            // A release with no aim falls back to the octant of the facing held before the step.
            if (dirX == 0 && dirY == 0)
                IntGeometry.OctantVector(prevFacing, out dirX, out dirY);
            OnOwnRelease(_prevX, _prevY, dirX, dirY, index, e.ReleaseViewMs, exec ? 1 : 0);
        }

        // The post-step state is recorded under the same tick number the entry was applied with.
        Record(NextTick, in _now, in _act, in _rune);
    }

    /// <summary>Last run state from the server — null until something happens.</summary>
    public RunStatePacket? RunState { get; private set; }

    /// <summary>OUR character is the run's wisp.</summary>
    public bool OwnWisp => RunState is { Life: RunLife.Dead };

    /// <summary>OUR character is the seconded survivor.</summary>
    public bool CanSecondWind => RunState is { Life: RunLife.Seconded };

    /// <summary>Is this entity the run's wisp — by the server's word.</summary>
    public bool IsWisp(uint entity) => RunState is { } r && r.IsWisp(entity);

    private void OnRunState(ReadOnlySpan<byte> data)
    {
        RunState = Packet.Read<RunStatePacket>(data);
    }

    /// <summary>The run's verdict — null until one arrives.</summary>
    public RunEndPacket? RunEnd { get; private set; }
    public int RunEnds { get; private set; }

    private void OnRunEnd(ReadOnlySpan<byte> data)
    {
        RunEnd = Packet.Read<RunEndPacket>(data);
        // Counted on every arrival, so a repeated verdict with identical contents still registers
        // as new.
        RunEnds++;
    }

    /// <summary>The run board snapshot received most recently — null until one arrives.</summary>
    public RunBoardPacket? RunBoard { get; private set; }

    private void OnRunBoard(ReadOnlySpan<byte> data)
    {
        RunBoard = Packet.Read<RunBoardPacket>(data);
    }

    /// <summary>What the party knows this run — null until the first trinket packet arrives.</summary>
    public TrinketsPacket? Trinkets { get; private set; }

    /// <summary>Raised when a trinket packet reports a new find.</summary>
    public event Action<ulong>? TrinketFound;

    private void OnTrinkets(ReadOnlySpan<byte> data)
    {
        var t = Packet.Read<TrinketsPacket>(data);
        Trinkets = t;
        // A Found of 0 means no new find. The packet is stored either way.
        if (t.Found != 0) TrinketFound?.Invoke(t.Found);
    }

    /// <summary>Last shrine objective state — null until the server sends one.</summary>
    public ObjectivePacket? Objective { get; private set; }
    public int Objectives { get; private set; }

    private void OnObjective(ReadOnlySpan<byte> data)
    {
        Objective = Packet.Read<ObjectivePacket>(data);
        Objectives++;
    }

    /// <summary>The descent vote shelf received most recently — null until one arrives.</summary>
    public RunStairsPacket? RunStairs { get; private set; }
    public int RunStairsCount { get; private set; }

    /// <summary>A descent vote shelf arrived — the frontend repaints.</summary>
    public event Action<RunStairsPacket>? RunStairsChanged;

    /// <summary>The shelf index this character voted for — -1 before any shelf arrives.</summary>
    public int OwnStairVote => RunStairs is { } s ? s.StairOf(Self) : -1;

    /// <summary>OUR party's pull-in countdown unspent; -1 before any shelf arrives.</summary>
    public long PullInMs(long serverTick) => RunStairs is { } s ? s.PullInMs(serverTick) : -1;

    private void OnRunStairs(ReadOnlySpan<byte> data)
    {
        var s = Packet.Read<RunStairsPacket>(data);
        RunStairs = s;
        RunStairsCount++;
        // Raised after the property and count are updated, so handlers read the new shelf.
        RunStairsChanged?.Invoke(s);
    }

    /// <summary>Last level reveal from the server — null until one arrives.</summary>
    public RunLevelPacket? RunLevel { get; private set; }

    /// <summary>Count of levels this client has heard.</summary>
    public int RunLevels { get; private set; }

    private void OnRunLevel(ReadOnlySpan<byte> data)
    {
        RunLevel = Packet.Read<RunLevelPacket>(data);
        RunLevels++;
    }

    /// <summary>Drop the level reveal unless this transfer is an arrival in the instance the
    /// reveal belongs to.</summary>
    private void KeepRunLevel(in InstanceTransferPacket p)
    {
        // The reveal is kept only for an Arrive into its own instance. Any other op, or another
        // instance, clears it.
        if (RunLevel is not { } r || p.Op != TransferOp.Arrive
            || r.InstanceId != p.InstanceId)
            RunLevel = null;
    }

    // ---------------------------------------------------------------------
    // Discovery + party presence
    // ---------------------------------------------------------------------

    /// <summary>Every place this character knows on the current layout.</summary>
    public IReadOnlyCollection<uint> DiscoveredPlaces => _discovered;

    /// <summary>How many DiscoverySnapshots have arrived.</summary>
    public long DiscoveryReceived { get; private set; }

    /// <summary>How many PartyPositions packets have arrived.</summary>
    public long PartyPositionsReceived { get; private set; }

    /// <summary>Is this place known to this character right now?</summary>
    public bool HasDiscovered(uint place) => _discovered.Contains(place);

    /// <summary>Pop the next arrival-announcement name index, or 0 when none is queued.</summary>
    public uint TakeNewPlace() => _newPlaces.Count > 0 ? _newPlaces.Dequeue() : 0;

    /// <summary>A party-mate's mirrored position, or false when unknown / stale.</summary>
    public bool TryPartyPosition(ulong characterId, long nowMs, out PartyMatePosition p) =>
        _matePositions.TryGetValue(characterId, out p) &&
        nowMs - p.ReceivedMs <= PartyPositionStaleMs;

    private void OnDiscoverySnapshot(ReadOnlySpan<byte> data)
    {
        var p = Packet.Read<DiscoverySnapshotPacket>(data);
        DiscoveryReceived++;
        // Each snapshot replaces the whole set, so a place missing from it is forgotten.
        _discovered.Clear();
        foreach (uint id in p.Places) _discovered.Add(id);
        // Zero means no new place and is never queued, so a 0 from TakeNewPlace always means an
        // empty queue.
        if (p.New != 0) _newPlaces.Enqueue(p.New);
    }

    private void OnPartyPositions(ReadOnlySpan<byte> data, long nowMs)
    {
        var p = Packet.Read<PartyPositionsPacket>(data);
        PartyPositionsReceived++;
        // Entries are only added or overwritten, never removed here. A mate who stops appearing
        // just goes stale in TryPartyPosition.
        foreach (PartyPosition m in p.Members)
            _matePositions[m.CharacterId] = new PartyMatePosition(
                m.XDm * 100, m.YDm * 100, nowMs);
    }

    // ---------------------------------------------------------------------
    // Doors — the UI layer consumes these; no renderer/audio
    // dependencies live here.
    // ---------------------------------------------------------------------

    /// <summary>The most recent door reveal/fade the server broadcast — null until the first door.</summary>
    public DoorFadePacket? LastDoorFade { get; private set; }

    /// <summary>How many door reveal/fades this client has heard.</summary>
    public int DoorFadesReceived { get; private set; }

    /// <summary>True once a door fade for this character's own entity has arrived.</summary>
    public bool OwnDoorFade => _doorHold;

    private void OnDoorFade(ReadOnlySpan<byte> data)
    {
        var p = Packet.Read<DoorFadePacket>(data);
        DoorFadesReceived++;
        LastDoorFade = p;
        // Only a fade for our own entity sets the hold; fades for other entities update
        // LastDoorFade alone.
        if (p.Entity == Self) _doorHold = true;
    }

    // ---------------------------------------------------------------------
    // Dungeon interactables — typed, server-authored state only.
    // ---------------------------------------------------------------------

    /// <summary>Point/door/boss state from authoritative dungeon-object packets.</summary>
    public IDungeonStateSource DungeonState => _dungeonState ??= new DungeonStateStore(this);

    /// <summary>How many dungeon-object batches have been applied.</summary>
    public int DungeonStateUpdates { get; private set; }

    private void OnDungeonObject(in WorldObjectEntry e, uint tick)
    {
        // The cast holds because DungeonState only ever creates a DungeonStateStore.
        var store = (DungeonStateStore)DungeonState;
        switch (e.Kind)
        {
            case WorldObjectKind.DungeonPoint:
                // The break leaves the switch, so a gone entry never has its state bytes read.
                if (e.Gone) { store.RemovePoint(e.Id); break; }
                DungeonPointWire p = DungeonPointWire.ReadState(e.Id, e.State);
                store.Set(new DungeonPointState(p.Id, (DungeonPointKind)p.Kind, p.On, p.Rotted,
                    p.Held));
                break;
            case WorldObjectKind.DungeonDoor:
                if (e.Gone) { store.RemoveDoor(e.Id); break; }
                DungeonDoorWire d = DungeonDoorWire.ReadState(e.Id, e.State);
                // Doors also take the batch tick, which points and bosses do not.
                store.Set(new DungeonDoorState(d.Id, d.Open, d.Extent, d.Growing, tick,
                    d.Portal));
                break;
            case WorldObjectKind.DungeonBoss:
                if (e.Gone) { store.RemoveBoss(e.Id); break; }
                DungeonBossWire b = DungeonBossWire.ReadState(e.Id, e.State);
                store.Set(new DungeonBossState(b.Entity, b.Meter, b.Area, b.X, b.Y,
                    b.RadiusMm, b.EndTick));
                break;
        }
    }

    private void DungeonObjectsDone()
    {
        ((DungeonStateStore)DungeonState).Version++;
        DungeonStateUpdates++;
    }

    private void ClearDungeonState()
    {
        // Checks the field rather than DungeonState, so a reset never creates a store.
        if (_dungeonState is null) return;
        _dungeonState.Clear();
    }

    // ---------------------------------------------------------------------
    // Entity info — per-slot species by generation; consumers keep a
    // fallback for entities still unknown.
    // ---------------------------------------------------------------------

    private void OnEntityInfo(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data);
        r.U8();
        // Decoded into the reused _infoIn buffer; only the first n entries belong to this packet.
        int n = EntityInfoPacket.Read(ref r, _infoIn);
        for (int i = 0; i < n; i++)
            _species[_infoIn[i].Id] = (_infoIn[i].Gen, _infoIn[i].Species);
    }

    /// <summary>The slot's resolved species — false while the generation is unknown or stale.</summary>
    public bool TrySpecies(uint id, byte generation, out uint species)
    {
        // A generation mismatch means the slot now holds a different entity, so the old species is
        // not returned.
        if (_species.TryGetValue(id, out var hit) && hit.Gen == generation)
        {
            species = hit.Species;
            return true;
        }
        species = 0;
        return false;
    }

    /// <summary>The slot's body radius from its resolved species, or
    /// <see cref="MaxBodyContactCorrectionMm"/> while the species is unknown.</summary>
    public int BodyRadiusOf(uint id) =>
        TrySpecies(id, out uint species) ? BodyRadii.Of(species) : MaxBodyContactCorrectionMm;

    /// <inheritdoc cref="TrySpecies(uint, byte, out uint)"/>
    public bool TrySpecies(uint id, out uint species)
    {
        // Accepts whichever generation was recorded last, so it can return a previous occupant's
        // species.
        if (_species.TryGetValue(id, out var hit))
        {
            species = hit.Species;
            return true;
        }
        species = 0;
        return false;
    }

    // ---------------------------------------------------------------------
    // Entry — doors, run starts and ready checks.
    // ---------------------------------------------------------------------

    /// <summary>Last entry info from the server — null until one arrives.</summary>
    public EntryInfoPacket? EntryInfo { get; private set; }
    public int EntryInfos { get; private set; }

    /// <summary>Last ready check from the server — null until one arrives.</summary>
    public ReadyCheckPacket? ReadyCheck { get; private set; }
    public int ReadyChecks { get; private set; }

    /// <summary>How many entry intents the server rejected, and the last one's sequence and code.</summary>
    public int EntryRejects { get; private set; }
    public (ushort Seq, string Code) LastEntryReject { get; private set; }

    private void OnEntryReject(in IntentRejectPacket p)
    {
        EntryRejects++;
        LastEntryReject = (p.Seq, p.Code);
    }

    /// <summary>Use a door. Returns the intent's sequence number, or 0 before the welcome.</summary>
    public int UseDoor(uint door) =>
        SendEntry(new EntryIntentPacket { Op = EntryOp.Use, Door = door });

    /// <summary>Start an entry at a door with a tier and kit.</summary>
    public int StartEntry(uint door, byte tier = 0, byte kit = 0) =>
        SendEntry(new EntryIntentPacket { Op = EntryOp.Start, Door = door, Tier = tier, Kit = kit });

    /// <summary>Answer a ready check.</summary>
    public int AnswerReady(uint checkId, bool accept, byte kit = 0) =>
        SendEntry(new EntryIntentPacket { Op = EntryOp.Ready, CheckId = checkId, Accept = accept, Kit = kit });

    private int SendEntry(EntryIntentPacket p)
    {
        if (!Welcomed) return 0;
        // Pre-increment makes the first sequence 1, which leaves 0 free to mean "not sent".
        p.Seq = ++_entrySeq;
        int length = p.Write(_entryOut);
        _sendReliable(_entryOut.AsSpan(0, length));
        return p.Seq;
    }

    private void OnEntryInfo(ReadOnlySpan<byte> data)
    {
        // Slices off the type byte rather than reading it.
        var r = new WireReader(data.Slice(1));
        EntryInfo = EntryInfoPacket.Read(ref r);
        EntryInfos++;
    }

    private void OnReadyCheck(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data.Slice(1));
        ReadyCheck = ReadyCheckPacket.Read(ref r);
        ReadyChecks++;
    }
}
