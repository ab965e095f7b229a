using Obririx.Net;
using Obririx.Net.Action;
using Obririx.Sim.Kernel;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>Client-side prediction: each input runs through the shared <see cref="PredictionSteps"/>
/// plus sprint and integrate, is recorded, and is replayed from the server's acked state on
/// reconcile; corrections are measured.</summary>
public sealed partial class GameClient
{
    // ----- OWN PLAYER: seq-stamped input as predicted truth, reconciled against echoes -----
    public MotionState Predicted => _now;
    public ActionState PredictedActions => _act;
    public bool HasPrediction => _havePred;

    /// <summary>The own player's RENDERED position: the predicted position plus the smoothed
    /// correction residual.</summary>
    public (int X, int Y) DisplayPosition => (_now.X + _smooth.X, _now.Y + _smooth.Y);

    /// <summary>The own player's rendered position at a wall-clock instant: the predicted position
    /// interpolated into the newest tick interval, plus the smoothed residual.</summary>
    public (int X, int Y) DisplayPositionAt(long nowMs)
    {
        // With no prediction, or before a tick time is known (_nextTickMs negative), this falls
        // back to the uninterpolated position.
        if (!_havePred || _nextTickMs < 0) return DisplayPosition;
        long into = IntoNewestTickMs(nowMs);
        // Lerps from the previous tick's position to the current one across SpawnTickLeadMs.
        return (IntGeometry.Lerp(_prevX, _now.X, into, SpawnTickLeadMs) + _smooth.X,
            IntGeometry.Lerp(_prevY, _now.Y, into, SpawnTickLeadMs) + _smooth.Y);
    }

    /// <summary>Fractional ticks since <paramref name="tick"/>, advancing smoothly between
    /// client ticks. Zero before the first prediction.</summary>
    public float DisplayTicksSince(long tick, long nowMs)
    {
        if (!_havePred || _nextTickMs < 0) return 0f;
        // Elapsed ms are divided by 20. Example: NextTick 101, tick 90, 10 ms into the interval
        // gives 101-1-90 + 0.5 = 10.5. A tick still ahead clamps to 0.
        return Math.Max(NextTick - 1 - tick + IntoNewestTickMs(nowMs) / 20f, 0f);
    }

    /// <summary>
    /// _nextTickMs - SpawnTickLeadMs is where the newest interval starts. Reads before it or past
    /// its end pin to 0 or SpawnTickLeadMs.
    /// </summary>
    private long IntoNewestTickMs(long nowMs)
        => Math.Clamp(nowMs - (_nextTickMs - SpawnTickLeadMs), 0, SpawnTickLeadMs);

    /// <summary>Next fixed tick this client will run.</summary>
    public long NextTick => _sched.Next;

    /// <summary>
    /// Echoed "ticks left" become absolute deadlines as nextTick + ticks, so they compare directly
    /// with locally predicted deadlines.
    /// </summary>
    private static MotionState FromOwn(in OwnState o, long nextTick) => new()
    {
        X = o.X,
        Y = o.Y,
        Facing = o.Facing,
        IntentVx = o.IntentVx,
        IntentVy = o.IntentVy,
        Sprint = (o.Flags2 & 4) != 0,
        SprintLock = (SprintLock)(byte)((o.Flags2 & BagSlots) >> 3),
        Chased = (o.Flags2 & 32) != 0,
        DodgeUntil = PlayerMotion.DodgeUntilOf(o.DodgeTicksLeft, o.RollExitTicksLeft, nextTick),
        DodgeReadyAt = nextTick + o.DodgeCooldownTicksLeft,
        DodgeVx = o.DodgeVx,
        DodgeVy = o.DodgeVy,
    };

    private int PerfectGuardTicks => PlayerActions.TicksOfMs((int)Welcome.PerfectGuardMs);
    private int GuardCooldownTicks => PlayerActions.TicksOfMs((int)Welcome.GuardCooldownMs);

