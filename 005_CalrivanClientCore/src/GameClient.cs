using Obririx.Net;
using Obririx.Net.Action;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;
using Calrivan.World.Village;

namespace Calrivan.ClientCore;

/// <summary>
/// One client session: connected, identified, and stepping a simulation kernel.
/// Owns the move/ack exchange and the held-input resend loop. The terminal reads
/// the state this class holds and supplies its intent. It also owns the clock
/// estimate that decides how much history a packet may assert - without one a late
/// packet can still rewind a body that stood still until it arrives.
/// </summary>
public sealed partial class GameClient
{
    // ───── the simulation ─────

    private readonly ClientConfig _cfg;
    private readonly PacketSender _send;
    private readonly PacketSender _sendReliable;
    /// <summary>The weapon face where the cursor last held: last nonzero, so
    /// releasing the attack does not let a swing fall back to where the player
    /// stood before aiming.</summary>
    private short _swingAimX;
    private short _swingAimY;
    /// <summary>True once a real target sat behind the cursor since the client last
    /// looked: saying so overrides a face set by walking, so a swing lands on the
    /// thing under the cursor when that thing stops moving.</summary>
    private bool _swingTargeted;
    private short _pendAttackAimX;
    private short _pendAttackAimY;
    private uint _pendTargetIndex;
    private byte _pendTargetGen;
    /// <summary>Outbox slot: what the next input packet carries, accumulated until
    /// the send path reads and clears it.</summary>
    private byte _pendActions;
    private sbyte _pendDx;
    private sbyte _pendDy;
    private long _pendDodgeView;
    private long _pendGuardView;
    private long _pendAttackView;
    private long _pendReleaseView;
    private long _pendReleaseFlash;
    private short _pendAimX;
    private short _pendAimY;
    private bool _drawHeld;
    private ZoneData _zone;
    private byte _pendActionArg;
    private byte _pendActionId;
    private long _pendActionView;
    private short _pendCastAimX;
    private short _pendCastAimY;

    private const int MaxImpacts = 16;
    private const long ImpactStaleMs = 2000L;
    private int _impactCount;
    private const long NoEnd = long.MaxValue;
    private const int MaxOwnReleases = 8;
    private int _releaseCount;
    private const long SpawnTickLeadMs = 20L;
    private const int MaxArrowTracks = 64;
    private PendingBolt _bolt;

    public const int PressBufferTicks = 8;
    private long _heldAttackUntil;
    private long _heldRollUntil;
    private long _heldCastUntil;
    private sbyte _heldDx;
    private sbyte _heldDy;
    private byte _heldCastAction;
    private byte _heldCastArg;
    private short _heldCastAimX;
    private short _heldCastAimY;

    public const int MaxChatLines = 200;
    private ushort _chatSeq;
    private readonly ClockSync _clock;
    private int _combatHead;
    private int _combatCount;
    public const int OwnHitHistory = 8;
    private int _ownHitCount;
    private int _ownHitNext;
    private CombatEvent _ownDeath;
    private bool _haveOwnDeath;
    public const int CombatQueueCapacity = 256;
    private const int SnapRing = 32;
    private const int PredRing = 256;

    public const long PartyPositionStaleMs = 3500L;
    private DungeonStateStore _dungeonState;
    public const int NibbleShowMs = 250;
    private FoodBook _foodBook;
    private int _hazardCount;
    public const long HeldMs = 1500L;
    private readonly InputSendSchedule _sched;
    private ushort _entrySeq;
    public const int LeaveGraceMs = 60000;
    public const int BagSlots = 24;
    public const int GearSlots = 9;
    private bool _logCoinsKnown;
    private bool _logStatsKnown;
    public const int MaxPendingLoot = 32;
    public const int ChestPromptReachMm = 2700;
    public const int InviteRangeMm = 10000;
    public const string PartyLockedLine = "You cannot remove anyone while a boss fights or a boss chest is open.";

    private readonly CorrectionSmoother _smooth;
    private byte _events;
    private MotionState _now;
    private ActionState _act;
    private bool _havePred;
    private byte _warpSeq;
    private bool _doorHold;
    private int _prevX;
    private int _prevY;
    private int _monstersN;
    private int _padCandidatesN;
    private int _blockersN;
    private HerdPlan _herds;
    private bool _touched;
    private BodyRadii _radii;
    internal const int MaxContactCorrectionMm = 100;
    internal const int MaxBodyContactCorrectionMm = 400;
    internal const int MaxRollExitContactCorrectionMm = 560;
    private const int MaxPlanBlockers = 16;
    private const int NoRelease = -1;

    private List<ReadOnlyMemory<byte>> _reportParts;
    private int _reportNext;
    private long _reportDueMs;
    private ushort _reportId;
    private long _riseMsAt;
    private RuneState _rune;
    private RuneBook _runeBook;
    public const int MaxRuneEvents = 64;
    public const int MaxModifierFx = 64;
    private const int NewEntityRoom = 1024;
    private bool _haveLatest;
    private ushort _latest;
    public const byte TalentCastSocket = 255;
    private TalentBook _talentBook;
    private (ZoneData, VillageData, VillageBodies) _villagers;

    private PadCandidate? _padLit; // the pad ring, for the terminal to show
    public PadCandidate? PadTargetNow => _padLit;
    public (short X, short Y) LastSwingAim { get; private set; }

