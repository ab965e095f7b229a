/*
 * Handles the client's outbound chunked reports, revive and respawn state, rune casting and rune
 * intents, the run shop, the skill work meter and swing prediction, snapshot intake, remote entity
 * sampling, monster strike geometry, stats, surface strips and talents. Snapshots are the main
 * inbound path: OnSnapshot widens and records sequence numbers, decodes deltas against a stored
 * baseline into _snap, and, for the newest snapshot only, feeds the own-state block into rise
 * state, coins, RTT, reconciliation and arrows. TrySample and TryLatest read entity states back
 * out of _snap and fall back to held entities when it has none. Revive, rune, swing and talent
 * requests do not send anything themselves; they only record a pending action or buffer a cast.
 * Reports, respawns and shop, rune and talent intents are sent directly over the reliable sender.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Obririx.Net;
using Obririx.Net.Action;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

public sealed partial class GameClient {

    /// <summary>
    /// True while report chunks remain queued; PumpReport clears _reportParts after the last chunk
    /// goes out.
    /// </summary>
    public bool ReportSending => _reportParts != null;

    /// <summary>
    /// Next chunk index and total chunk count; once sending ends the total reads 0, so a finished
    /// three-chunk report shows (3, 0).
    /// </summary>
    public (int, int) ReportProgress => (_reportNext, _reportParts?.Count ?? 0);

    public int ReportsAnswered { get; private set; }

    public ReportResult LastReportResult { get; private set; }

    public event Action<ushort, ReportResult>? ReportAnswered;

    /// <summary>
    /// Only one report can be in flight at a time, so this returns null while one is sending.
    /// Setting the due time to long.MinValue makes the next PumpReport send the first chunk at
    /// once. The id is pre-incremented, so the first report gets 1, and the ushort wraps to 0 after
    /// 65535.
    /// </summary>
    public ushort? SendReport(ReportBody body) {
        if (!Welcomed || _reportParts != null) return null;
        _reportParts = ReportChunkPacket.Split(body.Encode());
        _reportNext = 0;
        _reportDueMs = long.MinValue;
        return ++_reportId;
    }

    private void PumpReport(long nowMs) {
        // At most one chunk is sent per call, and the next one is due 250 ms later: three chunks
        // pumped from 1000 ms go out at 1000, 1250 and 1500.
        if (_reportParts == null || nowMs < _reportDueMs) return;
        ReadOnlySpan<byte> part = _reportParts[_reportNext].Span;
        // The chunk index and chunk count travel as single bytes beside the report id.
        int length = ReportChunkPacket.Write(_reportOut, _reportId, (byte)_reportNext, (byte)_reportParts.Count, part);
        (SendBulk ?? _sendReliable)(_reportOut.AsSpan(0, length));
        _reportDueMs = nowMs + 250;
        // Dropping the parts list after the last chunk ends sending and lets SendReport accept a
        // new report.
        if (++_reportNext == _reportParts.Count) _reportParts = null;
    }

    private void OnReportResult(ReadOnlySpan<byte> data) {
        var reader = new WireReader(data);
        // Discards the first byte before the result body is read.
        reader.U8();
        var (id, result) = ReportResultPacket.Read(ref reader);
        // Counts every result that arrives, whether or not its id matches the report sent last.
        ReportsAnswered++;
        LastReportResult = result;
        ReportAnswered?.Invoke(id, result);
    }

    /// <summary>
    /// Records pending action 1 with the current render time as its view; nothing is sent here and
    /// no target is checked.
    /// </summary>
    public bool RequestRevive(long nowMs) {
        if (!Welcomed) return false;
        _pendActionId = 1;
        _pendActionView = RenderTime(nowMs);
        return true;
    }

    /// <summary>
    /// Returns the nearest party member whose latest flags have bit 128 set and who is not a wisp,
    /// measured from the predicted position _now. The start value is one above 1500², so only
    /// members at most 1500 away qualify. Ties keep the member listed first, and uint.MaxValue
    /// means none was found.
    /// </summary>
    public uint ReviveTargetNear() {
        if (!Welcomed || !HasPrediction || OwnDown || PartyId == 0u) return uint.MaxValue;
        uint best = uint.MaxValue;
        long bestDistSq = 2250001L;
        foreach (PartyMember member in PartyMembers) {
            // Skips empty member slots (uint.MaxValue), the player itself, and members without a
            // sample.
            if (member.Entity == uint.MaxValue || member.Entity == Self || !TryLatest(member.Entity, out RemoteSample other, out _)) continue;
            if ((other.Flags & 128) == 0 || IsWisp(member.Entity)) continue;
            long dx = other.X - _now.X;
            long dy = other.Y - _now.Y;
            long distSq = dx * dx + dy * dy;
            if (distSq < bestDistSq) {
                bestDistSq = distSq;
                best = member.Entity;
            }
        }
        return best;
    }

    /// <summary>
    /// Used while the player is down and not a wisp: picks the nearest party member whose latest
    /// flags lack bit 128, the reverse of the test in ReviveTargetNear. Distance is measured from
    /// the player's own latest sample, not from the prediction. Equal distances go to the lower
    /// entity id, so the result does not depend on list order.
    /// </summary>
    public uint ReviverForOwn() {
        if (!Welcomed || !OwnDown || OwnWisp || PartyId == 0u || !TryLatest(Self, out RemoteSample own, out _)) return uint.MaxValue;
        uint best = uint.MaxValue;
        long bestDistSq = NoEnd;
        foreach (PartyMember member in PartyMembers) {
            if (member.Entity == uint.MaxValue || member.Entity == Self || !TryLatest(member.Entity, out RemoteSample other, out _)) continue;
            if ((other.Flags & 128) != 0) continue;
            long dx = other.X - own.X;
            long dy = other.Y - own.Y;
            long distSq = dx * dx + dy * dy;
            if (distSq < bestDistSq || distSq == bestDistSq && member.Entity < best) {
                bestDistSq = distSq;
                best = member.Entity;
            }
        }
        return best;
    }

    /// <summary>
    /// Reads bit 16 of Flags2 on the player's own latest sample.
    /// </summary>
    public bool OwnReviveChannel => Welcomed && TryLatest(Self, out RemoteSample own, out _) && (own.Flags2 & 16) != 0;

    public bool OwnDown { get; private set; }

    public bool CanRise { get; private set; }

    /// <summary>
    /// Returns -1 when the player is not down, 0 once rising is allowed, and otherwise the server's
    /// remaining time counted down from when it arrived, floored at 1. With 3000 ms left at 10000,
    /// a call at 11200 gives 1800, and a call at 14000 gives 1 rather than 0 until CanRise is set.
    /// </summary>
    public int OwnRiseInMs(long nowMs) =>
        OwnRiseMsLeft < 0 ? -1
        : CanRise ? 0
        : (int)Math.Max(1L, OwnRiseMsLeft - Math.Max(0L, nowMs - _riseMsAt));

    /// <summary>
    /// Unlike RequestRevive, this sends at once over the reliable channel.
    /// </summary>
    public bool SendRespawnRequest() {
        if (!Welcomed) return false;
        int length = RespawnRequestPacket.Write(_riseOut);
        _sendReliable(_riseOut.AsSpan(0, length));
        return true;
    }

    /// <summary>
    /// Runs on the own-state block of each newest snapshot and stamps _riseMsAt so OwnRiseInMs can
    /// count down between snapshots.
    /// </summary>
    private void OnOwnRise(in OwnState own, long nowMs) {
        OwnDown = (own.Flags & 4) != 0;
        CanRise = (own.Flags & 32) != 0;
        OwnRiseMsLeft = OwnDown ? own.RiseMsLeft : -1;
        _riseMsAt = nowMs;
    }

    /// <summary>
    /// Loads the shipped rune book on first read unless one was supplied through init.
    /// </summary>
    public RuneBook RuneDefs {
        get => _runeBook ??= ShippedRunes();
        init => _runeBook = value;
    }

    private static RuneBook ShippedRunes() {
        try {
            return new RuneBook(HgContent.Shipped.All<RuneDef>("runes"));
        } catch (Exception e) when (e is IOException or FormatException or InvalidOperationException) {
            return RuneBook.Empty;
        }
    }

    public RuneState PredictedRunes => _rune;

    public int RuneEventCount { get; private set; }

    public int RuneRejects => _runeIntent.Rejects;

    public (ushort, string) LastRuneReject => _runeIntent.LastReject;

    /// <summary>
    /// Accepts sockets 0 to 2 only and buffers cast action 5, the same action id that ApplyRune
    /// handles.
    /// </summary>
    public bool RequestRune(int socket, int aimX = 0, int aimY = 0) {
        if (!Welcomed || socket < 0 || socket >= 3) return false;
        BufferCast(5, socket, aimX, aimY);
        return true;
    }

    /// <summary>
    /// Returns 0 before the welcome; otherwise it returns whatever _runeIntent.Send gives back for
    /// the sequenced packet.
    /// </summary>
    public ushort SendRuneIntent(RuneOp op, ItemSlot weapon, byte socket, byte bagSlot) {
        if (!Welcomed) return 0;
        return _runeIntent.Send(new RuneIntentPacket {
            Seq = _runeIntent.Next(), Op = op, Weapon = (byte)weapon, Socket = socket, BagSlot = bagSlot,
        }, _sendReliable);
    }

    private void OnRuneCast(ReadOnlySpan<byte> data) {
        RuneCastPacket cast = Packet.Read<RuneCastPacket>(data);
        RuneEventCount++;
        // Keeps only the latest 64 cast events by dropping the oldest one, while RuneEventCount
        // keeps the running total.
        if (RuneEvents.Count == 64) RuneEvents.RemoveAt(0);
        RuneEvents.Add(cast);
        NoteTalentCast(in cast);
    }

    /// <summary>
    /// Turns relative ready ticks into absolute ticks from nextTick: a nextTick of 500 and
    /// RuneReadyTicks0 of 20 give ReadyAt0 520.
    /// </summary>
    private static RuneState RunesFromOwn(in OwnState o, long nextTick) => new RuneState {
        Focus = o.Focus,
        ReadyAt0 = nextTick + o.RuneReadyTicks0,
        ReadyAt1 = nextTick + o.RuneReadyTicks1,
        ReadyAt2 = nextTick + o.RuneReadyTicks2,
    };

    /// <summary>
    /// Applies a buffered rune cast (action 5) during prediction, and returns false when the entry
    /// is not one or it is refused. The rune definition comes from the socket of the gear slot of
    /// the current weapon. The refusal check is told whether a dodge is still active at this tick.
    /// When the rune starts, a dash also starts with the cast's aim direction and length, and with
    /// the current facing.
    /// </summary>
    private bool ApplyRune(in MotionState s, ref ActionState a, ref RuneState r, in InputEntry e, long tick) {
        if (e.ActionId != 5 || !HasGear) return false;
        int socket = e.ActionArg;
        if (socket >= 3) return false;
        RuneDef def = RuneDefs.Of(OwnGear[(int)RuneRules.WeaponSlot(a.Weapon)].Rune(socket));
        if (PlayerActions.RuneRefusal(ref a, ref r, tick, socket, def, s.DodgeUntil > tick) is not null) return false;
        PlayerActions.StartRune(ref a, ref r, tick, socket, def);
        PlayerActions.StartDash(ref a, tick, def,
            CastAim.Toward((int)e.ActionAimX, (int)e.ActionAimY),
            CastAim.LengthOf((int)e.ActionAimX, (int)e.ActionAimY),
            s.Facing);
        return true;
    }

    public RunCampPacket? RunCamp { get; private set; }

    public int RunShopRejects => _runShopIntent.Rejects;

    public (ushort, string) LastRunShopReject => _runShopIntent.LastReject;

    /// <summary>
    /// A slot of 255 is the default when no target slot is given.
    /// </summary>
    public ushort BuyModifier(byte offer, byte slot = 255) => SendRunShop(RunShopOp.Buy, offer, slot, 0u);

    public ushort RerollOffers() => SendRunShop(RunShopOp.Reroll, 0, 0, 0u);

    public ushort ChipIn(byte pot, uint embers) => SendRunShop(RunShopOp.ChipIn, pot, 0, embers);

    /// <summary>
    /// Returns 0 before the welcome; otherwise it returns the value from the shop intent's Send.
    /// </summary>
    private ushort SendRunShop(RunShopOp op, byte index, byte slot, uint embers) {
        if (!Welcomed) return 0;
        var packet = new RunShopPacket { Seq = _runShopIntent.Next(), Op = op, Index = index, Slot = slot, Embers = embers };
        return _runShopIntent.Send(packet, _sendReliable);
    }

    /// <summary>
    /// Drains the queue: returns a copy and then clears it, so each effect is handed out once.
    /// </summary>
    public IReadOnlyList<ModifierFxPacket> TakeModifierFx() {
        ModifierFxPacket[] taken = _modifierFx.ToArray();
        _modifierFx.Clear();
        return taken;
    }

    private void OnRunCamp(ReadOnlySpan<byte> data) => RunCamp = Packet.Read<RunCampPacket>(data);

    private void OnModifierFx(ReadOnlySpan<byte> data) {
        ModifierFxPacket fx = Packet.Read<ModifierFxPacket>(data);
        // Caps the queue at 64 entries by dropping the oldest effect.
        if (_modifierFx.Count >= 64) _modifierFx.RemoveAt(0);
        _modifierFx.Add(fx);
    }

    public WorkMeterPacket? WorkMeter { get; private set; }

    public SwingResultPacket? LastSwing { get; private set; }

    public SwingGrade? PredictedSwing { get; private set; }

    public long SkillsReceived { get; private set; }

    /// <summary>
    /// Meter phases and cycles use the estimated server time, so they line up with the meter's
    /// server-side StartMs.
    /// </summary>
    public long MeterClock(long nowMs) => ServerTimeEstimate(nowMs);

    /// <summary>
    /// Returns -1 when there is no meter or the meter is not running.
    /// </summary>
    public int MeterPhaseMs(long nowMs) =>
        WorkMeter is { Running: true } meter ? SwingMeter.PhaseMs((long)meter.StartMs, MeterClock(nowMs)) : -1;

    /// <summary>
    /// Allows at most one swing per meter cycle: the cycle at the current server time must be above
    /// the last cycle swung in. It records pending action 8 with argument 0 and the server clock as
    /// its view, and grades the swing locally. LastSwing later holds the server's own result.
    /// </summary>
    public SwingGrade? RequestSwing(long nowMs) {
        if (!Welcomed || WorkMeter is not { Running: true } meter) return null;
        long clock = MeterClock(nowMs);
        long cycle = SwingMeter.CycleOf((long)meter.StartMs, clock);
        if (cycle <= _swingCycle) return null;
        _swingCycle = cycle;
        _pendActionId = 8;
        _pendActionArg = 0;
        _pendActionView = clock;
        PredictedSwing = SwingMeter.Grade((long)meter.StartMs, clock);
        return PredictedSwing;
    }

    /// <summary>
    /// Scans linearly; a skill that is not in the list reads as 0 XP at level 1.
    /// </summary>
    public (int, int) Skill(uint skill) {
        foreach (SkillXpEntry entry in Skills)
            if (entry.Skill == skill) return ((int)entry.Xp, (int)entry.Level);
        return (0, 1);
    }

    /// <summary>
    /// Each work-meter, swing-result and skill-XP packet increments SkillsReceived.
    /// </summary>
    private void OnWorkMeter(ReadOnlySpan<byte> data) {
        SkillsReceived++;
        WorkMeterPacket meter = Packet.Read<WorkMeterPacket>(data);
        WorkMeter = meter;
        // Resetting the cycle lets the first cycle of a new meter take a swing, and a running
        // meter also clears the result of the previous swing.
        _swingCycle = -1;
        if (meter.Running) LastSwing = null;
    }

    private void OnSwingResult(ReadOnlySpan<byte> data) {
        SkillsReceived++;
        LastSwing = Packet.Read<SwingResultPacket>(data);
    }

    private void OnSkillXp(ReadOnlySpan<byte> data) {
        SkillsReceived++;
        SkillXpEntry[] skills = Packet.Read<SkillXpPacket>(data).Skills;
        // LogSkills receives the new list before Skills is replaced.
        LogSkills(skills);
        Skills = skills;
    }

    private void ResetSkills() {
        WorkMeter = null;
        LastSwing = null;
        WorkStep = null;
        _swingCycle = -1;
        ResetFishing();
    }

    public int SnapshotLossPercent => _loss.LossPercent;

    /// <summary>
    /// Handles one snapshot: it is checked against the epoch, its sequence is recorded for loss, it
    /// is decoded against its baseline and stored, and own-player updates follow only for the
    /// newest one.
    /// </summary>
    private void OnSnapshot(ReadOnlySpan<byte> data, long nowMs) {
        SnapshotHeader header = SnapshotDecoder.ReadHeader(data);
        // Snapshots that arrive before the welcome or from another epoch are counted and dropped.
        if (!Welcomed || header.Epoch != Welcome.Epoch) {
            Stats.OtherWorldSnapshots++;
            return;
        }
        // Widens the 16-bit sequence into a long by adding the signed 16-bit difference from the
        // highest one seen. For example, 65534 followed by 1 gives 65537, and 70000 followed by
        // 4460 gives 69996, which is older. _lossSeq only moves forward.
        long seq = _lossSeq < 0 ? header.Seq : _lossSeq + (short)(header.Seq - (ushort)_lossSeq);
        _loss.Add(seq);
        if (seq > _lossSeq) _lossSeq = seq;

        ReadOnlySpan<EntityState> baseline = default;
        // A BaseSeq of 65535 marks a full snapshot; a delta whose baseline is no longer stored
        // cannot be decoded, so it is counted and dropped.
        bool delta = header.BaseSeq != 65535;
        if (delta && !_snap.TryGet(header.BaseSeq, out baseline)) {
            Stats.MissingBaselines++;
            return;
        }
        // Room is the baseline length plus NewEntityRoom, rounded up to a power of two: a sum of
        // 130 reserves 256.
        Span<EntityState> into = _snap.Prepare(header.Seq, (int)BitOperations.RoundUpToPowerOf2((uint)(baseline.Length + NewEntityRoom)));
        // The removed-id buffer grows to twice the baseline length whenever it is too small.
        if (_removed.Length < baseline.Length) _removed = new uint[baseline.Length * 2];
        int count = SnapshotDecoder.Decode(data, baseline, into, _removed, out int ownAt);
        _snap.Commit(header.Seq, count, (long)header.Tick, nowMs, baseline, delta, header.BaseSeq);
        Stats.Snapshots++;

        // Compares 16-bit sequences through a short difference, so the order survives wraparound.
        // Older snapshots are still stored for interpolation but do not advance _latest.
        bool newest = !_haveLatest || (short)(header.Seq - _latest) > 0;
        if (newest) {
            HoldLeftOut(baseline, header.Seq, nowMs);
            _latest = header.Seq;
            _haveLatest = true;
        }
        // Each snapshot adds a clock offset sample: the header tick scaled by SpawnTickLeadMs,
        // minus the local receive time.
        _clock.AddOffsetSample(header.Tick * SpawnTickLeadMs - nowMs);

        // The 65-byte own-state block is only used when it fits in the data and the snapshot is
        // the newest. Arrows are read from the bytes after it.
        if (ownAt + 65 <= data.Length && newest) {
            OwnState own = OwnState.Read(data.Slice(ownAt, 65));
            OnOwnRise(in own, nowMs);
            LogCoins(own.Coins);
            Coins = own.Coins;
            FoodLeft = own.FoodLeft;
            RttSample(in own, nowMs);
            TakeMonsters(header.Seq);
            Reconcile(header.AckInput, in own);
            // The difference goes through ushort and then short, so a wrapped tick still gives a
            // small signed lag.
            InputLagTicks = (short)(ushort)(header.Tick - header.AckInput);
            OnArrows(data[(ownAt + 65)..], header.Tick);
        }
    }

    /// <summary>
    /// Falls back to held entities when the snapshot buffer has nothing for this id at atMs.
    /// </summary>
    public bool TrySample(uint id, long atMs, out RemoteSample sample) {
        Stats.InterpLookups++;
        if (!_snap.TrySample(id, atMs, out InterpolationSample<EntityState> at)) return TryHeld(id, out sample, out _);

        EntityState from = at.From;
        // When FromAfter is set, the from state is returned without movement and without its warp
        // value.
        if (at.FromAfter) {
            sample = SampleOf(id, Quant.Mm(from.Qx), Quant.Mm(from.Qy), in from, at.FromUpdateTick, ActionOf(id, in from));
            return true;
        }
        int x = Quant.Mm(from.Qx);
        int y = Quant.Mm(from.Qy);
        if (at.Starved) Stats.InterpStarved++;
        // Moves only when a later state exists with the same warp value; after a warp change the
        // entity stays at the from position. Kind 2 follows a curve, and every other kind moves in
        // a straight line by elapsed time over the span.
        if (at.HasTo && from.Warp == at.To.Warp) {
            EntityState to = at.To;
            if (from.Kind == 2) {
                Curve(id, in at, atMs, out x, out y);
            } else {
                x = IntGeometry.Lerp(x, Quant.Mm(to.Qx), atMs - at.FromMs, at.ToMs - at.FromMs);
                y = IntGeometry.Lerp(y, Quant.Mm(to.Qy), atMs - at.FromMs, at.ToMs - at.FromMs);
            }
        }
        sample = SampleOf(id, x, y, in from, at.FromUpdateTick, ActionOf(id, in from), from.Warp);
        return true;
    }

    /// <summary>
    /// Builds Catmull-Rom control points. The outer points start as reflections of the segment, so
    /// x1 1000 and x2 1400 give x0 600 and x3 1800. They are replaced by real neighbouring states
    /// when those have the same warp value.
    /// </summary>
    private void Curve(uint id, in InterpolationSample<EntityState> at, long atMs, out int x, out int y) {
        EntityState from = at.From;
        EntityState to = at.To;
        int x1 = Quant.Mm(from.Qx);
        int y1 = Quant.Mm(from.Qy);
        int x2 = Quant.Mm(to.Qx);
        int y2 = Quant.Mm(to.Qy);
        int x0 = 2 * x1 - x2;
        int y0 = 2 * y1 - y2;
        int x3 = 2 * x2 - x1;
        int y3 = 2 * y2 - y1;
        // Sampling 1 ms before the segment finds the previous state; it is used only if it starts
        // strictly earlier.
        if (_snap.TrySample(id, at.FromMs - 1, out InterpolationSample<EntityState> before)
            && !before.FromAfter && before.FromMs < at.FromMs && before.From.Warp == from.Warp) {
            x0 = Quant.Mm(before.From.Qx);
            y0 = Quant.Mm(before.From.Qy);
        }
        if (_snap.TrySample(id, at.ToMs, out InterpolationSample<EntityState> after)
            && after.HasTo && after.To.Warp == to.Warp) {
            x3 = Quant.Mm(after.To.Qx);
            y3 = Quant.Mm(after.To.Qy);
        }
        CatmullRom.At(x0, y0, x1, y1, x2, y2, x3, y3, atMs - at.FromMs, at.ToMs - at.FromMs, out x, out y);
    }

    /// <summary>
    /// Players (kind 1) pack attunement, rhythm and true-window bits into the facing byte, so their
    /// facing is unpacked. Aim is kept for kinds 1 and 2 and zeroed for all others.
    /// </summary>
    private static RemoteSample SampleOf(uint id, int x, int y, in EntityState e, long tick, byte action, byte warp = 0) {
        byte facing = e.Facing;
        DamageType attunement = default;
        if (e.Kind == 1) PlayerFacing.Unpack(e.Facing, out facing, out attunement);
        bool player = e.Kind == 1;
        return new RemoteSample(id, x, y, e.Kind, e.Flags, e.Aux, e.Hp, tick, facing, e.Flags2, e.TargetId, action, e.Work, warp) {
            Attunement = attunement,
            Rhythm = player ? PlayerFacing.Rhythm(e.Facing) : 0,
            TrueWindow = player && PlayerFacing.InTrueWindow(e.Facing),
            Aim = player || e.Kind == 2 ? e.Aim : (byte)0,
        };
    }

    /// <summary>
    /// Uses the newest stored state without interpolation, and falls back to held entities.
    /// </summary>
    public bool TryLatest(uint id, out RemoteSample sample, out long receivedMs) {
        if (!_snap.TryLatest(id, out EntityState state, out long tick, out receivedMs)) return TryHeld(id, out sample, out receivedMs);
        sample = SampleOf(id, Quant.Mm(state.Qx), Quant.Mm(state.Qy), in state, tick, ActionOf(id, in state));
        return true;
    }

    /// <summary>
    /// Throws on a null list. Leaves it empty when there is no newest snapshot or it is no longer
    /// stored; otherwise it fills in that snapshot's ids followed by the held ids.
    /// </summary>
    public void NewestIds(List<uint> into) {
        ArgumentNullException.ThrowIfNull(into);
        into.Clear();
        if (!_haveLatest || !_snap.TryGet(_latest, out ReadOnlySpan<EntityState> newest)) return;
        for (int i = 0; i < newest.Length; i++) into.Add(newest[i].Id);
        AddHeld(into);
    }

    /// <summary>
    /// Aux carries the low byte of a tick ahead of the sample tick. Tick 1000 has low byte 232, so
    /// Aux 240 gives 1008 and Aux 10 gives 1034.
    /// </summary>
    public static long StrikeTick(in RemoteSample s) => s.Tick + (byte)(s.Aux - (byte)s.Tick);

    /// <summary>
    /// Counts backwards instead: tick 1000 with Aux 220 gives 988.
    /// </summary>
    public static long SwingStartTick(in RemoteSample s) => s.Tick - (byte)((byte)s.Tick - s.Aux);

    /// <summary>
    /// For players with Flags2 bit 8 set, the low 16 bits of TargetId give a start tick at or
    /// before the sample tick; every other case returns -1.
    /// </summary>
    public static long ActionStartTick(in RemoteSample s) =>
        s.Kind == 1 && (s.Flags2 & 8) != 0 ? s.Tick - (ushort)((ushort)s.Tick - (ushort)s.TargetId) : -1L;

    public static byte MonsterAction(in RemoteSample s) => s.Action;

    /// <summary>
    /// Only monsters (kind 2) carry an attack code, in Flags from bit 3 up. A code of 0 or an
    /// unknown species gives 0.
    /// </summary>
    private byte ActionOf(uint id, in EntityState e) {
        if (e.Kind != 2) return 0;
        byte attack = (byte)(e.Flags >> 3);
        if (attack == 0 || !TrySpecies(id, e.Gen, out uint species)) return 0;
        return MonsterAttacks.FromWire(species, attack);
    }

    /// <summary>
    /// Returns false for an unknown attack, one with zero damage, or a taproot special. A charge
    /// starts from the monster's position, can be cut short by the zone, and lasts at least
    /// ceil(travel / 500) ticks: a travel of 1800 gives 4. An attack with travel is carried toward
    /// the target. Any other attack uses the area argument from Flags2 &gt;&gt; 4 and is shaped by
    /// the body contact radius.
    /// </summary>
    public static bool TryLiveStrike(in RemoteSample s, int targetX, int targetY, int bodyRadiusMm, out MonsterStrikeMessage strike, ZoneData? zone = null, bool charge = false) {
        strike = default;
        if (MonsterAttacks.Of((AttackId)MonsterAction(in s)) is not { } attack
            || attack.DamagePercent == 0
            || MonsterAttacks.IsTaprootSpecial(in attack)) return false;

        if (charge || attack.Def == "tardale:tar_sow_charge") {
            MonsterAttacks.Area(in attack, s.X, s.Y, s.Facing, 0, out _, out _, out int endX, out int endY, out _);
            if (zone != null) MonsterAttacks.ChargeStop(zone, ReadOnlySpan<int>.Empty, s.X, s.Y, s.Facing, ref endX, ref endY);
            long travelX = endX - s.X;
            long travelY = endY - s.Y;
            long travel = IntGeometry.ISqrt(travelX * travelX + travelY * travelY);
            int activeTicks = (int)Math.Max((long)attack.ActiveTicks, (travel + 500 - 1) / 500);
            var area = new StrikeArea(attack.Shape, s.X, s.Y, endX, endY, attack.RadiusMm);
            MonsterStrikeMessage message = StrikeWindow.Strike(in attack, in area, 1);
            strike = message with { ActiveTicks = activeTicks, TravelX = (int)travelX, TravelY = (int)travelY };
            return true;
        }
        if (attack.TravelMm > 0) {
            StrikeArea carried = MonsterAttacks.CarriedArea(in attack, s.X, s.Y, s.Facing,
                MonsterAttacks.TravelFor(in attack, targetX - s.X, targetY - s.Y), out int carryX, out int carryY);
            MonsterStrikeMessage message = StrikeWindow.Strike(in attack, in carried, 1);
            strike = message with { TravelX = carryX, TravelY = carryY };
            return true;
        }
        {
            MonsterAttacks.Area(in attack, s.X, s.Y, s.Facing, s.Flags2 >> 4, out int ax, out int ay, out int bx, out int by, out int radius);
            var area = new StrikeArea(attack.Shape, ax, ay, bx, by, radius);
            MonsterStrikeMessage message = StrikeWindow.Strike(in attack, in area, 1);
            strike = StrikeWindow.FromBody(in message, s.X, s.Y, BodyBlock.Contact(bodyRadiusMm));
            return true;
        }
    }

    /// <summary>
    /// The ground area the sample's monster attack covers, placed by the host's own area function at
    /// the sample's stance; a charge from its start, cut short by <paramref name="zone"/> when one is
    /// given. False for an attack this client cannot name.
    /// </summary>
    public static bool TryStrikeArea(in RemoteSample sample, out StrikeShape shape, out int x0, out int y0,
        out int x1, out int y1, out int radius, ZoneData? zone = null) {
        (shape, x0, y0, x1, y1, radius) = (default, 0, 0, 0, 0, 0);
        // Unlike TryLiveStrike, this keeps attacks with zero damage and taproot specials; a charge
        // passes 0 instead of Flags2 >> 4.
        if (MonsterAttacks.Of((AttackId)MonsterAction(in sample)) is not { } attack) return false;
        bool charge = attack.Def == "tardale:tar_sow_charge";
        MonsterAttacks.Area(in attack, sample.X, sample.Y, sample.Facing, charge ? 0 : sample.Flags2 >> 4,
            out x0, out y0, out x1, out y1, out radius);
        if (charge && zone != null)
            MonsterAttacks.ChargeStop(zone, ReadOnlySpan<int>.Empty, sample.X, sample.Y, sample.Facing, ref x1, ref y1);
        shape = attack.Shape;
        return true;
    }

    /// <summary>
    /// A positive override wins; otherwise the attack's telegraph is used, or 0 when the attack is
    /// unknown.
    /// </summary>
    public static int TelegraphTicks(in RemoteSample s, int overrideTicks) {
        if (overrideTicks > 0) return overrideTicks;
        return MonsterAttacks.Of((AttackId)MonsterAction(in s)) is { } attack ? attack.TelegraphTicks : 0;
    }

    public StatsPacket OwnStats { get; private set; }

    public bool HasStats { get; private set; }

    public int StatsUpdates { get; private set; }

    /// <summary>
    /// Clamps the unsigned stat to int.MaxValue, and reads 0 until stats arrive.
    /// </summary>
    public int StaminaCap => HasStats ? (int)Math.Min(OwnStats.StaminaMax, (uint)int.MaxValue) : 0;

    public int StaminaRegen => HasStats ? (int)Math.Min(OwnStats.StaminaPerSecond, (uint)int.MaxValue) : 0;

    /// <summary>
    /// Each stats packet also pushes the stamina cap and regen into _act.
    /// </summary>
    private void OnStats(ReadOnlySpan<byte> data) {
        var reader = new WireReader(data);
        reader.U8();
        StatsPacket stats = StatsPacket.Read(ref reader);
        LogStats(in stats);
        OwnStats = stats;
        HasStats = true;
        StatsUpdates++;
        _act.StaminaMax = StaminaCap;
        _act.StaminaPerSecond = StaminaRegen;
    }

    public int SurfaceUpdates { get; private set; }

    public int SurfaceStripCount => _surfaceStrips.Count;

    public IReadOnlyCollection<SurfaceStripWire> SurfaceStrips => _surfaceStrips.Values;

    public byte SurfaceCodeAt(int x, int y) {
        // Coordinates outside 0 to 2,047,999 read as 0; negative values become large unsigned
        // numbers and fail the same check.
        if (_surfaceStrips.Count == 0 || (uint)x >= 2048000u || (uint)y >= 2048000u) return 0;
        return _surfaceStrips.TryGetValue(SurfaceStripWire.IdAt(x, y, out int cell), out SurfaceStripWire strip)
            ? strip.CodeAt(cell)
            : (byte)0;
    }

    /// <summary>
    /// The surface type is the low 3 bits of the code.
    /// </summary>
    public SurfaceType SurfaceAt(int x, int y) => (SurfaceType)(byte)(SurfaceCodeAt(x, y) & 7);

    /// <summary>
    /// A gone entry removes its strip; any other entry replaces the strip stored under its id.
    /// </summary>
    private void OnSurfaceStrip(in WorldObjectEntry e) {
        if (e.Gone) _surfaceStrips.Remove(e.Id);
        else _surfaceStrips[e.Id] = SurfaceStripWire.ReadState(e.Id, e.State);
    }

    public TalentBook TalentDefs {
        get => _talentBook ??= TalentBook.Shipped();
        init => _talentBook = value;
    }

    public TalentStatePacket? TalentState { get; private set; }

    public long TalentStateAtMs { get; private set; }

    public int TalentStatesReceived { get; private set; }

    public int TalentRejects => _talentIntent.Rejects;

    public (ushort, string) LastTalentReject => _talentIntent.LastReject;

    /// <summary>
    /// The active index picks the slot set; this returns Empty until a talent state arrives.
    /// </summary>
    public TalentSlotState ActiveTalents =>
        TalentState is { } state ? state.Slots[(int)state.Active] : TalentSlotState.Empty;

    /// <summary>
    /// Remaining switch time in ms is the ticks left times SpawnTickLeadMs, minus the time since
    /// the state arrived, floored at 0: 500 ms of ticks with 200 ms elapsed gives 300.
    /// </summary>
    public long SwitchMsLeft(long nowMs) =>
        TalentState is { } state ? Math.Max(0L, state.SwitchTicksLeft * SpawnTickLeadMs - (nowMs - TalentStateAtMs)) : 0L;

    public ushort SendTalentIntent(TalentOp op, byte arg = 0, uint value = 0u, AbilityKind kind = default) {
        if (!Welcomed) return 0;
        return _talentIntent.Send(new TalentIntentPacket {
            Seq = _talentIntent.Next(), Op = op, Arg = arg, Kind = kind, Value = value,
        }, _sendReliable);
    }

    public bool RequestTalentCast(int barSlot, int aimX = 0, int aimY = 0) {
        // The unsigned compare rejects negative slots as well as slots 4 and above.
        if (!Welcomed || (uint)barSlot >= 4u) return false;
        AbilityBinding binding = ActiveTalents.Bar[barSlot];
        if (binding.Kind != AbilityKind.Talent) return false;
        // Only bar slots bound to a talent buffer cast action 10.
        BufferCast(10, barSlot, aimX, aimY);
        return true;
    }
}