    /// <summary>
    /// Zero ticks left maps stagger, eat, dash and gale deadlines to 0, meaning inactive. Guard
    /// uses quarter-range sentinels: no guard gives long.MinValue/4, a held guard (Flags2 bit 128)
    /// gives long.MaxValue/4, which leaves headroom for tick arithmetic without overflow. ComboStep
    /// adds 3 when Flags2 bit 64 is set.
    /// </summary>
    private static ActionState ActionsFromOwn(in OwnState o, long nextTick,
        int staminaMax, int staminaPerSecond) => new()
            {
                StaminaMax = staminaMax,
                StaminaPerSecond = staminaPerSecond,
                Stamina = o.Stamina,
                RegenAt = nextTick + o.RegenTicksLeft,
                ComboStep = (byte)(((o.Flags & BagSlots) >> 3) + ((o.Flags2 & 64) != 0 ? 3 : 0)),
                AttackReadyAt = nextTick + o.ComboTicksLeft - 25,
                Down = (o.Flags & 4) != 0,
                Weapon = (o.Flags & 64) != 0 ? Weapon.Bow : Weapon.SwordAndShield,
                Moveset = MovesetDef.Shipped(o.Flags2 & 3),
                Steps = AttackSteps.Shipped,
                SwapReadyAt = nextTick + o.SwapTicksLeft,
                Drawing = (o.Flags & 128) != 0,
                DrawStart = nextTick - o.DrawTicks,
                Rhythm = o.Rhythm,
                BowReadyAt = nextTick + o.BowReadyTicksLeft,
                GuardStart = o.GuardTicksLeft <= 0
                    && (o.Flags2 & 128) == 0
                    ? long.MinValue / 4 : nextTick - o.GuardUpTicks,
                GuardUntil = (o.Flags2 & 128) != 0
                    ? long.MaxValue / 4 : nextTick + o.GuardTicksLeft,
                StaggerUntil = o.StaggerTicksLeft == 0 ? 0 : nextTick + o.StaggerTicksLeft,
                GuardReadyAt = nextTick + o.GuardReadyTicksLeft,
                EatUntil = o.EatTicksLeft == 0 ? 0 : nextTick + o.EatTicksLeft,
                BashReadyAt = nextTick + o.BashReadyTicksLeft,
                DashUntil = o.DashTicksLeft == 0 ? 0 : nextTick + o.DashTicksLeft,
                DashVx = o.DashVx,
                DashVy = o.DashVy,
                GaleUntil = o.GaleTicksLeft == 0 ? 0 : nextTick + o.GaleTicksLeft,
                GalePerMille = o.GaleTicksLeft == 0 ? (short)0 : (short)Math.Min(o.GalePerMille, short.MaxValue),
            };

    /// <summary>Comparable action state at <paramref name="nextTick"/>.</summary>
    private static bool SameActions(in ActionState a, in ActionState b, long nextTick)
    {
        // Deadlines are compared through MirrorDeadline at the tick, not raw. ComboStep counts
        // only while a combo deadline stands.
        long aCombo = PlayerActions.MirrorDeadline(PlayerActions.ComboUntil(in a), nextTick);
        long bCombo = PlayerActions.MirrorDeadline(PlayerActions.ComboUntil(in b), nextTick);
        bool sameIdle = a.Stamina == b.Stamina && a.Down == b.Down
            && aCombo == bCombo && (aCombo == 0 || a.ComboStep == b.ComboStep)
            && PlayerActions.MirrorDeadline(a.RegenAt, nextTick) == PlayerActions.MirrorDeadline(b.RegenAt, nextTick)
            && a.Weapon == b.Weapon && a.MovesetCode == b.MovesetCode
            && PlayerActions.MirrorDeadline(a.SwapReadyAt, nextTick) == PlayerActions.MirrorDeadline(b.SwapReadyAt, nextTick)
            && PlayerActions.MirrorDeadline(a.GuardStart, nextTick) == PlayerActions.MirrorDeadline(b.GuardStart, nextTick)
            && PlayerActions.MirrorDeadline(a.BowReadyAt, nextTick) == PlayerActions.MirrorDeadline(b.BowReadyAt, nextTick)
            && a.Rhythm == b.Rhythm && PlayerActions.MirrorDeadline(a.GuardUntil, nextTick) == PlayerActions.MirrorDeadline(b.GuardUntil, nextTick)
            && PlayerActions.MirrorDeadline(a.GuardReadyAt, nextTick) == PlayerActions.MirrorDeadline(b.GuardReadyAt, nextTick)
            && PlayerActions.MirrorDeadline(a.StaggerUntil, nextTick) == PlayerActions.MirrorDeadline(b.StaggerUntil, nextTick);
        return sameIdle && SameMoves(in a, in b, nextTick);
    }

