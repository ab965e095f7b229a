/*
 * Monster behaviour on a shared BrainTable whose columns are indexed by entity slot: an admin
 * command that spawns monsters around a player, boss fights (arena objects, enrage, marks, phases,
 * waves of reserve adds) and the per-tick engage brain with its second-beat chaining. Boss state
 * lives in a BossFights.Row holding phase, clocks, wave deadlines and the boss's adds.
 * PlaceReserves creates the adds dormant (state Dead) in a row outside the boss room. RunWaves
 * wakes them through WakeAdd, and ResetBossFight lines them up again, with KeepAddsDormant pulling
 * stray dormant bodies back to their spot.
 */
using System;
using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Monster AI: each species' walk, timing and strikes come from its brain.</summary>
internal sealed partial class MonstersModule : IModule
{
    public const string Id = "monsters";
    private const int RespawnTimerKind = 1;
    private const int MonstersPerCamp = 6;
    /// <summary>
    /// Besides its name, this value is the divisor that turns a Lunge.Direction component and a
    /// chase speed into a wanted velocity in BrainWalkStep.
    /// </summary>
    private const int CampRadiusMm = 10000;

    /// <summary>Where a boss's reserves wait: left of its home, outside the room, spaced along a row.</summary>
    private const int ReserveLeftMm = 6000, ReserveOutMm = 4000, ReserveGapMm = 1200;

    /// <summary>
    /// Negative values are sentinel camp ids, kept apart from the real camp indexes below
    /// MaxCampCount.
    /// </summary>
    public const int TestCamp = -2;
    /// <summary>
    /// Admin-spawned monsters and boss reserve adds are both tagged with this camp.
    /// </summary>
    public const int EncounterCamp = -3;
    public const int MaxCampCount = 64;
    internal const int EveryRoom = -2;

    public const int HoldCamp = -4;
    /// <summary>
    /// HoldAsideMm is also the leash radius given to every boss reserve add in PlaceReserves.
    /// </summary>
    private const int HoldLeashMm = 30000, HoldAsideMm = 14000, HoldSpacingMm = 700;

    internal const int PickHoldTicks = 50;
    private const int NoPickRetryTicks = 5;
    /// <summary>
    /// RoomMaxPlayers sizes the stack buffer of candidate players in PickMarks, so at most 16
    /// non-holder players are considered.
    /// </summary>
    private const int RoomMaxPlayers = 16, VolleyEvents = 5, NightCheckTicks = 25;
    private const int TurnRateDen = 18000, MaxActionCode = 127;

    internal const uint PaceStream = 0x80000200u;
    internal const uint JitterStream = 0x80000300u;
    internal const uint StringStream = 0x80000301u;
    internal const uint FastStream = 0x80000302u;

    private ViewHandle<ITalentView> _talents;