    private void PickPadTarget(in ControlFrame control)
    {
        var aim = AimShape.None;
        // Picking on release too is what lets a release at a candidate count for it.
        if (control.PadPull && (control.AimX | control.AimY) == 0 && _havePred
            && !_act.Down && _act.Weapon != Weapon.Bow)
        {
            var here = AimShapeNow(false);
            aim = here.Kind != AimShapeKind.None ? here : NextShape(NextTick);
        }
        _padLit = null;
        if (aim.Kind is AimShapeKind.None or AimShapeKind.Ring)
        { _padTarget.Clear(); return; } // no edge crossing while nothing aims
        int fx = control.Vx, fy = control.Vy;
        // With no stick input the facing octant stands in, so the tracker always gets a nonzero
        // direction.
        if ((fx | fy) == 0) IntGeometry.OctantVector(_now.Facing, out fx, out fy);
        // A bolt shape reaches its bolt length plus a 150 mm margin beyond the aim reach, so a pad
        // just past the tip can still lock.
        int reach = aim.ReachMm + (aim.Move.BoltMm > 0 ? aim.Move.BoltMm + 150 : 0);
        var pads = _padCandidates.AsSpan(0, _padCandidatesN);
        // The pad tracker decides the lock with an edge crossing along the facing vector. This
        // loop only re-picks among pads by how soon the shape reaches them, aimed toward the
        // locked pad.
        if (_padTarget.Update(NextTick, AimAssist, _now.X, _now.Y, fx, fy, reach, pads) is not { } lockOn)
            return;
        var cast = CastAim.Toward(lockOn.X - _now.X, lockOn.Y - _now.Y);
        // What the shape reaches to reach THIS pad.
        var best = aim.Along(lockOn.X, lockOn.Y, _now.X, _now.Y, cast.X, cast.Y, lockOn.RadiusMm);
        _padLit = lockOn;
        foreach (ref readonly var p in pads)
        {
            long a = aim.Along(p.X, p.Y, _now.X, _now.Y, cast.X, cast.Y, p.RadiusMm);
            // Along gives -1 for a candidate the shape misses. A candidate is taken only if it is
            // reached sooner, or reached as soon with a lower Index, so ties always go to the
            // lowest index and the pick does not depend on list order.
            if (a == -1 || a > best || (a == best && p.Index >= _padLit.Value.Index)) continue;
            best = a; _padLit = p;
        }
    }

    /// <summary>
    /// The shape the own body aims now: a drawn bow's arrow, or a held charge (staff, axe overhead,
    /// sword heavy) as a dash at its level; otherwise nothing, or with <paramref name="forced"/> the
    /// swing the next press would throw. Nothing before the first prediction or while down.
    /// </summary>
    public AimShape AimShapeNow(bool forced = false)
    {
        if (!_havePred || _act.Down) return AimShape.None;
        if (_act.Weapon == Weapon.Bow)
            return _act.Drawing || forced ? AimShape.Shot(AimTuning, DrawTicksNow, TrueWindowNow) : AimShape.None;
        bool staff = StaffCharge.Charging(in _act);
        if ((staff || AxeOverhead.Holding(in _act)) && _act.Moveset.Charged is { Length: > 0 } charged)
        {
            int level = staff ? ChargeLevelNow : HeavyLevelNow;
            return new(AimShapeKind.Dash, charged[Math.Clamp(level - 1, 0, charged.Length - 1)], level);
        }
        if (SwordHeavy.Holding(in _act)) return new(AimShapeKind.Dash, SwordHeavy.Lane, HeavyLevelNow);
        return forced ? NextShape(NextTick) : AimShape.None;
    }

    /// <summary>The swing an attack press at <paramref name="tick"/> would throw: the moveset's next
    /// combo move, or the plain sword's arc without a moveset.</summary>
    private AimShape NextShape(long tick) => _act.Moveset is { } set
        ? AimShape.Of(in set.Moves[PlayerActions.NextHit(in _act, tick)], 0)
        : AimShape.Sword;

    /// <summary>Where the next swing faces: the cursor's aim while it holds one, kept as the last
    /// nonzero, or with a pad and no cursor the lit pad target, which then counts as targeted.</summary>
    private void AimSwing(in ControlFrame control)
    {
        PickPadTarget(in control);
        int x = control.AimX, y = control.AimY;
        bool targeted = (x | y) == 0 && _padLit is not null;
        if (targeted) TargetAim(out x, out y);
        if ((x | y) == 0) return;
        ClampAim(x, y, out _swingAimX, out _swingAimY);
        _swingTargeted = targeted;
    }

    /// <summary>
    /// The aim a release would commit: toward the locked pad where there is one
    /// (so a fired shape is reported toward its pad rather than its encoded
    /// lead), zero otherwise. Written to the out parameters; never allocates.
    /// </summary>
    private void TargetAim(out int x, out int y)
    {
        if (_padLit is { } p)
        { x = p.X - _now.X; y = p.Y - _now.Y; }
        else
        { x = 0; y = 0; }
    }