    /// <summary>The utility tail of <see cref="SameActions"/>; <c>GalePerMille</c> is compared
    /// only where Gale stands at the tick, exactly as <c>DashVx</c> is only where Dash stands.</summary>
    private static bool SameMoves(in ActionState a, in ActionState b, long nextTick)
        => PlayerActions.MirrorDeadline(a.EatUntil, nextTick) == PlayerActions.MirrorDeadline(b.EatUntil, nextTick)
           && PlayerActions.MirrorDeadline(a.BashReadyAt, nextTick) == PlayerActions.MirrorDeadline(b.BashReadyAt, nextTick)
           && PlayerActions.MirrorDeadline(a.DashUntil, nextTick) == PlayerActions.MirrorDeadline(b.DashUntil, nextTick)
           && (PlayerActions.MirrorDeadline(a.DashUntil, nextTick) == 0
               || (a.DashVx == b.DashVx && a.DashVy == b.DashVy))
           && PlayerActions.MirrorDeadline(a.GaleUntil, nextTick) == PlayerActions.MirrorDeadline(b.GaleUntil, nextTick)
           && (PlayerActions.MirrorDeadline(a.GaleUntil, nextTick) == 0
               || a.GalePerMille == b.GalePerMille);

    /// <summary>
    /// Runes match on focus and the three ready deadlines.
    /// </summary>
    private static bool SameRunes(in RuneState a, in RuneState b, long nextTick) => a.Focus == b.Focus
        && PlayerActions.MirrorDeadline(a.ReadyAt0, nextTick) == PlayerActions.MirrorDeadline(b.ReadyAt0, nextTick)
        && PlayerActions.MirrorDeadline(a.ReadyAt1, nextTick) == PlayerActions.MirrorDeadline(b.ReadyAt1, nextTick)
        && PlayerActions.MirrorDeadline(a.ReadyAt2, nextTick) == PlayerActions.MirrorDeadline(b.ReadyAt2, nextTick);

    /// <summary>
    /// Dodge velocity is compared only while a dodge stands at the tick.
    /// </summary>
    private static bool Same(in MotionState a, in MotionState b, long nextTick)
        => a.X == b.X && a.Y == b.Y && a.Facing == b.Facing
           && a.IntentVx == b.IntentVx && a.IntentVy == b.IntentVy
           && a.Sprint == b.Sprint && a.SprintLock == b.SprintLock
           && PlayerActions.MirrorDeadline(a.DodgeUntil, nextTick) == PlayerActions.MirrorDeadline(b.DodgeUntil, nextTick)
           && PlayerActions.MirrorDeadline(a.DodgeReadyAt, nextTick) == PlayerActions.MirrorDeadline(b.DodgeReadyAt, nextTick)
           && (PlayerActions.MirrorDeadline(a.DodgeUntil, nextTick) == 0
               || (a.DodgeVx == b.DodgeVx && a.DodgeVy == b.DodgeVy))
           && PlayerMotion.RollExitTicksLeft(in a, nextTick) == PlayerMotion.RollExitTicksLeft(in b, nextTick);