    /// <summary>
    /// Registers the admin spawn command as four parts: a validator run through ctx.Check, an
    /// executor that issues the real commands, and a writer and reader that must agree on field
    /// order.
    /// </summary>
    private void BuildAdmin(IModuleBuilder b) => b.Command(
        "hg.admin-spawn",
        (ctx, c) =>
        {
            if (!Species.Loaded) return CommandResult.Reject("monsters.no-species");
            if (Species.Find(c.Species) is null) return CommandResult.Reject("monsters.unknown-species");
            // The executor indexes AdminRing by k from 0 to Count − 1, so this bound also bounds
            // that index.
            if (c.Count < 1 || c.Count > 8) return CommandResult.Reject("monsters.bad-count");
            var bodies = ctx.View<IBodyView>();
            if (!bodies.TryGetPlayer(c.Player, out EntityId e)) return CommandResult.Reject("body.not-joined");
            int ox = bodies.X[(int)e.Index], oy = bodies.Y[(int)e.Index];
            // Dry-runs a body add at the player's spot and a health add, returning the first
            // failing result, before any entity is created.
            var check = ctx.Check(new AddBodyCommand(EntityId.None, BodyKind.Monster, ox, oy));
            return check.Ok ? ctx.Check(new AddHealthCommand(EntityId.None, 100)) : check;
        },
        (ctx, c) =>
        {
            var bodies = ctx.View<IBodyView>();
            // The player is looked up again and the executor does nothing if they have left since
            // validation.
            if (!bodies.TryGetPlayer(c.Player, out EntityId e)) return;
            // The validator already rejected unknown species, which is what the null-forgiving
            // operator relies on.
            var sp = Species.Find(c.Species)!;
            int hp = sp.MaxHp(ctx.View<ITuningView>().Tuning);
            var col = ctx.View<IZoneView>().Zone.Collision;
            for (int k = 0; k < c.Count; k++)
            {
                EntityId id = ctx.Entities.Create();
                int x = bodies.X[(int)e.Index] + AdminRing[k].Item1, y = bodies.Y[(int)e.Index] + AdminRing[k].Item2;
                // Passed by reference so the collision map may shift each ring spot off a wall.
                col.Resolve(ref x, ref y);
                _t.Add(id, x, y, sp.LeashRadiusMm, sp);
                // EncounterCamp keeps these monsters out of camp respawn bookkeeping that works on
                // real camp indexes.
                _t.SetCamp((int)id.Index, EncounterCamp);
                ctx.Issue(new AddBodyCommand(id, BodyKind.Monster, x, y));
                ctx.Issue(new AddHealthCommand(id, hp));
            }
        },
        (w, c) =>
        {
            // Writes species then count, the same order the reader takes them back.
            w.WriteUInt32(c.Species);
            w.WriteInt32(c.Count);
        },
        (ref SimReader r) => new AdminSpawnCommand(r.ReadUInt32(), r.ReadInt32()));

    /// <summary>How many of the boss's arena objects for a role are on and within <paramref name="mm"/> of its home.</summary>
    private static int ArenaLitNear(BrainTable t, IDungeonView dungeon, int i, string role, int mm)
    {
        // ArenaObjects fills at most this buffer of eight point indexes and returns how many it
        // wrote.
        Span<int> points = stackalloc int[8];
        int n = ArenaObjects(t, dungeon, i, role, points);
        int lit = 0;
        // Squared in long so large radii do not overflow: with mm 5000, r2 is 25,000,000 and a
        // point 3000, 4000 from home counts.
        long r2 = (long)mm * mm;
        for (int k = 0; k < n; k++)
        {
            if (!dungeon.PointOn(points[k])) continue;
            DungeonPoint p = dungeon.Data.Points[points[k]];
            long dx = p.X - t.HomeX[i], dy = p.Y - t.HomeY[i];
            if (dx * dx + dy * dy <= r2) lit++;
        }
        return lit;
    }

    /// <summary>Mends every rotted object of the boss's arena.</summary>
    private static void MendArena(SystemContext ctx, BrainTable t, IDungeonView dungeon, int i)
    {
        // Species without a boss definition have no arena to mend.
        var b = t.Sp[i].Boss;
        if (b is null) return;
        var self = new EntityId((uint)i, t.Gen[i]);
        Span<int> points = stackalloc int[8];
        foreach (BossArena arena in b.Arena)
        {
            int n = ArenaObjects(t, dungeon, i, arena.Role, points);
            for (int k = 0; k < n; k++)
                if (dungeon.PointRotted(points[k])) ctx.Send(self, new ArenaObjectMessage(points[k], ArenaOp.Mend));
        }
    }

    /// <summary>
    /// Clock[3] is the enrage clock shared with RunEnrage and Enraged, armed only when the phase
    /// being entered is the enrage phase.
    /// </summary>
    private static void StartEnrage(BrainTable t, BossFights.Row row, int i, int phase, long tick)
    {
        BossEnrage? enrage = t.Sp[i].Boss?.Enrage;
        if (enrage is not null && enrage.Phase == phase) row.Clock[3] = tick + enrage.EveryTicks;
    }