    /// <summary>Remembers the lit candidate by identity at draw time, so cycling
    /// and yielding at release choose what is lit, not a fresh pick; aims the
    /// client still computes itself would otherwise be a second source of truth
    /// for the same target.</summary>
    private void NameTarget(bool aimed)
    {
        // Index 0 with Gen 0 is what the outbox carries when no target is named.
        if (!aimed || _padLit is not { } p) { _pendTargetIndex = 0; _pendTargetGen = 0; return; }
        var (i, g) = (p.Index, p.Gen);
        _pendTargetIndex = i; _pendTargetGen = g;
    }

    /// <summary>Whether the own body is swinging, guarding or aiming a shape now.</summary>
    public bool OwnAttacking => _havePred && !_act.Down
        && (PlayerActions.Swinging(ref _act, NextTick)
            || PlayerActions.Guarding(ref _act, NextTick)
            || AimShapeNow(false).Kind != AimShapeKind.None);

    /// <summary>
    /// Where a weapon swing is set to face. Over a live target, that target, so a
    /// swing thrown at a target landing while an in-flight turn is still running
    /// goes where it lands, not where the player stood when they threw it. Over
    /// open ground, where the cursor last held. Written to the out parameters;
    /// never allocates.
    /// </summary>
    public void AimDirectionNow(int aimX, int aimY, bool held,
        out int fx, out int fy)
    {
        // Aiming, not the last press: when the button comes up the cursor is gone,
        // and what's left is the face every swing goes to, so letting go must not
        // throw the sword back the way it was first pointed.
        if (!held) (aimX, aimY) = (_swingAimX, _swingAimY);
        else if ((aimX | aimY) == 0 && _act.Weapon != Weapon.Bow) TargetAim(out aimX, out aimY);
        var cast = CastAim.Toward(aimX, aimY);
        // Holding with no value: keep where the player is already facing.
        if (held && !cast.IsSet && _act.Weapon != Weapon.Bow) cast = _act.SwingAim;
        PlayerMotion.SwingDirection(ref _now, cast, out fx, out fy);
    }

    private void OnAppearances(ReadOnlySpan<byte> data)
    {
        var r = new WireReader(data);
        // The leading byte is read past and not used.
        r.U8(); // number
        int n = AppearancesPacket.ReadCount(ref r);
        for (int i = 0; i < n; i++) OnLookEntry(ref r);
    }
    private void OnLookEntry(ref WireReader r)
    {
        var name = AppearancesPacket.ReadEntry(ref r, out var id, out var gen,
            out var look, out var worn);
        // A record whose indices lie outside the tables it draws from is a
        // format disagreement and must not reach a lookup.
        if (!look.IndicesValid) { Stats.AppearanceRejects++; return; }
        _looks.TryGetValue(id, out var kept);
        // Once the cached name bytes match, the cached decoded name is the same
        // text again and need not be redecoded; an unknown nickname still fails
        // the decode below.
        string decoded;
        // Only the first NameLen bytes of the cached buffer are compared, since the buffer may be
        // longer than the name.
        if (kept is not null && name.SequenceEqual(kept.NameBytes.AsSpan(0, kept.NameLen)))
            decoded = kept.Look.Name;
        else
        {
            decoded = Nickname.Decode(name);
            // A rejected entry leaves any cached look for this id as it was.
            if (!Nickname.IsCanonical(decoded)) { Stats.AppearanceRejects++; return; }
        }
        // A new cache entry is created only when none exists. An existing one is updated in place,
        // so holders of it see the change.
        kept ??= _looks[id] = new LookCache();
        kept.Gen = gen;
        kept.Look = look with { Name = decoded };
        kept.Worn = worn;
        // Span.CopyTo throws if NameBytes is shorter than the incoming name.
        name.CopyTo(kept.NameBytes);
        kept.NameLen = name.Length;
    }

    public bool TryWorn(uint id, byte generation, out WornGear worn)
    {
        // A stale generation returns false and default, not the current look.
        if (_looks.TryGetValue(id, out var l) && l.Gen == generation)
        { worn = l.Worn; return true; }
        worn = default; return false;
    }

    /// <summary>Current worn gear for an id regardless of the sample's stamp:
    /// swing pose and held sprites must follow the look as it is when known,
    /// not as the frame that named it said, or equipping a bow while chopping
    /// leaves the body swinging a sword under a bow until the chop ends.</summary>
    public bool TryWorn(uint id, out WornGear worn)
    {
        if (_looks.TryGetValue(id, out var l)) { worn = l.Worn; return true; }
        worn = default; return false;
    }
    public bool TryAppearance(uint id, byte generation, out Appearance a)
    {
        if (_looks.TryGetValue(id, out var l) && l.Gen == generation)
        { a = l.Look; return true; }
        a = default; return false;
    }

    /// <summary>Current appearance for an id regardless of the sample's stamp:
    /// the look must follow the class loadout when it changes mid-fight, not the
    /// stamp that carried the old class.</summary>
    public bool TryAppearance(uint id, out Appearance a)
    {
        if (_looks.TryGetValue(id, out var l)) { a = l.Look; return true; }
        a = default; return false;
    }
    public Appearance? OwnAppearance => _ownLookSet ? _ownLook : null;

    private Appearance _ownLook;
    private bool _ownLookSet;

    public bool SendAppearance(Appearance a)
    {
        // The normalized name replaces the given one, so OwnAppearance reports what is sent.
        if (!a.IndicesValid || !Nickname.TryNormalize(a.Name, out var w)) return false;
        a = a with { Name = w };
        _ownLook = a;
        _ownLookSet = true;
        // Before welcome the stored look is sent with the entry request; after
        // welcome a change goes out now, the server refuses no-op ones.
        if (Welcomed) SendOwnLook();
        return true;
    }

