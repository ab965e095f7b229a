/*
 * Handles the client side of talent cooldowns, trades, vendors, village bodies and world-object
 * packets, and holds the nested types used for dungeon state and input prediction. Outgoing trade
 * and vendor intents are refused before the join; otherwise they get a sequence number from their
 * intent tracker and go out through _sendReliable. Incoming world-object packets are decoded
 * twice: the first pass only validates every entry and the second applies them, so a malformed
 * packet throws before any state changes. DungeonStateStore keeps sorted lists that are copied
 * into arrays only when a reader asks after a change. The prediction structs replay one InputEntry
 * per tick against copies of the motion, action and rune state.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Obririx.Net;
using Obririx.Net.Action;
using Obririx.Sim.Kernel;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;
using Calrivan.World.Village;

namespace Calrivan.ClientCore;

public sealed partial class GameClient
{
    /// Remaining (ms, total-ms) of a talent's rune cooldown right now -- (0,0) when unknown.
    public (long Left, long Total) TalentCooldown(uint node, long nowMs)
    {
        // Returns (0,0) when the node has no definition, the definition has no rune, or no own
        // cast of that rune has been seen. The total is the rune's cooldown in ticks times
        // SpawnTickLeadMs.
        var def = TalentDefs.Node(node);
        var rune = def is { } d ? TalentDefs.CastOf(d.Item1) : null;
        if (rune is null || !_talentCastAt.TryGetValue(rune.Hash, out var at)) return (0, 0);
        long total = rune.CooldownTicks * SpawnTickLeadMs;
        // The elapsed time subtracts as uint and is then cast to int, so it stays correct across a
        // uint wrap. Example: total 3000, estimate 10500, cast at 10000 gives elapsed 500 and left
        // 2500.
        long left = total - unchecked((int)((uint)ServerTimeEstimate(nowMs) - at));
        // A cast older than the cooldown gives a negative left, which becomes 0. A cast time ahead
        // of the estimate gives a negative elapsed, so left exceeds total and is clamped to total.
        return (Math.Clamp(left, 0, total), total);
    }

    /// <summary>
    /// Keeps only the latest talent state, together with the local time it arrived and a running
    /// count of receipts.
    /// </summary>
    private void OnTalentState(ReadOnlySpan<byte> data, long nowMs)
    {
        TalentState = Packet.Read<TalentStatePacket>(data);
        TalentStateAtMs = nowMs;
        TalentStatesReceived++;
    }

    private void NoteTalentCast(in RuneCastPacket p)
    {
        // Records a time only for real casts by the local player whose socket is 255. The key is
        // p.Rune, which TalentCooldown looks up through rune.Hash, and a later cast of the same
        // rune overwrites the earlier time.
        if (p.Kind == RuneCastPacket.KindCast && p.Socket == 255 && p.Caster == Self) _talentCastAt[p.Rune] = p.AtMs;
    }

    /// Send one test-hook packet. False before the join.
    public bool SendTestHook(byte op, short dx = 0, short dy = 0, uint species = 0)
    {
        if (!Welcomed) return false;
        // _testHookOut is a reused buffer, so only its first n bytes, as written by
        // TestHookPacket.Write, are sent.
        int n = TestHookPacket.Write(_testHookOut, op, dx, dy, species);
        _sendReliable(_testHookOut.AsSpan(0, n));
        return true;
    }

    public TradeStatePacket? Trade { get; private set; }
    /// The end reason of the last trade that closed.
    public TradeEndWire LastTradeEnd { get; private set; }
    public int TradeAccepts { get; private set; }
    public int TradeRejects => _tradeIntent.Rejects;
    public (ushort Code, string Note) LastTradeReject => _tradeIntent.LastReject;

    /// <summary>
    /// Returns 0 before the join. Otherwise it returns whatever _tradeIntent.Send yields for the
    /// packet.
    /// </summary>
    public ushort SendTradeIntent(TradeOp op, uint entity = 0, bool accept = false, uint coins = 0,
        TradeOfferLine[]? lines = null, ushort revision = 0)
    {
        if (!Welcomed) return 0;
        // A null lines argument becomes an empty array, so the packet never carries null lines.
        TradeIntentPacket p = new()
        {
            Seq = _tradeIntent.Next(), Op = op, Entity = entity, Accept = accept,
            Coins = coins, Lines = lines ?? [], Revision = revision,
        };
        return _tradeIntent.Send(p, _sendReliable);
    }

    private void OnTradeState(ReadOnlySpan<byte> data)
    {
        TradeStatePacket p = Packet.Read<TradeStatePacket>(data);
        // Logging happens before the stage check, so the final Ended state is logged as well.
        LogTrade(in p);
        // An Ended state clears the open trade and keeps only its end reason. Any other stage
        // replaces Trade whole.
        if (p.Stage == TradeStageWire.Ended)
        {
            Trade = null;
            LastTradeEnd = p.End;
            return;
        }
        Trade = p;
    }

    private void OnTradeResult(ReadOnlySpan<byte> data)
    {
        TradeResultPacket p = Packet.Read<TradeResultPacket>(data);
        // Each result packet that decodes adds one to TradeAccepts, whatever its content.
        TradeAccepts++;
    }

    /// The local player's coin balance, from the server.
    public uint Coins { get; private set; }

    public VendorOpenPacket? Vendor { get; private set; }
    public int VendorAccepts { get; private set; }
    public int VendorRejects => _vendorIntent.Rejects;
    public (ushort Code, string Note) LastVendorReject => _vendorIntent.LastReject;

    public ushort SendVendorIntent(VendorOp op, uint npc, uint def = 0, ushort count = 0,
        byte slot = 0, long itemId = 0, byte index = 0)
    {
        // Returns 0 before the join, like SendTradeIntent. Here the sequence number comes from the
        // separate _vendorIntent tracker.
        if (!Welcomed) return 0;
        VendorIntentPacket p = new()
        {
            Seq = _vendorIntent.Next(), Op = op, Npc = npc, Def = def,
            Count = count, Slot = slot, ItemId = itemId, Index = index,
        };
        return _vendorIntent.Send(p, _sendReliable);
    }

    private void OnVendorOpen(ReadOnlySpan<byte> data)
    {
        VendorOpenPacket p = Packet.Read<VendorOpenPacket>(data);
        // A packet flagged Closed clears the open vendor rather than being stored.
        Vendor = p.Closed ? null : p;
    }

    private void OnVendorResult(ReadOnlySpan<byte> data)
    {
        Packet.Read<VendorResultPacket>(data);
        // Each vendor result that decodes adds one to VendorAccepts.
        VendorAccepts++;
    }

    /// The zone's village layout; the villager bodies are placed from it locally.
    public VillageData? Village { get; set; }

    /// Adds the local villager bodies of the current village. None inside an instance,
    /// before the join, or while no village layout is known.
    private int AddVillagers(long tick, int x, int y, Span<int> dest, int n)
    {
        // In these cases n comes back unchanged, meaning no bodies were added to dest.
        if (InInstance || !Welcomed || Village is null) return n;
        // The (zone, village, bodies) tuple is rebuilt only when either reference changes. A new
        // VillageData object with identical content still triggers a rebuild.
        if (!ReferenceEquals(_villagers.Item1, _zone) || !ReferenceEquals(_villagers.Item2, Village)) _villagers = (_zone, Village, VillageBodies.In(Village, _zone));
        // VillageBodies.In may give null, and then nothing is added. Otherwise AddBodies appends
        // after the first n entries of dest and returns the new count. Welcome is non-null here
        // because Welcomed was checked above.
        return _villagers.Item3 is null ? n
            : _villagers.Item3.AddBodies(tick, (int)Welcome!.DayCycleMs, (int)Welcome.DayOffsetMs, x, y, 2610, dest, n);
    }

    /// Count of world-object packets applied.
    public int WorldObjectUpdates { get; private set; }

    private void OnWorldObjects(ReadOnlySpan<byte> data)
    {
        // This validation pass runs Check on every entry and changes nothing. The second pass
        // applies the entries only after the whole packet has decoded.
        Apply(data, false);
        Apply(data, true);
        WorldObjectUpdates++;
    }

    private void Apply(ReadOnlySpan<byte> data, bool apply)
    {
        // Reading starts after the first byte of data.
        WireReader r = new(data[1..]);
        (uint count, int total) = WorldObjectsPacket.ReadHeader(ref r);
        // The flags collect changes across all entries, so each counter and DungeonObjectsDone run
        // at most once per packet.
        bool classChanged = false;
        bool dungeonChanged = false;
        bool surfaceChanged = false;
        for (int i = 0; i < total; i++)
        {
            WorldObjectEntry e = WorldObjectsPacket.ReadEntry(ref r);
            // In the validation pass each entry is only checked and never applied.
            if (!apply) { Check(e); continue; }
            if (e.Kind == WorldObjectKind.Hazard)
            {
                OnHazard(e);
                classChanged = true;
                continue;
            }
            if (e.Kind == WorldObjectKind.Cow)
            {
                OnCow(e);
                continue;
            }
            if (e.Kind == WorldObjectKind.SurfaceStripItem)
            {
                OnSurfaceStrip(e);
                surfaceChanged = true;
                continue;
            }
            // Any kind other than Hazard, Cow or SurfaceStripItem reaches the dungeon handler.
            OnDungeonObject(e, count);
            // Cow entries set no flag, so they bump no counter and do not trigger
            // DungeonObjectsDone.
            dungeonChanged = true;
        }
        WorldObjectsPacket.End(ref r);
        if (classChanged) HazardUpdates++;
        if (surfaceChanged) SurfaceUpdates++;
        if (dungeonChanged) DungeonObjectsDone();
    }

    /// Decodes an entry without applying it, so a malformed packet throws before any state changes.
    private static void Check(in WorldObjectEntry e)
    {
        // Gone entries are not decoded, so their kind is not checked either.
        if (e.Gone) return;
        switch (e.Kind)
        {
            // Each read discards its result. It exists only so that malformed state throws.
            case WorldObjectKind.Hazard: _ = HazardWire.ReadState(e.Id, e.State).Id; break;
            case WorldObjectKind.DungeonPoint: _ = DungeonPointWire.ReadState(e.Id, e.State).Id; break;
            case WorldObjectKind.DungeonDoor: _ = DungeonDoorWire.ReadState(e.Id, e.State).Id; break;
            case WorldObjectKind.DungeonBoss: _ = DungeonBossWire.ReadState(e.Id, e.State).Entity; break;
            case WorldObjectKind.SurfaceStripItem: _ = SurfaceStripWire.ReadState(e.Id, e.State).Id; break;
            case WorldObjectKind.Cow: _ = CowWire.ReadState(e.Id, e.State).Cow; break;
            // An unknown kind on a live entry throws, which aborts the packet before the apply
            // pass.
            default: throw new FormatException("world object kind");
        }
    }

    /// <summary>
    /// Resets hazards, surface strips and dungeon state together.
    /// </summary>
    private void ClearWorldObjects()
    {
        _hazardCount = 0;
        _surfaceStrips.Clear();
        ClearDungeonState();
    }

    private static readonly CombatTuning AimTuning = CombatTuning.Default;
    /// <summary>
    /// ArrowTuning comes from the parameterless constructor rather than Default, so the two need
    /// not hold the same values.
    /// </summary>
    private static readonly CombatTuning ArrowTuning = new();

    /// <summary>
    /// The helpers on this line and the lines below return the time remaining until `until`, and 0
    /// once `at` has reached it.
    /// </summary>
    internal static long BowDraw(long until, long at) => until > at ? until - at : 0;
    /// <summary>
    /// Returns -1 when not drawing. Otherwise it returns the time since DrawStart capped at 255,
    /// for example DrawStart 1000 and at 1400 give 255.
    /// </summary>
    internal static long BowDrawMs(in ActionState s, long at) => s.Drawing ? Math.Min(255L, at - s.DrawStart) : -1;
    internal static long SwordShield(long until, long at) => until > at ? until - at : 0;
    internal static long AxeDraw(long until, long at) => until > at ? until - at : 0;
    internal static long BlockLeft(long until, long at) => until > at ? until - at : 0;

    private sealed class LookCache
    {
        public byte Gen;
        public Appearance Look;
        public WornGear Worn;
        public int NameLen;
        /// <summary>
        /// NameLen gives how many of these 48 bytes hold the name.
        /// </summary>
        public readonly byte[] NameBytes = new byte[48];
    }

    /// <summary>
    /// Each list stays sorted ascending by id (entity for bosses), which IndexById's binary search
    /// relies on. The readers get arrays that are copied from the lists only after a change.
    /// </summary>
    private sealed class DungeonStateStore : IDungeonStateSource
    {
        private readonly GameClient _c;
        private bool _dirty;
        private readonly List<DungeonPointState> _points = [];
        private readonly List<DungeonDoorState> _doors = [];
        private readonly List<DungeonBossState> _bosses = [];
        private DungeonBossState[] _bossArr = [];
        private DungeonPointState[] _pointArr = [];
        private DungeonDoorState[] _doorArr = [];

        public DungeonStateStore(GameClient c) => _c = c;

        /// <summary>
        /// Within this class Version only increments in Clear.
        /// </summary>
        public int Version { get; set; }
        public ReadOnlySpan<DungeonPointState> Points
        {
            // Flushing first means a read after any Set or Remove sees the change. Spans handed
            // out earlier keep pointing at the old arrays.
            get { Flush(); return _pointArr; }
        }

        public ReadOnlySpan<DungeonDoorState> Doors
        {
            get { Flush(); return _doorArr; }
        }

        public ReadOnlySpan<DungeonBossState> Bosses
        {
            get { Flush(); return _bossArr; }
        }

        public bool CarriesBrand(uint entity)
            => _c.Welcomed && _c.TryLatest(entity, out var sample, out _) && (sample.Flags2 & 32) != 0;

        public void Set(DungeonPointState p)
        {
            // A hit replaces the entry in place. A miss inserts at the complement of the result,
            // which keeps the list sorted. A replace also marks the store dirty.
            int i = IndexById(_points, p.Id, static x => x.Id);
            if (i >= 0) _points[i] = p;
            else _points.Insert(~i, p);
            _dirty = true;
        }

        public void Set(DungeonDoorState d)
        {
            int i = IndexById(_doors, d.Id, static x => x.Id);
            if (i >= 0) _doors[i] = d;
            else _doors.Insert(~i, d);
            _dirty = true;
        }

        public void Set(DungeonBossState b)
        {
            int i = IndexById(_bosses, b.Entity, static x => x.Entity);
            if (i >= 0) _bosses[i] = b;
            else _bosses.Insert(~i, b);
            _dirty = true;
        }

        public void RemovePoint(uint id) => Remove(_points, id, static x => x.Id);

        public void RemoveDoor(uint id) => Remove(_doors, id, static x => x.Id);

        public void RemoveBoss(uint entity) => Remove(_bosses, entity, static x => x.Entity);

        private void Remove<T>(List<T> list, uint id, Func<T, uint> key)
        {
            int i = IndexById(list, id, key);
            // Removing an id that is absent is a no-op and leaves the store clean.
            if (i < 0) return;
            list.RemoveAt(i);
            _dirty = true;
        }

        public void Clear()
        {
            // An already empty store returns early, so Version does not move for a no-op clear.
            if (_points.Count == 0 && _doors.Count == 0 && _bosses.Count == 0) return;
            _bosses.Clear();
            _points.Clear();
            _doors.Clear();
            _dirty = true;
            Version++;
        }

        private void Flush()
        {
            if (!_dirty) return;
            // Each flush builds new arrays instead of reusing the old ones, so earlier spans are
            // never changed under their readers.
            _pointArr = [.. _points];
            _doorArr = [.. _doors];
            _bossArr = [.. _bosses];
            _dirty = false;
        }

        /// <summary>
        /// A binary search that returns the index on a hit, or the bitwise complement of the
        /// insertion point on a miss. Example: ids [3,7,9] searched for 8 move lo to 2 and return
        /// ~2; Insert(2, 8) then gives [3,7,8,9].
        /// </summary>
        private static int IndexById<T>(List<T> list, uint id, Func<T, uint> key)
        {
            int lo = 0, hi = list.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                uint cur = key(list[mid]);
                if (cur == id) return mid;
                if (cur < id) lo = mid + 1;
                else hi = mid - 1;
            }
            return ~lo;
        }
    }

    private readonly record struct Held(uint Id, long UntilMs, RemoteSample Sample, long ReceivedMs);

    private struct OwnPrediction
    {
        public MotionState Motion;
        public ActionState Actions;
        public RuneState Runes;
        public byte Events;
        public bool Touched;

        /// <summary>
        /// Touched starts false and is set only by OwnModel.Step after a replayed input.
        /// </summary>
        public OwnPrediction(in MotionState motion, in ActionState actions, in RuneState runes, byte events)
        {
            Touched = false;
            Motion = motion;
            Actions = actions;
            Runes = runes;
            Events = events;
        }
    }

    private readonly struct OwnModel : IPredictionPolicy<OwnPrediction, InputEntry, GameClient>
    {
        public static void Step(GameClient context, ref OwnPrediction state, in InputEntry input, long tick)
        {
            context.Apply(ref state.Motion, ref state.Actions, ref state.Runes, in input, tick);
            // This copies the client's _touched flag as Apply left it for this input.
            state.Touched = context._touched;
        }

        /// <summary>
        /// A prediction matches only if motion, actions and runes all agree at nextTick. Events and
        /// Touched are not compared.
        /// </summary>
        public static bool Matches(in OwnPrediction predicted, in OwnPrediction server, long nextTick)
            => Same(in predicted.Motion, in server.Motion, nextTick) &&
                SameActions(in predicted.Actions, in server.Actions, nextTick) &&
                SameRunes(in predicted.Runes, in server.Runes, nextTick);
    }

    private struct PredictedEntry
    {
        public readonly GameClient Client;
        public readonly long Tick;
        public MotionState Motion;
        public ActionState Actions;
        public RuneState Runes;
        public bool Dodged;
        public int Released;
        public int Charged;
        public int AimX;
        public int AimY;
        public bool Cast;

        /// <summary>
        /// Released starts at -1 and changes only on a plain release in PredictionSteps.Release.
        /// Tick stays fixed for the entry.
        /// </summary>
        public PredictedEntry(GameClient client, in MotionState motion, in ActionState actions, in RuneState runes, long tick)
        {
            Dodged = false;
            Charged = 0;
            AimX = 0;
            AimY = 0;
            Cast = false;
            Client = client;
            Tick = tick;
            Motion = motion;

            Actions = actions;
            Runes = runes;
            Released = -1;
        }
    }

    private readonly struct PredictionSteps : IInputSteps<PredictedEntry>
    {
        public static void Move(ref PredictedEntry c, in InputEntry e)
        {
            // A disallowed move is ignored, so the previous intent and sprint state carry on.
            if (!PlayerMotion.MoveAllowed(e.Vx, e.Vy, e.Sprint)) return;

            c.Motion.IntentVx = e.Vx; c.Motion.IntentVy = e.Vy; c.Motion.Sprint = e.Sprint;
        }

        public static void Dodge(ref PredictedEntry c, in InputEntry e)
        {
            // A dodge needs both the action state and the motion state to allow it, and Dodged
            // records whether it started.
            c.Dodged = PlayerActions.CanDodge(ref c.Actions, c.Tick) && PlayerMotion.CanDodge(ref c.Motion, c.Tick);
            if (c.Dodged) PlayerMotion.StartDodge(ref c.Motion, c.Tick, e.DodgeDx, e.DodgeDy);
        }

        public static void Guard(ref PredictedEntry c, in InputEntry e) => PlayerActions.TryPressGuard(ref c.Actions, c.Tick, c.Client.GuardCooldownTicks, out _);

        public static void GuardHold(ref PredictedEntry c, in InputEntry e, bool held) => PlayerActions.HoldGuard(ref c.Actions, c.Tick, held, c.Client.PerfectGuardTicks);

        public static void Attack(ref PredictedEntry c, in InputEntry e)
        {
            if (PlayerActions.CanAttack(ref c.Actions, c.Tick)) PlayerActions.StartAttack(ref c.Actions, c.Tick, CastAim.Toward(e.AttackAimX, e.AttackAimY));
        }

        public static void Swap(ref PredictedEntry c, in InputEntry e)
        {
            if (PlayerActions.CanSwap(ref c.Actions, c.Tick)) PlayerActions.StartSwap(ref c.Actions, c.Tick);
        }

        /// <summary>
        /// The input aim is always recorded. The release itself happens only on a press while
        /// drawing and not Down, trying staff charge, then sword heavy, then axe overhead, then a
        /// plain release.
        /// </summary>
        public static void Release(ref PredictedEntry c, in InputEntry e, bool pressed)
        {
            c.AimX = e.AimX;
            c.AimY = e.AimY;
            if (pressed && c.Actions.Drawing && !c.Actions.Down)
            {
                var aim = CastAim.Toward(e.AimX, e.AimY);
                if (StaffCharge.Charging(ref c.Actions))
                {
                    c.Charged = StaffCharge.Release(ref c.Actions, c.Tick, c.Runes.Focus, aim);
                    // A full charge (3) costs 10 focus in the prediction. Any charge replaces the
                    // aim with the swing aim's direction for the current facing.
                    if (c.Charged == 3) c.Runes.Focus -= 10;
                    if (c.Charged > 0) c.Actions.SwingAim.Direction(c.Motion.Facing, out c.AimX, out c.AimY);
                }
                else if (SwordHeavy.Holding(ref c.Actions)) SwordHeavy.Release(ref c.Actions, c.Tick, aim);
                else if (AxeOverhead.Holding(ref c.Actions)) AxeOverhead.Release(ref c.Actions, c.Tick, aim);
                else c.Released = PlayerActions.Release(ref c.Actions, c.Tick);
            }
            // With no aim, the facing's octant vector is used. Example: an unpressed release with
            // input aim (0,0) leaves the aim set from Facing.
            if (c.AimX == 0 && c.AimY == 0) IntGeometry.OctantVector(c.Motion.Facing, out c.AimX, out c.AimY);
        }

        public static void Draw(ref PredictedEntry c, in InputEntry e, bool held) { if (held) PlayerActions.TryStartDraw(ref c.Actions, c.Tick); }

        public static void Action(ref PredictedEntry c, in InputEntry e)
        {
            // The rune is applied before eating, and both work on the same action state, so a rune
            // cast can affect what ApplyEat sees.
            c.Cast = c.Client.ApplyRune(in c.Motion, ref c.Actions, ref c.Runes, in e, c.Tick);
            c.Client.ApplyEat(in c.Motion, ref c.Actions, in e, c.Tick);
        }

        /// <summary>
        /// The explicit interface members just forward to the public statics of the same names.
        /// </summary>
        static void IInputSteps<PredictedEntry>.Move(ref PredictedEntry c, in InputEntry e) => Move(ref c, in e);
        static void IInputSteps<PredictedEntry>.Dodge(ref PredictedEntry c, in InputEntry e) => Dodge(ref c, in e);
        static void IInputSteps<PredictedEntry>.Guard(ref PredictedEntry c, in InputEntry e) => Guard(ref c, in e);
        static void IInputSteps<PredictedEntry>.GuardHold(ref PredictedEntry c, in InputEntry e, bool held) => GuardHold(ref c, in e, held);
        static void IInputSteps<PredictedEntry>.Attack(ref PredictedEntry c, in InputEntry e) => Attack(ref c, in e);
        static void IInputSteps<PredictedEntry>.Swap(ref PredictedEntry c, in InputEntry e) => Swap(ref c, in e);
        static void IInputSteps<PredictedEntry>.Release(ref PredictedEntry c, in InputEntry e, bool pressed) => Release(ref c, in e, pressed);
        static void IInputSteps<PredictedEntry>.Draw(ref PredictedEntry c, in InputEntry e, bool held) => Draw(ref c, in e, held);
        static void IInputSteps<PredictedEntry>.Action(ref PredictedEntry c, in InputEntry e) => Action(ref c, in e);
    }

    private readonly struct SnapshotEntry : ISnapshotEntity<EntityState>
    {
        public static uint IdOf(in EntityState entry) => entry.Id;

        /// <summary>
        /// An entity counts as updated in a snapshot only when its Age is 0.
        /// </summary>
        public static bool Updated(in EntityState entry) => entry.Age == 0;
    }

    private struct ArrowTrack
    {
        public ushort Id;
        public int X, Y;
        public long AtMs;
        public short Vx, Vy;
        public long FromMs, SeenMs;
        public bool Ended;
        public int RewindMs;
        public uint Key;
        public bool Burning;
        public int Pierce;
        public long EndMs;
        public int StopX, StopY;
        public bool HasStop;

        public AttackId Attack;
        public int RadiusMm;
    }

    private struct OwnRelease
    {
        public uint Key;
        public long ViewMs;
        public int X, Y, Vx, Vy;
        public bool Matched;

        public int Pierce;
        public int StopX, StopY;
        public AttackId Attack;
        public int RadiusMm;
        public int LeftMm;
    }

    public delegate void PacketSender(ReadOnlySpan<byte> data);

    private struct PendingBolt
    {
        public MovesetDef Set;
        public byte Hit;
        public long PressTick;
        public long DueTick;
        public bool Rolled;
        public long ViewMs;
        public CastAim Aim;
    }

    private struct PendingImpact
    {
        public ArrowImpact Impact;
        public long DueMs;
    }
}