    /// <summary>Once the enrage phase is reached, breaks one intact arena object each period.</summary>
    private static void RunEnrage(SystemContext ctx, BrainTable t, IDungeonView dungeon, BossFights.Row row, int i)
    {
        BossEnrage? enrage = t.Sp[i].Boss?.Enrage;
        // A timer-only enrage, with no Breaks role, never breaks objects here; Enraged handles it.
        if (enrage?.Breaks is not { } breaks || row.Phase < enrage.Phase) return;
        long now = ctx.Tick;
        if (now < row.Clock[3]) return;
        // The clock re-arms before the search, so a period with no breakable object still waits a
        // full EveryTicks.
        row.Clock[3] = now + enrage.EveryTicks;
        Span<int> points = stackalloc int[8];
        int n = ArenaObjects(t, dungeon, i, breaks, points);
        for (int k = 0; k < n; k++)
        {
            // Only objects neither on nor rotted are broken, and the return limits it to one break
            // per period.
            if (dungeon.PointOn(points[k]) || dungeon.PointRotted(points[k])) continue;
            ctx.Send(new EntityId((uint)i, t.Gen[i]), new ArenaObjectMessage(points[k], ArenaOp.Break));
            return;
        }
    }

    private static bool Enraged(BrainTable t, IDungeonView dungeon, BossFights.Row row, int i, long tick)
    {
        BossEnrage? enrage = t.Sp[i].Boss?.Enrage;
        if (enrage is null || row.Phase < enrage.Phase) return false;
        // Without a Breaks role, the enrage is purely the clock armed by StartEnrage.
        if (enrage.Breaks is null) return tick >= row.Clock[3];
        Span<int> points = stackalloc int[8];
        int n = ArenaObjects(t, dungeon, i, enrage.Breaks, points);
        bool broken = false;
        // Every object must be rotted or on; one that is off and not rotted ends the check at
        // false. With no objects, or none rotted, the boss is not enraged.
        for (int k = 0; k < n; k++)
        {
            if (dungeon.PointRotted(points[k])) broken = true;
            else if (!dungeon.PointOn(points[k])) return false;
        }
        return broken;
    }

    /// <summary>Picks the players a boss mark lands on: the holder alone, or others at random with the holder last.</summary>
    private static int PickMarks(SystemContext ctx, BrainTable t, int i, string role, int holder, ReadOnlySpan<int> players, Span<int> dest)
    {
        BossMark mark = t.Sp[i].Boss!.Mark(role);
        // Target-picked marks ignore the other players and land on the holder alone.
        if (mark.Pick == BossMarkPick.Target)
        {
            dest[0] = holder;
            return 1;
        }
        var self = new EntityId((uint)i, t.Gen[i]);
        Span<int> others = stackalloc int[RoomMaxPlayers];
        int count = 0;
        foreach (int p in players)
            if (p != holder && count < others.Length) others[count++] = p;
        // For example, three other players and a mark Count of 2 draw two of them and leave no
        // room for the holder; with one other player the holder fills the second place.
        int want = IntMath.Min(mark.Count, dest.Length);
        int picked = 0;
        for (; picked < want && picked < count; picked++)
        {
            // Draws a rank below the number still unpicked, passing the boss entity and pick
            // number, then takes the player with that rank among those not yet in dest.
            int n = (int)ctx.Rng.Below(self, (uint)(picked + 1), (uint)(count - picked));
            for (int k = 0; k < count; k++)
            {
                if (dest.Slice(0, picked).Contains(others[k])) continue;
                if (n-- == 0)
                {
                    dest[picked] = others[k];
                    break;
                }
            }
        }
        // The holder only fills a place the others left, so it always comes last.
        if (picked < want) dest[picked++] = holder;
        return picked;
    }

    private static void FollowMark(BrainTable t, IBodyView bodies, int i, string role, int x, int y)
    {
        BossMark? mark = t.Sp[i].Boss?.Mark(role);
        if (mark is null || !mark.Follow) return;
        int p = (int)t.Target[i].Index;
        // A stale target, whose generation no longer matches the body slot, leaves the heading as
        // it is.
        if (p < bodies.SlotCount && bodies.Generation[p] == t.Target[i].Generation)
            t.Heading[i] = Lunge.HeadingOf(bodies.X[p] - x, bodies.Y[p] - y);
    }