    private void SendOwnLook()
    {
        int n = AppearancePacket.Write(_lookOut, _ownLook);
        _sendReliable(_lookOut.AsSpan(0, n));
    }

    private int _arrowCount;

    /// <summary>Distinct arrows announced (duplicate copies excluded): the proof
    /// the projectile path is live on a watch window.</summary>
    public long ArrowsSeen { get; private set; }
    /// <summary>Distinct clean end confirmations.</summary>
    public long ArrowEndsSeen { get; private set; }

    private void OnArrowEnd(ReadOnlySpan<byte> data)
    {
        var end = Packet.Read<ArrowEndPacket>(data);
        ArrowEndsSeen++;
        // Ticks are 20 ms apart throughout this file, so ms = tick · 20.
        long endMs = end.Tick * 20L;
        int x = Quant.Mm(end.Qx), y = Quant.Mm(end.Qy);
        uint key = end.Arrow;
        long impactMs = endMs;
        bool ownAttack = false;
        bool matchedOwn = false;
        for (int i = 0; i < _arrowCount; i++)
        {
            ref var t = ref _arrows[i];
            // A slot that already has an end skips a repeated end. An end stamped before the
            // slot's first flight belongs to an earlier arrow that used the same id.
            if (t.Id != end.Arrow || t.EndMs != NoEnd || t.FromMs > endMs) continue;
            t.EndMs = endMs; t.StopX = x;
            t.StopY = y;
            t.HasStop = true; t.Ended = true;
            // A shot the player threw keeps the key its release was drawn under.
            key = t.Key;
            ownAttack = t.RewindMs >= 0;
            if (ownAttack) impactMs = endMs - t.RewindMs; // same moment, bow's clock
            matchedOwn = true;
            break;
        }
        // No booked slot: check the release record for the player's own bolt
        // before giving up.
        if (!matchedOwn && end.Bolt)
            (key, ownAttack, impactMs) = UnseenBolt(in end, x, y, endMs);
        // A Monster end still closes the track above, but it never queues an impact.
        if (end.Reason == ArrowEndReason.Monster) return;
        // When the queue is full the first-queued entry goes. That is the oldest by arrival, not
        // necessarily the earliest due.
        if (_impactCount == MaxImpacts) DropImpact(0);
        _impacts[_impactCount++] = new PendingImpact
        {
            Impact = new ArrowImpact(end.Arrow, key, x, y, end.Vx, end.Vy,
                end.Reason, end.Material, ownAttack, end.Bolt),
            DueMs = impactMs,
        };
    }

    /// <summary>An end for a bolt with no track: matched against the own releases,
    /// or kept as a track that has already ended.</summary>
    private (uint Key, bool Own, long Impact) UnseenBolt(
        in ArrowEndPacket p, int x, int y, long endMs)
    {
        for (int i = 0; i < _releaseCount; i++)
        {
            ref var m = ref _releases[i];
            if (m.Matched || m.Attack != p.Attack || !SameWay(m.Vx, m.Vy, p.Vx, p.Vy)) continue;
            long dx = x - m.X, dy = y - m.Y;
            int spd = (int)IntGeometry.ISqrt((long)m.Vx * m.Vx + (long)m.Vy * m.Vy);
            // spd is mm per 20 ms tick. LeftMm lets ArrowsAt draw the still-unmatched release one
            // tick past its stop and no further.
            int travel = (int)IntGeometry.ISqrt(dx * dx + dy * dy);
            (m.StopX, m.StopY, m.LeftMm) = (x, y, travel + spd);
            // Example: travel 600 mm at spd 200 lands 60 ms after the release view time plus the
            // learned bolt delay.
            long impactMs = m.ViewMs + _ownBoltDelayMs
                + (spd > 0 ? travel * 20L / spd : 0);
            return (m.Key, true, impactMs);
        }
        if (_arrowCount == MaxArrowTracks) DropOldestArrow();
        // FromMs one tick before EndMs means ArrowsAt draws this track only during [endMs - 20,
        // endMs).
        _arrows[_arrowCount++] = new ArrowTrack
        {
            // No id was booked for a bolt the client never saw: dedupe under its own
            // packet id.
            Id = p.Arrow, Key = p.Arrow, X = x, Y = y, AtMs = endMs, SeenMs = endMs,
            FromMs = endMs - 20, Vx = p.Vx, Vy = p.Vy,
            RewindMs = -1,
            Ended = true, EndMs = endMs, StopX = x, StopY = y, HasStop = true,
            Attack = p.Attack,
        };
        // The shape is written into the slot just filled, index _arrowCount - 1.
        BoltShape(p.Attack, out _arrows[_arrowCount - 1].RadiusMm,
            out _arrows[_arrowCount - 1].Pierce);
        return (p.Arrow, false, endMs);
    }

    private static bool SameWay(int ax, int ay, int bx, int by)
    {
        long cross = (long)ax * by - (long)ay * bx;
        long dot = (long)ax * bx + (long)ay * by;
        // Example: (100,0) against (100,10) gives cross 1000 and dot 10000, so 1000²·100 equals
        // 10000² and it just passes. Opposite directions fail on dot > 0 whatever the cross.
        return dot > 0 && cross * cross * 100 <= dot * dot; // within about 6 degrees
    }