    /// <summary>Record this interval's predicted state under its input seq.</summary>
    private void Record(long seq, in MotionState s, in ActionState a, in RuneState r)
    {
        // _touched comes from the Apply that produced this state, so each record holds only its
        // own tick's body contact.
        var entry = new OwnPrediction(in s, in a, in r, _events) { Touched = _touched };
        _pred.Record(seq, ref entry);
    }

    /// <summary>Classify a correction of our prediction against the server's state and
    /// measure its size.</summary>
    private void Correction(in MotionState mine, in MotionState server, long ack, byte events,
        bool motionSame)
    {
        // Order matters. An events mismatch is blamed on the server first, then contact is tried,
        // and only then is it a misprediction. motionSame marks one where only the actions
        // differed.
        if (_pred.At(ack).Events != events) Stats.ServerCorrections++;
        else if (ContactCorrection(in mine, in server, ack)) Stats.ContactCorrections++;
        else
        {
            Stats.Mispredictions++;
            if (motionSame) Stats.ActionMispredictions++;
        }
        long dx = mine.X - server.X, dy = mine.Y - server.Y;
        long errorDistSq = dx * dx + dy * dy;
        // The magnitude is clamped to int. Example: dx 3, dy 4 gives 5.
        int err = (int)Math.Min(int.MaxValue, IntGeometry.ISqrt(errorDistSq));
        // The sample list stops growing at 100000, while the max and large counts keep updating.
        if (Stats.CorrectionMm.Count < 100000) Stats.CorrectionMm.Add(err);
        if (err > MaxContactCorrectionMm) Stats.LargeCorrections++;
        if (err > Stats.MaxCorrectionMm) Stats.MaxCorrectionMm = err;
    }

    /// <summary>Reconcile against the server's own-player echo: take the echoed state as the base
    /// when there is no prediction yet or the player warped; otherwise compare it with the state
    /// recorded at the acked tick, and when it differs count the correction. Then replay the
    /// remaining inputs from the echoed state and smooth the display towards the result.</summary>
    private void Reconcile(ushort ackSeq, in OwnState own)
    {
        // Flags bit 2 marks a sequenced echo. Otherwise the ack is inferred from queued inputs:
        // NextTick 120 with 5 inputs gives 114.
        bool sequenced = (own.Flags & 2) != 0;
        long ack = sequenced
            ? Predictor<OwnPrediction, InputEntry, GameClient, OwnModel>.AckOf(ackSeq, NextTick)
            : NextTick - _inputs.Count - 1;
        // Stale or duplicate echoes are dropped.
        if (sequenced && ack <= _pred.ReconciledAck) return;
        // An ack at or past NextTick has no recorded input to replay from.
        if (sequenced && ack >= NextTick) return;
        // State is rebuilt at ack + 1, the tick after the acked input ran.
        var mine = FromOwn(in own, ack + 1);
        var acts = ActionsFromOwn(in own, ack + 1, StaminaCap, StaminaRegen);
        var runes = RunesFromOwn(in own, ack + 1);
        Stats.Reconciles++;

        // Runs on every echo so _warpSeq stays current even before a prediction exists.
        bool warped = TakeWarp(in own);
        if (!_havePred || warped)
        {
            // The first echo, or one after a warp, is taken as-is. _prev is reset so interpolation
            // does not slide from the old spot.
            _havePred = true;
            _now = mine;
            _act = acts;
            _rune = runes;
            _prevX = mine.X;
            _prevY = mine.Y;
        }
        else if (sequenced && _pred.Holds(ack))
        {
            ref OwnPrediction recorded = ref _pred.At(ack);
            bool motionSame = Same(in recorded.Motion, in mine, ack + 1);
            if (motionSame && SameActions(in recorded.Actions, in acts, ack + 1))
            {
                // The echo matched, so the ack advances. New events are stamped onto the records
                // from ack + 1 so later echoes at those ticks do not count as server corrections.
                _pred.ReconciledAck = ack;
                if (_events != own.ActionEvents)
                {
                    _events = own.ActionEvents;
                    for (long t = ack + 1; t < NextTick; t++) _pred.At(t).Events = _events;
                }
                // The replay is skipped only when runes and Chased match too. Otherwise it falls
                // through and replays without counting a correction.
                if (SameRunes(in recorded.Runes, in runes, ack + 1) && recorded.Motion.Chased == mine.Chased) return;
            }
            else Correction(in recorded.Motion, in mine, ack, own.ActionEvents, motionSame);
        }
        if (sequenced) _pred.ReconciledAck = ack;
        // When both the echoed and the recorded regen deadlines have already passed, the recorded
        // one is kept.
        if (sequenced && _pred.Holds(ack) && acts.RegenAt <= ack + 1
            && _pred.At(ack).Actions.RegenAt <= ack + 1)
            acts.RegenAt = _pred.At(ack).Actions.RegenAt;
        // SwingAim is not built from the echo, so it is carried over from the record.
        if (sequenced && _pred.Holds(ack)) acts.SwingAim = _pred.At(ack).Actions.SwingAim;

        _events = own.ActionEvents;
        bool wasDown = _act.Down;
        // The displayed position is captured before the replay so the smoother receives the whole
        // jump.
        int oldX = _now.X + _smooth.X, oldY = _now.Y + _smooth.Y;
        var start = new OwnPrediction(in mine, in acts, in runes, _events);
        var replay = _pred.Replay(this, ref start, ack, NextTick, _inputs);
        var rm = replay.Motion;
        // _prev shifts by the same delta, so the interpolation segment keeps its length after the
        // correction.
        _prevX += rm.X - _now.X;
        _prevY += rm.Y - _now.Y;
        _now = rm;
        _act = replay.Actions;
        _rune = replay.Runes;
        // Going from down to not-down across the replay counts as a respawn.
        SetOffset(oldX, oldY, warped, wasDown && !_act.Down);
    }