    /// <summary>Starts the second beat after a strike, if one is due. False when the strike ends here.</summary>
    private static bool ChainFollowUp(SystemContext ctx, BrainTable t, IBodyView bodies, int i, in MonsterAttack attack, long tick)
    {
        byte beat = t.Beat[i];
        // Beat is cleared first so a strike never chains more than once from the same flag; 1
        // marks a strike that was itself a second beat.
        t.Beat[i] = 0;
        if (beat == 1 || !Targets(t, bodies, i)) return false;
        // Beat 2 was set in EngageBrain when the varied wind-up chose a fast string; FastBeat
        // supplies the next role and delay.
        if (beat == 2 && FastBeat(ctx, t, i, in attack, out WindUpString chain, out int after))
        {
            ChainBeat(t, bodies, i, chain.Then, after, tick);
            return true;
        }
        // Otherwise a second beat comes only from the brain move's FollowUp, and only when the
        // target has parried.
        if (BrainMoveOf(t, i, attack.Id)?.FollowUp is not { } follow || !t.HasParried(t.Target[i])) return false;
        ChainBeat(t, bodies, i, follow.Role, follow.AfterTicks, tick);
        return true;
    }

    private static void ChainBeat(BrainTable t, IBodyView bodies, int i, int role, int afterTicks, long tick)
    {
        MonsterAttack attack = t.Sp[i].Move(role);
        // Starts from the monster's current body position and heading, then re-aims at the
        // target's predicted spot.
        StartWindUp(t, i, bodies.X[i], bodies.Y[i], t.Heading[i], in attack, tick, afterTicks);
        t.Beat[i] = 1;
        AimSecondBeat(t, bodies, i, in attack, tick);
    }

    private static void TrackSecondBeat(BrainTable t, IBodyView bodies, int i, long tick, int commitMs)
    {
        // Keeps re-aiming only while at least the commit window of the wind-up remains; after that
        // the heading stays locked.
        if (t.StateUntil[i] - tick < AttackPhases.CommitTicksOf(commitMs) || !Targets(t, bodies, i)) return;
        if (t.Sp[i].MoveOf(t.ActionCol[i]) is not { } attack) return;
        AimSecondBeat(t, bodies, i, in attack, tick);
    }

    private static bool Targets(BrainTable t, IBodyView bodies, int i)
    {
        EntityId target = t.Target[i];
        int p = (int)target.Index;
        // The monster's own slot must also be in range because AimSecondBeat reads its body
        // position.
        return p < bodies.SlotCount && bodies.Generation[p] == target.Generation && i < bodies.SlotCount;
    }

    /// <summary>Aims at where the target will be when its dodge ends.</summary>
    private static void AimSecondBeat(BrainTable t, IBodyView bodies, int i, in MonsterAttack move, long tick)
    {
        int p = (int)t.Target[i].Index;
        MotionState motion = bodies.Motion(p);
        // Predicts the target's spot at the end of its dodge: at X 1000 with DodgeVx 50 and 4
        // ticks left, it aims at X 1200.
        long ahead = motion.IsDodging(tick) ? motion.DodgeUntil - tick : 0;
        int dx = (int)(bodies.X[p] + motion.DodgeVx * ahead - bodies.X[i]);
        int dy = (int)(bodies.Y[p] + motion.DodgeVy * ahead - bodies.Y[i]);
        t.Heading[i] = Lunge.HeadingOf(dx, dy);
        // Thrown moves and travelling moves take their lob steps and leap length from the same
        // predicted offset.
        if (move.Thrown) t.LobCol[i] = (byte)MonsterAttacks.LobSteps(dx, dy);
        if (move.TravelMm > 0) t.LeapLen[i] = MonsterAttacks.TravelFor(in move, dx, dy);
    }

    private static void EnterPhase(BrainTable t, BossFights.Row row, int i, int phase, long tick)
    {
        row.Phase = (byte)phase;
        BossWave[] waves = t.Sp[i].Boss?.Waves ?? Array.Empty<BossWave>();
        row.EnsureWaves(waves.Length);
        for (int w = 0; w < waves.Length; w++)
            row.WaveNext[w] = waves[w].Phase == phase ? IntMath.Max(1L, tick + waves[w].FirstAfterTicks) : 0;
        StartEnrage(t, row, i, phase, tick);
    }