    /// <summary>
    /// Removes and returns the impacts whose moment has come, oldest first, so
    /// facts land when a player could still see them. Moments older than
    /// <see cref="ImpactStaleMs"/> are discarded, not applied.
    /// </summary>
    public int TakeArrowImpacts(long atMs, Span<ArrowImpact> dest)
    {
        int given = 0;
        for (int i = 0; i < _impactCount;)
        {
            var p = _impacts[i];
            // i is not advanced after a drop, because DropImpact shifts the next entry into slot
            // i.
            if (p.DueMs > atMs) { i++; continue; }
            // A due impact that finds dest full is still removed, without being returned.
            if (p.DueMs > atMs - ImpactStaleMs && given < dest.Length) dest[given++] = p.Impact;
            DropImpact(i);
        }
        return given;
    }

    private void DropImpact(int k)
    {
        // Shifts the tail left by one so queue order holds. This costs up to MaxImpacts - 1 moves.
        Array.Copy(_impacts, k + 1, _impacts, k, _impactCount - k - 1);
        _impactCount--;
    }

    private void OnArrows(ReadOnlySpan<byte> block, uint tick)
    {
        int n = ArrowBlock.Read(block, _arrowScratch);
        long atMs = tick * 20L;
        // Any slot still flying that this packet does not name has stopped.
        for (int i = 0; i < _arrowCount; i++)
        {
            ref var t = ref _arrows[i];
            // A slot last seen at or after this packet's time is skipped, so a packet that arrives
            // out of order cannot end a slot a newer packet already named.
            if (t.Ended || t.SeenMs >= atMs) continue;
            bool still = false;
            for (int j = 0; j < n && !still; j++) still = _arrowScratch[j].Id == t.Id;
            if (!still) t.Ended = true;
        }
        for (int f = 0; f < n; f++)
        {
            ref var a = ref _arrowScratch[f];
            // A slot still live under this id; when the id is gone (drawn, or
            // dropped to make room) the arrow is new even though its id is not.
            int i = 0;
            // An ended slot still matches its id when its confirmed end is at or after this
            // packet. That is an end packet that arrived before the last flight packet, which must
            // not open a second track for the same arrow.
            while (i < _arrowCount
                && (_arrows[i].Id != a.Id
                    || (_arrows[i].Ended
                        && (_arrows[i].EndMs == NoEnd || _arrows[i].EndMs < atMs)))) i++;
            // Age is in 20 ms ticks. At tick 500 with Age 2, the packet is at 10000 ms and the
            // shot left at 10000 - 60 = 9940 ms.
            long fireMs = atMs - (a.Age + 1L) * 20L; // one packet old already says it left the bow
            // Keep the earliest moment any copy puts the shot in the air, so a
            // copy that arrived already aged cannot date it back later.
            if (i < _arrowCount && _arrows[i].FromMs > fireMs) _arrows[i].FromMs = fireMs;
            if (i == _arrowCount)
            {
                if (_arrowCount == MaxArrowTracks) DropOldestArrow();
                i = _arrowCount++; ArrowsSeen++;
                _arrows[i] = new ArrowTrack
                {
                    Id = a.Id, FromMs = fireMs, RewindMs = a.OwnRewindMs, Key = a.Id,
                    EndMs = NoEnd, Attack = (AttackId)a.Attack,
                };
                // A shot that carried the player's packet matches that record and wears
                // its key; any other arrow keys by its own id, as before.
                if (a.OwnRewindMs >= 0)
                    _arrows[i].Key = MatchRelease(in a, fireMs - a.OwnRewindMs,
                        ref _arrows[i]);
                // A bow shot keeps the default radius; a bolt takes the shape of
                // the attack that fired it.
                _arrows[i].RadiusMm = 60;
                if (_arrows[i].Attack != AttackId.PlayerArrow)
                    BoltShape(_arrows[i].Attack, out _arrows[i].RadiusMm,
                        out _arrows[i].Pierce);
            }
            ref var t = ref _arrows[i];
            t.X = Quant.Mm(a.Qx); t.Y = Quant.Mm(a.Qy);
            t.AtMs = atMs;
            t.SeenMs = atMs; t.Vx = a.Vx; t.Vy = a.Vy;
            t.Burning = a.Burning;
        }
        // Drop slots that ended long ago, and releases matched or gone stale.
        int k = 0;
        for (int i = 0; i < _arrowCount; i++)
        {
            ref var t = ref _arrows[i];
            // With no confirmed end, EndMs - 20 is huge and SeenMs decides. An ended slot is
            // dropped once its earlier stamp is 1000 ms or more behind this packet, e.g. seen at
            // 9000 and dropped from 10000.
            if (t.Ended && Math.Min(t.SeenMs, t.EndMs - 20) <= atMs - 1000) continue;
            _arrows[k++] = t;
        }
        _arrowCount = k;
        k = 0;
        for (int i = 0; i < _releaseCount; i++)
        {
            var o = _releases[i];
            // A matched release is done with. An unmatched one is dropped after ImpactStaleMs, the
            // same age at which its impact would be thrown away.
            if (o.Matched || o.ViewMs <= atMs - ImpactStaleMs) continue;
            _releases[k++] = o;
        }
        _releaseCount = k;
    }