    /// <summary>True when the echoed warp counter moved since the last echo while a prediction
    /// was running: the player was moved by the server, so the prediction is snapped.</summary>
    private bool TakeWarp(in OwnState own)
    {
        // The first echo only stores the counter; a change counts as a warp only while predicting.
        bool warped = _havePred && own.WarpSeq != _warpSeq;
        _warpSeq = own.WarpSeq;
        if (!warped) return false;
        Stats.WarpResets++;
        _doorHold = false;
        return true;
    }

    /// <summary>Carry the displayed position across a reconcile: a warp clears the residual,
    /// otherwise the smoother takes the jump from the old displayed position.</summary>
    private void SetOffset(int oldX, int oldY, bool warped, bool respawned)
    {
        // A warp drops the residual and the interpolation start, so nothing eases in from the old
        // place.
        if (warped)
        {
            _smooth.Clear();
            _prevX = _now.X;
            _prevY = _now.Y;
        }
        else if (_smooth.Correct(oldX, oldY, _now.X, _now.Y))
        {
            // A snap reported by the smoother is counted as a respawn reset when the player just
            // got up.
            if (respawned) Stats.RespawnResets++;
            else Stats.Snaps++;
        }
    }

    /// <summary>One predicted tick of input <paramref name="e"/>: the shared steps, then sprint
    /// and movement against this tick's blockers, facing from aim, and the end-of-tick update.
    /// Returns the released charge, or a negative value when nothing was released.</summary>
    private int Apply(ref MotionState s, ref ActionState a, ref RuneState r, in InputEntry e, long tick)
    {
        // Reset every tick so only this tick's contact is recorded.
        _touched = false;
        var entry = new PredictedEntry(this, in s, in a, in r, tick);
        InputSteps.Run<PredictionSteps, PredictedEntry>(ref entry, in e);
        s = entry.Motion;
        a = entry.Actions;
        r = entry.Runes;
        bool sprinted = false;
        // A downed player moves only as a wisp, and a door hold freezes movement. The end-of-tick
        // update still runs.
        if ((!a.Down || OwnWisp) && !_doorHold)
        {
            s.SprintLock = PlayerMotion.NextSprintLock(s.SprintLock, s.Sprint, a.Stamina);
            sprinted = PlayerMotion.Sprints(ref s, ref a, tick);
            // Blockers are gathered at the pre-move position, and contact is checked both before
            // and after integrating.
            ReadOnlySpan<int> blockers = TickBlockers(s.X, s.Y, tick);
            bool nearBefore = NearBody(s.X, s.Y, blockers);
            PlayerMotion.Integrate(ref s, tick, _zone.Collision, ref a, blockers, SurfaceAt(s.X, s.Y));
            _touched = nearBefore || NearBody(s.X, s.Y, blockers);
        }
        // A release or charge faces the aim. A cast with a non-zero aim overrides it because it is
        // applied last.
        if (entry.Released >= 0 || entry.Charged > 0) s.Facing = IntGeometry.Octant(entry.AimX, entry.AimY);
        if (entry.Cast && (e.ActionAimX | e.ActionAimY) != 0) s.Facing = IntGeometry.Octant(e.ActionAimX, e.ActionAimY);
        PlayerActions.EndTick(ref a, tick, entry.Dodged, true, sprinted, 25);
        return entry.Released;
    }