    /// <summary>Moves the boss to its next phase once its health drops below the current phase's share.</summary>
    private static bool AdvancePhase(BrainTable t, BossFights.Row row, IHealthView health, int i, long tick)
    {
        var b = t.Sp[i].Boss;
        // Phase 0 means the fight has not started, and the last phase never advances.
        if (b is null || row.Phase == 0 || row.Phase >= b.LastPhase) return false;
        long max = health.MaxHp[i];
        // Phases holds a percent per phase: with MaxHp 2000 and a threshold of 60, the boss
        // advances once Hp is below 1200. It advances at most one phase per call.
        if (max <= 0 || health.Hp[i] * 100L >= max * b.Phases[row.Phase - 1]) return false;
        EnterPhase(t, row, i, row.Phase + 1, tick);
        BossScript? script = t.Sp[i].Script;
        // Only bosses without a scripted phase move pause, for TransitionTicks, during which
        // InTransition zeroes their wanted velocity.
        if (script is null || script.PhaseMoveIndex < 0) row.HoldUntil = tick + b.TransitionTicks;
        return true;
    }

    private static bool InTransition(BrainTable t, BossFights.Row row, int i, long tick)
    {
        if (tick >= row.HoldUntil) return false;
        t.WantVx[i] = 0;
        t.WantVy[i] = 0;
        return true;
    }

    /// <summary>Wakes each due wave of the boss's current phase from its reserve, around the boss's home.</summary>
    private static void RunWaves(SystemContext ctx, BrainTable t, BossFights.Row row, int i)
    {
        var b = t.Sp[i].Boss;
        if (b is null) return;
        long now = ctx.Tick;
        row.EnsureWaves(b.Waves.Length);
        for (int w = 0; w < b.Waves.Length; w++)
        {
            var wave = b.Waves[w];
            if (row.WaveNext[w] is 0 || now < row.WaveNext[w] || wave.Phase != row.Phase) continue;
            // A wave with no repeat period fires once and is disarmed.
            row.WaveNext[w] = wave.EveryTicks > 0 ? now + wave.EveryTicks : 0;
            int reserve = b.Reserve(wave.Reserve);
            for (int j = 0; j < wave.Count; j++)
            {
                // OffsetsMm holds x, y pairs, cycled by add: with two pairs and Count 3 the pairs
                // used are 0, 1, 0. It needs at least one pair.
                int k = j % (wave.OffsetsMm.Length / 2) * 2;
                // A wave larger than its reserve's dormant adds wakes only as many as remain;
                // WakeAdd's false is ignored.
                WakeAdd(ctx, t, row, reserve, t.HomeX[i] + wave.OffsetsMm[k], t.HomeY[i] + wave.OffsetsMm[k + 1], t.Target[i]);
            }
        }
    }

    /// <summary>Where a boss's reserves line up: a row left of its home past the room's far edge, or past
    /// its near edge when only that row is clear of rooms.</summary>
    private static (int X, int Y) ReserveSpot(BrainTable t, int boss, DungeonData d, int room, int count)
    {
        DungeonRoom r = d.Rooms[room];
        int x = t.HomeX[boss] - ReserveLeftMm;
        int below = r.MaxY + ReserveOutMm, above = r.MinY - ReserveOutMm;
        // The row below the room is used when clear, or when neither row is clear; the row above
        // only when it alone is clear.
        return RowClear(d, x, below, count) || !RowClear(d, x, above, count) ? (x, below) : (x, above);
    }

    private static bool RowClear(DungeonData d, int x, int y, int count)
    {
        // Checks each add spot of the row, spaced ReserveGapMm apart from x; any spot inside a
        // room blocks it.
        for (int k = 0; k < count; k++) if (d.RoomOf(x + k * ReserveGapMm, y) >= 0) return false;
        return true;
    }