    /// <summary>Keeps the release to resolve against later (see
    /// <see cref="OwnRelease"/>), oldest dropped first.</summary>
    private void OnOwnRelease(int x, int y, int aimX, int aimY, int drawTicks,
        long viewMs, int pierce)
    {
        int speed = BowShots.Speed(ArrowTuning, drawTicks);
        IntGeometry.ScaleTo(aimX, aimY, speed, out int vx, out int vy);
        // The shot cannot start inside the body now visible: the adoption point
        // begins past it, and the remembered stop must start from the same point.
        IntGeometry.ScaleTo(aimX, aimY, MaxBodyContactCorrectionMm,
            out int ox, out int oy);
        // The stop is traced from the offset start, the same point the release record keeps in X
        // and Y.
        ArrowPath.Stop(_zone.Collision, x + ox, y + oy, vx, vy,
            BowShots.Range(ArrowTuning, drawTicks), out int stopX, out int stopY, out var mat);
        AddOwnRelease(new OwnRelease
        {
            ViewMs = viewMs, X = x + ox, Y = y + oy, Vx = vx, Vy = vy,
            StopX = stopX, StopY = stopY,
            Pierce = pierce,
            Attack = AttackId.PlayerArrow, RadiusMm = 60, // the committed shot's wire shape
        });
    }

    private uint AddOwnRelease(OwnRelease r)
    {
        // When full, the oldest release is shifted out before the new one is keyed.
        if (_releaseCount == MaxOwnReleases)
        {
            Array.Copy(_releases, 1, _releases, 0, MaxOwnReleases - 1);
            _releaseCount--;
        }
        // The key comes from the counter at insertion, so a release that displaced another still
        // gets a fresh key.
        r.Key = OwnKey(_nextReleaseKey++);
        _releases[_releaseCount++] = r;
        return r.Key;
    }

    /// <summary>
    /// The own staff bolt, read off the PRE-step state: an attack press the body could act on whose
    /// combo move is a bolt is held through the move's wind-up, then launched as an own release from
    /// where the body stood, along the press's aim. A dodge during the wind-up drops it.
    /// </summary>
    private void PredictBolt(in ActionState pre, byte facing, in InputEntry e, long tick)
    {
        if (e.Has(InputEntry.FlagDodge)) _bolt.Rolled = true;
        if (e.Has(InputEntry.FlagAttack) && pre.Moveset is { } set && PlayerActions.CanAttack(in pre, tick)
            && set.Moves[PlayerActions.NextHit(in pre, tick)] is { BoltMm: > 0 } next)
            _bolt = new PendingBolt
            {
                Set = set, Hit = (byte)PlayerActions.NextHit(in pre, tick), PressTick = tick,
                DueTick = tick + next.WindUpTicks, ViewMs = e.AttackViewMs + next.WindUpTicks * 20L,
                Aim = CastAim.Toward(e.AttackAimX, e.AttackAimY),
            };
        if (_bolt.Set is null || tick < _bolt.DueTick) return;
        var move = _bolt.Set.Moves[_bolt.Hit];
        if (!_bolt.Rolled)
        {
            _bolt.Aim.Direction(facing, out int fx, out int fy);
            IntGeometry.ScaleTo(fx, fy, BoltFlight.MmPerTick(move.BoltSpeedMps), out int vx, out int vy);
            ArrowPath.Stop(_zone.Collision, _prevX, _prevY, vx, vy, move.ReachMm, out int stopX, out int stopY, out _);
            AddOwnRelease(new OwnRelease
            {
                ViewMs = _bolt.ViewMs, X = _prevX, Y = _prevY, Vx = vx, Vy = vy, StopX = stopX, StopY = stopY,
                Pierce = move.FirstOnly ? 0 : BoltFlight.PierceAll, LeftMm = move.ReachMm,
                Attack = AttackCodes.Shipped.Of(move.Attack), RadiusMm = move.BoltMm,
            });
            BoltsLaunched++;
        }
        _bolt = default;
    }

    /// <summary>The width and pierce a bolt of <paramref name="attack"/> flies with, from the shipped
    /// rune or moveset move that carries the attack: a first-only bolt pierces nothing, any other
    /// every body. An attack no shipped def carries keeps the arrow's 60 mm and no pierce.</summary>
    private static void BoltShape(AttackId attack, out int radiusMm, out int pierce)
    {
        (radiusMm, pierce) = (60, 0);
        var id = AttackCodes.Shipped.IdOf(attack);
        if (id is null) return;
        foreach (var rune in HgContent.Shipped.All<RuneDef>("runes"))
            if (rune.Id == id) { radiusMm = rune.BoltMm; return; }
        foreach (var family in HgContent.Shipped.All<WeaponFamilyDef>("stats"))
            foreach (var m in family.Moveset is { } set ? [.. set.Moves, .. set.Charged] : Array.Empty<MovesetMove>())
                if (m.Attack == id) { (radiusMm, pierce) = (m.BoltMm, m.FirstOnly ? 0 : BoltFlight.PierceAll); return; }
    }

    /// <summary>
    /// Own keys always have bit 16 set and repeat every 65536 releases.
    /// </summary>
    private static uint OwnKey(uint n) => 0x10000u | (n & 0xFFFFu);