    /// <summary>Whether a correction at <paramref name="ack"/> is explained by contact: a swing step
    /// near a monster, or a body touch / roll exit within the recorded ticks since the last ack.</summary>
    private bool ContactCorrection(in MotionState mine, in MotionState server, long ack)
    {
        // Uses only the stored zone bodies, without the herds and villagers that TickBlockers
        // adds.
        Span<int> blockers = _blockers.AsSpan(0, _blockersN);
        bool swung = false;
        bool touched = NearBody(server.X, server.Y, blockers);
        bool exiting = PlayerMotion.RollExitTicksLeft(in server, ack + 1) > 0;
        // Scans the recorded ticks since the last reconciled ack, at most 256 back.
        for (long t = Math.Max(_pred.ReconciledAck + 1, ack - 256 + 1); t <= ack; t++)
        {
            if (!_pred.Holds(t)) continue;
            ref OwnPrediction p = ref _pred.At(t);
            swung |= PlayerActions.SwingStepping(in p.Actions, t);
            touched |= p.Touched;
            exiting |= PlayerMotion.RollExitTicksLeft(in p.Motion, t) > 0;
        }
        return IsContactCorrection(in mine, in server, ack + 1, swung, _monstersXY.AsSpan(0, _monstersN))
            || IsBodyContactCorrection(in mine, in server, ack + 1, touched, exiting);
    }

    /// <summary>Whether (<paramref name="x"/>, <paramref name="y"/>) lies within a blocker's radius
    /// plus the body-contact margin; blockers are packed as x, y, radius triples.</summary>
    internal static bool NearBody(int x, int y, ReadOnlySpan<int> blockers)
    {
        // A trailing partial triple is ignored. reach is long so squaring it cannot overflow int.
        for (int i = 0; i + 3 <= blockers.Length; i += 3)
        {
            long reach = blockers[i + 2] + MaxBodyContactCorrectionMm;
            if (IntGeometry.DistSq(x, y, blockers[i], blockers[i + 1]) <= reach * reach) return true;
        }
        return false;
    }

    internal static bool IsBodyContactCorrection(in MotionState mine, in MotionState server, long nextTick,
        bool touched, bool exiting)
    {
        // The states may differ only in position, and the gap must fit the limit. Roll exits use
        // MaxRollExitContactCorrectionMm.
        if (!touched) return false;
        MotionState moved = mine;
        moved.X = server.X;
        moved.Y = server.Y;
        if (!Same(in moved, in server, nextTick)) return false;
        long dx = mine.X - server.X, dy = mine.Y - server.Y;
        long limit = exiting ? MaxRollExitContactCorrectionMm : MaxBodyContactCorrectionMm;
        return dx * dx + dy * dy <= limit * limit;
    }