    private void PlaceReserves(CommandContext ctx, int boss, EncounterSlot slot)
    {
        var b = _t.Sp[boss].Boss;
        if (b is null || b.Reserves.Length == 0) return;
        // Only bosses with reserves get a BossFights row here.
        var add = _t.Bosses.Add(boss);

        var tun = ctx.View<ITuningView>().Tuning;
        int total = 0;
        foreach (var reserve in b.Reserves) total += reserve.Count;
        (int x, int y) = ReserveSpot(_t, boss, ctx.View<IDungeonView>().Data, slot.Room, total);
        for (int r = 0; r < b.Reserves.Length; r++)
        {
            var species = Species.Find(b.Reserves[r].SpeciesHash)!;
            for (int i = 0; i < b.Reserves[r].Count; i++, x += ReserveGapMm)
            {
                EntityId id = ctx.Entities.Create();
                _t.Add(id, x, y, HoldAsideMm, species);
                int slot_ = (int)id.Index;
                _t.SetCamp(slot_, EncounterCamp);
                // Created dormant: the add has a body and full health but waits in the Dead state
                // until a wave wakes it.
                _t.StateCol[slot_] = MonsterState.Dead;
                _t.SetLevelOffset(slot_, _t.LevelOffsetOf(boss), Rules);
                _t.CopyParty(slot_, boss);
                // Adds and AddReserve are parallel lists; WakeAdd reads the reserve index at the
                // same position.
                add.Adds.Add(slot_);
                add.AddReserve.Add((byte)r);
                ctx.Issue(new AddBodyCommand(id, BodyKind.Monster, x, y));
                ctx.Issue(new AddHealthCommand(id, _t.MaxHpOf(slot_, tun)));
            }
        }
    }

    /// <summary>Wakes a dormant add of the given reserve at (x, y). False when that reserve has none left.</summary>
    private static bool WakeAdd(SystemContext ctx, BrainTable t, BossFights.Row row, int reserve, int x, int y, EntityId target)
    {
        for (int k = 0; k < row.Adds.Count; ++k)
        {
            int i = row.Adds[k];
            // Takes the first Dead add of the requested reserve, so an add that is Dead again can
            // be woken again.
            if (row.AddReserve[k] != reserve || t.StateCol[i] != MonsterState.Dead) continue;
            t.HomeX[i] = t.FromX[i] = t.GoalX[i] = x;
            t.HomeY[i] = t.FromY[i] = t.GoalY[i] = y;
            // Clears the action, lob and cooldown left from any earlier life.
            t.ActionCol[i] = t.LobCol[i] = 0;
            t.NextBloom[i] = 0;
            t.Target[i] = target;
            t.StateCol[i] = MonsterState.Alert;
            t.StateUntil[i] = ctx.Tick + t.Sp[i].AlertTicks;
            t.GiveUpAt[i] = ctx.Tick + t.Sp[i].GiveUpTicks;
            // The add gets a RespawnedMessage carrying its new spot, so its body is moved by that
            // message's handler.
            ctx.Send(new EntityId((uint)i, t.Gen[i]), new RespawnedMessage(x, y));
            return true;
        }
        return false;
    }

    private static void ResetBossFight(BrainTable t, IDungeonView dungeon, BossFights.Row row)
    {
        int boss = row.Monster;
        row.Phase = 0;
        row.StopMeter();
        row.OpenUntil = 0;
        // Taken goes back to 100 and every wave deadline to 0, the disarmed value.
        row.Taken = 100;
        row.HoldUntil = 0;
        row.Cycle = 0;
        Array.Clear(row.WaveNext);
        if (!dungeon.Active || row.Adds.Count == 0) return;
        (int x, int y) = ReserveSpot(t, boss, dungeon.Data, dungeon.RoomOf(t.HomeX[boss], t.HomeY[boss]), row.Adds.Count);
        foreach (int a in row.Adds)
        {
            t.Target[a] = EntityId.None;
            t.ActionCol[a] = 0;
            t.LobCol[a] = 0;
            t.WantVx[a] = 0;
            t.WantVy[a] = 0;
            t.StateCol[a] = MonsterState.Dead;
            t.HomeX[a] = t.FromX[a] = t.GoalX[a] = x;
            t.HomeY[a] = t.FromY[a] = t.GoalY[a] = y;
            // Each add's home moves to its own spot along the row, but its body is moved later by
            // KeepAddsDormant.
            x += ReserveGapMm;
        }
    }