    /// <summary>Pairs a broadcast own shot with the oldest unmatched release of its
    /// kind; a release of that kind pointing another way is given up on the way.
    /// The paired release sets the own delay and lends its stop and pierce.</summary>
    private uint MatchRelease(in ArrowState s, long atBowMs, ref ArrowTrack track)
    {
        bool bolt = (AttackId)s.Attack != AttackId.PlayerArrow;
        for (int i = 0; i < _releaseCount; i++)
        {
            ref var m = ref _releases[i];
            if (m.Matched || (m.Attack != AttackId.PlayerArrow) != bolt) continue;
            // Marked matched before the direction check, so a same-kind release pointing another
            // way is consumed and never paired later.
            m.Matched = true;
            if (!SameWay(m.Vx, m.Vy, s.Vx, s.Vy)) continue;
            // The delay measured here is what ArrowsAt shifts unadopted releases of the same kind
            // by.
            if (bolt) _ownBoltDelayMs = atBowMs - m.ViewMs;
            else _ownArrowDelayMs = atBowMs - m.ViewMs;
            (track.StopX, track.StopY, track.HasStop, track.Pierce) = (m.StopX, m.StopY, true, m.Pierce);
            return m.Key;
        }
        return OwnKey(_nextReleaseKey++);
    }

    private void DropOldestArrow()
    {
        int oldest = 0;
        for (int i = 1; i < _arrowCount; i++)
            if (_arrows[i].FromMs < _arrows[oldest].FromMs) oldest = i;
        // Swap-remove: the last slot fills the hole, so slot order is not kept. "Oldest" here is
        // by FromMs.
        _arrows[oldest] = _arrows[--_arrowCount];
    }

    /// <summary>
    /// Where each arrow is at this moment of the visited world: along its
    /// extrapolation, and past a stop already reached only as far as the stop.
    /// Own shots are read at their rewound view unless <paramref name="ownAhead"/>
    /// is false.
    /// </summary>
    public int ArrowsAt(long atMs, Span<ArrowSample> dest, bool ownAhead = true)
    {
        int n = 0;
        for (int i = 0; i < _arrowCount && n < dest.Length; i++)
        {
            ref var t = ref _arrows[i];
            bool own = t.RewindMs >= 0;
            // Own shots are read RewindMs ahead, so they show where the shooter's own view already
            // has them.
            long view = own && ownAhead ? atMs + t.RewindMs : atMs;
            if (view < t.FromMs) continue;
            // A slot the wire reported gone is drawn until its end stamp. An
            // estimated end (the datagram lost) only buys a little re-extrapolation
            // past the last confirmation.
            bool gone = t.EndMs != NoEnd ? view >= t.EndMs
                : (t.Ended && view > t.SeenMs + 20);
            if (gone) continue;
            long age = view - t.AtMs;
            long back = t.FromMs - t.AtMs; // view-time the owner had fired, by the same clock
            // Velocity is mm per 20 ms tick. Vx 300 at age 50 ms moves 750 mm. The product is
            // taken in long before dividing.
            int x = t.X + (int)(t.Vx * age / 20);
            int y = t.Y + (int)(t.Vy * age / 20);
            if (t.HasStop) NotPast(ref x, ref y, t.StopX, t.StopY, t.Vx, t.Vy);
            dest[n++] = new ArrowSample(t.Id, x, y, t.Vx, t.Vy, t.Key, own, false,
                t.Burning, t.Pierce, t.Attack, t.X + (int)(t.Vx * back / 20),
                t.Y + (int)(t.Vy * back / 20), t.RadiusMm);
        }
        if (!ownAhead) return n;
        // Releases not yet adopted are drawn on the own delayed clock of their kind.
        for (int i = 0; i < _releaseCount && n < dest.Length; i++)
        {
            ref var o = ref _releases[i];
            if (o.Matched) continue;
            long back = atMs - o.ViewMs -
                (o.Attack == AttackId.PlayerArrow ? _ownArrowDelayMs : _ownBoltDelayMs);
            if (back < 0) continue; // not fired yet, by their delayed clock
            int bx = (int)(o.Vx * back / 20);
            int by = (int)(o.Vy * back / 20);
            if (o.LeftMm > 0                         // the shape's reach is spent
                && (long)bx * bx + (long)by * by > (long)o.LeftMm * o.LeftMm)
                continue;
            int x = o.X + bx;
            int y = o.Y + by;
            NotPast(ref x, ref y, o.StopX, o.StopY, o.Vx, o.Vy);
            dest[n++] = new ArrowSample(0, x, y, o.Vx, o.Vy, o.Key, true, true,
                false, o.Pierce, o.Attack, o.X, o.Y, o.RadiusMm);
        }
        return n;
    }

    /// <summary>Where the player's own ended tracks stopped: at the same estimated
    /// moment <see cref="ArrowsAt"/> ends each slot at, held at a known stop.</summary>
    public int OwnArrowEnds(Span<ArrowSample> dest)
    {
        int n = 0;
        for (int i = 0; i < _arrowCount && n < dest.Length; i++)
        {
            ref var t = ref _arrows[i];
            if (!t.Ended || t.RewindMs < 0) continue;
            // SeenMs + 20 is the last moment ArrowsAt still draws a slot that ended without a
            // confirmed end.
            long age = t.SeenMs + 20 - t.AtMs; // the same estimated moment ArrowsAt ends the slot at
            int x = t.X + (int)(t.Vx * age / 20);
            int y = t.Y + (int)(t.Vy * age / 20);
            if (t.HasStop) NotPast(ref x, ref y, t.StopX, t.StopY, t.Vx, t.Vy);
            dest[n++] = new ArrowSample(t.Id, x, y, t.Vx, t.Vy, t.Key, true, false,
                false, t.Pierce, t.Attack, 0, 0, t.RadiusMm);
        }
        return n;
    }