    internal static bool IsContactCorrection(in MotionState mine, in MotionState server, long nextTick,
        bool swingStepped, ReadOnlySpan<int> monstersXY)
    {
        if (!swingStepped) return false;
        MotionState moved = mine;
        moved.X = server.X;
        moved.Y = server.Y;
        if (!Same(in moved, in server, nextTick)) return false;
        long dx = mine.X - server.X, dy = mine.Y - server.Y;
        // The gap must be within 100 (10_000 = 100²). A monster must be within 5350 of the server
        // position (28_622_500 = 5350²).
        if (dx * dx + dy * dy > 10_000) return false;
        // Monsters are packed as x, y pairs; an odd trailing value is ignored.
        for (int i = 0; i + 1 < monstersXY.Length; i += 2)
        {
            long mx = monstersXY[i] - server.X, my = monstersXY[i + 1] - server.Y;
            if (mx * mx + my * my <= 28_622_500) return true;
        }
        return false;
    }

    /// <summary>This tick's blockers: the zone's bodies plus the herds and villagers around
    /// (<paramref name="x"/>, <paramref name="y"/>).</summary>
    private ReadOnlySpan<int> TickBlockers(int x, int y, long tick)
    {
        // Grows whenever fewer than 48 slots would remain past the zone bodies. The new size is
        // _blockers.Length + 48.
        if (_tickBlockers.Length < _blockersN + 48) _tickBlockers = new int[_blockers.Length + 48];
        _blockers.AsSpan(0, _blockersN).CopyTo(_tickBlockers);
        int n = BodyBlock.AddCows(Herds, _cowPets, _zone, tick, x, y, 2610, _tickBlockers, _blockersN, null);
        n = AddVillagers(tick, x, y, _tickBlockers, n);
        return _tickBlockers.AsSpan(0, n);
    }

    public HerdPlan Herds
    {
        // Loaded on first read unless one is supplied at init.
        get => _herds ??= ShippedHerds();
        init => _herds = value;
    }

    private static HerdPlan ShippedHerds()
    {
        try
        {
            return HerdPlan.From(HgContent.Shipped);
        }
        catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException)
        {
            // Only IO, format and invalid-operation failures fall back to an empty plan; other
            // exceptions propagate.
            return new HerdPlan(Array.Empty<HerdDef>());
        }
    }

    public BodyRadii BodyRadii
    {
        get => _radii ??= ShippedRadii();
        init => _radii = value;
    }

    private static BodyRadii ShippedRadii()
    {
        try
        {
            return BodyRadii.From(HgContent.Shipped);
        }
        catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException)
        {
            // Same fallback rule as the herds: these three failure types give empty radii.
            return BodyRadii.Empty;
        }
    }

    public bool CanDodgeNow
        => _havePred && PlayerMotion.CanDodge(in _now, NextTick) && PlayerActions.CanDodge(in _act, NextTick);

    public int DrawTicksNow => _havePred ? PlayerActions.DrawTicks(in _act, NextTick) : 0;

    public bool TrueWindowNow => _havePred && PlayerActions.InTrueWindow(in _act, NextTick);

    public int RhythmNow => _havePred ? _act.Rhythm : 0;

    /// <summary>Scale an aim vector down so both components fit a <c>short</c>.</summary>
    private static void ClampAim(int x, int y, out short ax, out short ay)
    {
        // Widened to long so Math.Abs(int.MinValue) cannot overflow. Example: (65534, 100) scales
        // to (32767, 50).
        long longest = Math.Max(Math.Abs((long)x), Math.Abs((long)y));
        if (longest > short.MaxValue)
        {
            x = (int)(x * (long)short.MaxValue / longest);
            y = (int)(y * (long)short.MaxValue / longest);
        }
        ax = (short)x;
        ay = (short)y;
    }

    public bool CanAttackNow => _havePred && PlayerActions.CanAttack(in _act, NextTick);
}