    private static void KeepAddsDormant(SystemContext ctx, BrainTable t, IBodyView bodies, BossFights.Row row)
    {
        foreach (int ra in row.Adds)
        {
            // A dormant add stays as it is only when its body sits within 1000 mm of its home on
            // both axes; otherwise it is sent back there.
            bool adds = t.StateCol[ra] != MonsterState.Dead
                || ra < bodies.SlotCount
                    && IntMath.Abs(bodies.X[ra] - t.HomeX[ra]) <= 1000
                    && IntMath.Abs(bodies.Y[ra] - t.HomeY[ra]) <= 1000;
            if (adds) continue;
            ctx.Send(new EntityId((uint)ra, t.Gen[ra]), new RespawnedMessage(t.HomeX[ra], t.HomeY[ra]));
        }
    }

    private static void EngageBrain(
        SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, IDungeonView dungeon, int i, int x, int y)
    {
        long dx;
        long dy;
        // KeepChase supplies the offset to the target and returns false when the chase ends this
        // tick.
        if (!KeepChase(ctx, t, bodies, dungeon, i, x, y, out dx, out dy)) return;
        long now = ctx.Tick;
        MonsterSpeciesDef sp = t.Sp[i];
        MonsterBrain brain = sp.Brain;
        long d2 = dx * dx + dy * dy;
        byte want = Lunge.HeadingOf((int)dx, (int)dy);

        if (brain.BackOffTicks > 0 && BackingOff(t, i, now))
        {
            BackOff(t, i, dx, dy, brain.BackOffPercent);
            return;
        }

        if (brain.TurnsInPlace)
        {
            long turnMm = sp.CloseTurnMm;
            // Close targets inside CloseTurnMm turn by the species' CloseTurnSteps; farther ones
            // by the tick-based TurnSteps.
            int steps = turnMm > 0 && d2 <= turnMm * turnMm ? sp.CloseTurnSteps : TurnSteps(now);
            t.Heading[i] = MonsterAttacks.TurnToward(t.Heading[i], want, steps);
        }

        (int waitMin, int waitMax) = brain.WaitOf(sp);
        long needed = Range2(waitMin);
        // The commit window in 20 ms steps: a window of 400 ms gives 20 pips.
        int tokenPips = ctx.Read<ITuningView>().Tuning.CommitWindowMs / 20;
        int mask = TokenMask(t, bodies, i, x, y, now, tokenPips);
        // DecideMove returns a brain move index, or -1 when no move is wanted.
        int m = DecideMove(ctx, t, bodies, health, i, x, y, d2, want, now, mask);
        // A chosen move that fails MoveStarts falls through to the walk, not to waiting, since
        // waiting needs no move at all.
        if (m != -1
            && MoveStarts(t, bodies, i, m, x, y, d2, want, needed))
        {
            BrainMove choice = brain.Moves[m];
            MonsterAttack attack = sp.Move(choice.Role);
            bool someplaceElse;
            int windUpMs = VariedWindUp(ctx, t, i, choice.Role, attack.TelegraphTicks, attack.Big, out someplaceElse);
            // When another monster's claim blocks the move, the monster sidesteps instead.
            if (ClaimMove(ctx, t, bodies, i, m, x, y, windUpMs, tokenPips))
            {
                StartBrainMove(t, i, x, y, choice, want, dx, dy, now, windUpMs);
                if (someplaceElse) t.Beat[i] = 2;
                PickStarted(t, i, m);
            }
            else Sidestep(t, i, dx, dy, now);
        }
        else if (m == -1 && d2 <= needed)
        {
            Wait(ctx, t, bodies, i, x, y, dx, dy, waitMax);
        }
        else BrainWalkStep(t, i, dx, dy, d2, want);
    }