    /// <summary>Holds <paramref name="x"/>,<paramref name="y"/> from getting further along
    /// <paramref name="vx"/>,<paramref name="vy"/> than a stop already reached.</summary>
    private static void NotPast(ref int x, ref int y, int stopX, int stopY, int vx, int vy)
    {
        // A positive dot product of (position - stop) with the velocity means the point is beyond
        // the stop, so it is clamped onto it.
        if ((long)(x - stopX) * vx + (long)(y - stopY) * vy > 0) (x, y) = (stopX, stopY);
    }

    /// <summary>The newest bank contents the shop has sent (Closed tears it down).
    /// Same channel backs <see cref="SendBankIntent"/>.</summary>
    public BankContentsPacket? Bank { get; private set; }

    /// <summary>
    /// Vault intents the <see cref="IntentChannel{TPacket}"/> rejected (window closed or
    /// gold below minimum). A refused tap would otherwise look lost; the shell reads
    /// this to show why nothing moved.
    /// </summary>
    public int BankRejects => _bankIntent.Rejects;

    /// <summary>Wire string of the most recent refusal (empty before any): the
    /// shell surfaces this so a refused intent explains itself instead of looking swallowed.</summary>
    public (ushort Seq, string Reason) LastBankReject => _bankIntent.LastReject;

    public ushort SendBankIntent(BankOp op, uint npc, byte slot = 0, uint def = 0,
        long itemId = 0)
    {
        // Returns 0 before welcome, with nothing sent and no sequence used.
        if (!Welcomed) return 0;
        var p = new BankIntentPacket
        {
            Seq = _bankIntent.Next(),
            Op = op, Npc = npc, Slot = slot, Def = def, ItemId = itemId,
        };
        return _bankIntent.Send(p, _sendReliable);
    }

    private void OnBankContents(ReadOnlySpan<byte> data)
    {
        var p = Packet.Read<BankContentsPacket>(data);
        // A Closed packet clears Bank to null rather than storing the packet.
        Bank = p.Closed ? null : p;
    }

    /// <summary>The break meter a sample carries while its monster is in the
    /// bloom attack's cast state, 0 to 15; -1 otherwise.</summary>
    public static int BreakMeter(in RemoteSample s)
        => MonsterAction(in s) == (int)MonsterAttacks.MotherBloom.Id && (s.Flags & 7) == 3
            ? (s.Flags2 >> 4) & 15 : -1;

    public static int VolleyCircle(in RemoteSample s)
        => MonsterAttacks.VolleyCircle((AttackId)MonsterAction(in s));

    /// <summary>The area of the volley circle before the sample's current one:
    /// the attack one before its own, placed by the prior packed in its aim.</summary>
    public static bool TryPriorCircle(in RemoteSample s, out int x, out int y, out int radius)
    {
        x = y = radius = 0;
        // VolleyCircle ≥ 1 is checked first, so action - 1 is looked up only when there is a prior
        // circle.
        if (VolleyCircle(in s) < 1 || (s.Flags & 7) != 3
            || MonsterAttacks.Of((AttackId)(byte)(MonsterAction(in s) - 1)) is not { } attack)
            return false;
        // << binds tighter than |, so the low three bits of Flags2 sit above Aim's bits.
        MonsterAttacks.PriorOf(s.Aim | (s.Flags2 & 7) << 8, out byte prior, out int step);
        MonsterAttacks.Area(ref attack, s.X, s.Y, prior, step, out x, out y, out _, out _, out radius);
        return true;
    }

    public int BoltsLaunched { get; private set; }
    public int BufferedSent { get; private set; }
    public int BufferedExpired { get; private set; }

    /// <summary>Whether a swing press is held in the buffer or waiting in the outbox.</summary>
    public bool SwingPressWaiting => _heldAttackUntil != 0 || (_pendActions & 8) != 0;

    /// <summary>Holds attack and roll presses for <see cref="PressBufferTicks"/>
    /// ticks; a press the body cannot act on now is not held.</summary>
    private void BufferPresses(bool attack, bool roll, sbyte dx, sbyte dy)
    {
        if (!attack && !roll) return;
        // 8 ticks at 20 ms is 160 ms past the next tick.
        long until = NextTick + PressBufferTicks;
        // Any press clears a held cast, so the buffer holds attack and roll presses or a cast,
        // never both.
        _heldCastUntil = 0;
        // Before the first prediction nothing is known about the body, so the press is held
        // anyway.
        _heldAttackUntil = attack && !(_havePred && (_act.Down || !PlayerActions.HasStamina(ref _act)))
            ? until : 0;
        _heldRollUntil = roll && !(_havePred && !PlayerActions.CanDodge(ref _act)) ? until : 0;
        // The direction is overwritten by the newest press, even when that press was not held.
        _heldDx = dx;
        _heldDy = dy;
    }
}