    /// <summary>The queued move's wind-up: it keeps its own telegraph on every cooldown.</summary>
    private static void StartBrainMove(
        BrainTable t, int i, int x, int y, BrainMove m, byte want, long dx, long dy, long tick, int windUpTicks)
    {
        MonsterSpeciesDef sp = t.Sp[i];
        MonsterAttack attack = sp.Move(m.Role);
        // NextBloom holds the next time a move may start; only moves flagged Cooldown push it
        // back.
        if (m.Cooldown) t.NextBloom[i] = tick + attack.CooldownTicks;
        // A move with no Aim set faces the target; otherwise it keeps the current heading.
        StartWindUp(t, i, x, y, m.Aim == default ? want : t.Heading[i], in attack, tick, windUpTicks);
        if (attack.Thrown) t.LobCol[i] = (byte)MonsterAttacks.LobSteps((int)dx, (int)dy);
        if (attack.TravelMm > 0) t.LeapLen[i] = MonsterAttacks.TravelFor(in attack, (int)dx, (int)dy);
    }

    /// <summary>A brain walk when no move starts: stay rooted, step along the facing, or chase the
    /// target, a stalker slowed while out of its reach.</summary>
    private static void BrainWalkStep(BrainTable t, int i, long dx, long dy, long d2, byte want)
    {
        MonsterSpeciesDef sp = t.Sp[i];
        MonsterBrain brain = sp.Brain;
        int speed = sp.ChaseSpeedMmPerTick;
        switch (brain.Walk)
        {
            case BrainWalk.Rooted:
                // Rooted walks write no velocity at all.
                return;
            case BrainWalk.Front:
                // Front walkers step only while facing within 64 heading units of the target, and
                // stop once a front move reaches it if StandInReach is set.
                if (MonsterAttacks.HeadingGap(want, t.Heading[i]) > MaxCampCount) return;
                if (brain.StandInReach && InFrontReach(sp, d2)) return;
                Lunge.Direction(t.Heading[i], out int hx, out int hy);
                t.WantVx[i] = (short)(hx * speed / CampRadiusMm);
                t.WantVy[i] = (short)(hy * speed / CampRadiusMm);
                return;
            case BrainWalk.Stalk:
                // A stalker beyond its longest reach walks at StalkPercent of its chase speed: 80
                // at 50 percent gives 40.
                if (d2 > Range2(LongestReach(sp))) speed = speed * brain.StalkPercent / 100;
                break;
        }
        // Every walk that reaches here, stalk or chase, steers through the path table and moves at
        // the full or reduced speed toward the target.
        t.Paths.Aim(i, dx, dy);
        EntityColumns.ScaleTo((int)dx, (int)dy, speed, out int ox, out int oy);
        t.WantVx[i] = (short)ox;
        t.WantVy[i] = (short)oy;
    }

    /// <summary>Whether a front move of the species reaches a target at squared distance <paramref name="d2"/>.</summary>
    private static bool InFrontReach(MonsterSpeciesDef sp, long d2)
    {
        foreach (BrainMove m in sp.Brain.Moves)
            if (m.Front && d2 <= Range2(MovePick.ReachMm(sp, m))) return true;
        return false;
    }

    /// <summary>The farthest reach among the brain's moves.</summary>
    private static int LongestReach(MonsterSpeciesDef sp)
    {
        int m = 0;
        // Zero when the brain has no moves.
        foreach (BrainMove bm in sp.Brain.Moves) m = IntMath.Max(m, MovePick.ReachMm(sp, bm));
        return m;
    }

    /// <summary>Holds the next move back by each move's first-use delay, counted from this tick.</summary>
    private static void BrainAwake(BrainTable t, int i, long tick)
    {
        MonsterBrain? brain = t.Sp[i].Brain;
        if (brain is null) return;
        foreach (BrainMove m in brain.Moves)
            if (m.FirstAfterTicks is { } after) t.NextBloom[i] = tick + after;
    }

    /// <summary>
    /// Null when the species has no brain or no brain move matches the attack.
    /// </summary>
    private static BrainMove? BrainMoveOf(BrainTable t, int i, AttackId action) => t.Sp[i].Brain?.MoveFor(t.Sp[i], action);
}
