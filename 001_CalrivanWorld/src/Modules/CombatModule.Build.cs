/*
 * Wires the combat module into the simulation by registering its health table, views, player and
 * follow-up commands, two systems and a save section, and it implements several of those handlers
 * plus the per-tick resolution pass. Each command pairs a Validate method, which reads views and
 * the shared table `_t` and rejects with a reason key, with an Execute method that changes `_t`.
 * The Execute methods read lookups without checking them again, so they rely on the checks in
 * their Validate method. `Resolve` runs once per tick in the resolution phase. It judges due
 * pending hits, then runs strikes, hazards, surfaces and arrows, and finally respawns downed
 * players. Counter judging is shared by the test command and `Counterspell`, and `Countered` reads
 * the answers that `Counter` records.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class CombatModule : IModule
{
    /// <summary>
    /// Pays the clean-dodge reward at most once per dodge. It returns early for Pool-shaped
    /// strikes, for defenders without a health row, and when the body slot at that index now holds
    /// a different entity. `PaidRoll` remembers the dodge start it already paid for. A second
    /// strike during the same dodge finds a matching value and returns, while a new dodge start
    /// pays again.
    /// </summary>
    private static void CleanDodged(SystemContext ctx, HealthTable t, IBodyView bodies, EntityId defender, EntityId monster,
        StrikeShape shape, long now)
    {
        int i = (int)defender.Index;
        if (shape == StrikeShape.Pool || !t.Has(defender) || bodies.EntityAt(i) != defender) return;
        long start = bodies.DodgeStartMs[i];
        // The method also returns when the dodge start holds the constant -2305843009213693952.
        if (start == -2305843009213693952L || t.Dodges.PaidRoll[i] == start) return;
        t.Dodges.PaidRoll[i] = start;
        ctx.Send(defender, new FocusGainMessage(defender, 10));
        t.Journal.Add(new CleanDodgeEvent(bodies.PlayerAt(i), monster, now));
        Practised(t, defender, bodies.PlayerAt(i), monster, PracticeDrill.CleanDodge, now);
    }

    /// <summary>
    /// The wire format carries only `ViewMs` as an Int64, and the write and read lambdas must keep
    /// the same order.
    /// </summary>
    private void BuildCounters(IModuleBuilder b)
        => b.Command<TestCounterCommand>("hg.test-counter", ValidateTestCounter, ExecuteTestCounter,
            (w, c) => w.WriteInt64(c.ViewMs), (ref SimReader r) => new TestCounterCommand { ViewMs = r.ReadInt64() });

    /// <summary>
    /// Judges a counter against the monster's landing ticks, using `LandTicks.None` when the brain
    /// view is unset. Every attempt is journaled, including a miss, which returns -1. On success
    /// the verdict tick becomes a state time, the answer is recorded in `Counters`, and only the
    /// first `Live` entry with the same monster and landing time is removed. The verdict is
    /// returned.
    /// </summary>
    internal static long Counter(HealthTable t, CombatTuning tuning, int player, EntityId counterer, EntityId monster, long judgedMs)
    {
        var land = t.Brain?.Value.LandTicksOf((int)monster.Index) ?? LandTicks.None;
        long verdict = CommitWindow.Judge(judgedMs, land, tuning.CommitWindowMs);
        t.Journal.Add(new CounterJudgedEvent(player, monster, judgedMs, verdict));
        if (verdict == -1) return verdict;
        long landMs = Rewind.StateMs(verdict);
        t.Counters.Answer(counterer, monster, landMs);
        for (int i = 0; i < t.Live.Count; i++)
            if (t.Live[i].Monster == monster && t.Live[i].LandMs == landMs) { t.Live.RemoveAt(i); break; }
        return verdict;
    }

    /// <summary>
    /// Reports whether `Counter` already answered this pending hit's defender, monster and landing
    /// time. If so, it journals a Countered outcome with zero damage so the caller can skip the
    /// hit.
    /// </summary>
    private static bool Countered(HealthTable t, in PendingHit p, int player, long now)
    {
        if (!t.Counters.Answered(p.Defender, p.Monster, p.LandMs)) return false;
        t.Journal.Add(new StrikeJudgedEvent(player, p.Monster, p.HitMs, now, p.HitMs, StrikeOutcome.Countered, 0));
        return true;
    }

    /// <summary>
    /// The checks run in order: test hooks on, player joined with a health row, and a live monster
    /// nearby. `ExecuteTestCounter` depends on all three because it ignores the lookup result and
    /// uses the nearest-monster index directly.
    /// </summary>
    private CommandResult ValidateTestCounter(CommandReadContext ctx, TestCounterCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var e) || !_t.Has(e))
            return CommandResult.Reject("body.not-joined");
        return NearestLiveMonster(bodies, (int)e.Index) >= 0 ? CommandResult.Accept
            : CommandResult.Reject("combat.no-test-target");
    }

    private void ExecuteTestCounter(CommandContext ctx, TestCounterCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        bodies.TryGetPlayer(c.Player, out var e);
        var tuning = ctx.View<ITuningView>().Tuning;
        int i = (int)e.Index;
        // The judged time is derived from the current state time, the client's view time and the
        // player's lag bound.
        long judged = Rewind.CounterJudgedMs(
            tuning, Rewind.StateMs(ctx.Tick), c.ViewMs, bodies.LagBoundMs[i], -2305843009213693952L);
        Counter(_t, tuning, c.Player, e, bodies.EntityAt(NearestLiveMonster(bodies, i)), judged);
    }

    /// <summary>
    /// Judges a counter at `now` minus the chop's `CounterRewindMs`. On success, and only when the
    /// move's counter defines hold ticks, the monster also receives a rune hold.
    /// </summary>
    private static bool Counterspell(SystemContext ctx, HealthTable t, CombatTuning tuning, in MovesetMove move,
        in PendingChop c, EntityId monster, long now)
    {
        if (Counter(t, tuning, c.Player, c.Attacker, monster, now - c.CounterRewindMs) == -1) return false;
        if (move.Counter.HoldTicks > 0) ctx.Send(monster, new RuneHoldMessage(move.Counter.HoldTicks, 0));
        return true;
    }

    /// <summary>
    /// A positive `PoiseDamage` replaces the damage dealt as the baseline. For example, with
    /// `PoiseDamage` 0, dealt 40 and `PoisePercent` 150, a countered chop gives 40*150/100 = 60.
    /// Widening to long keeps the product from overflowing int before the division.
    /// </summary>
    private static int ChopPoise(in MovesetMove move, int dealt, bool countered)
    {
        int baseline = move.PoiseDamage > 0 ? move.PoiseDamage : dealt;
        return countered ? (int)((long)baseline * move.Counter.PoisePercent / 100L) : baseline;
    }

    private static void PayFocus(SystemContext ctx, in MovesetMove move, EntityId caster,
        int hitsBefore, int hits, bool countered, int reactionFocus)
    {
        // `Focus.For` is evaluated at cumulative hit counts, so the difference pays only for this
        // chop's hits. For example, with `hitsBefore` 2 and `hits` 1 the gain is For(3)-For(2),
        // plus counter and reaction focus. A total of zero or less sends nothing.
        int gain = move.Focus.For(hitsBefore + hits) - move.Focus.For(hitsBefore)
            + (countered ? move.Counter.Focus : 0) + reactionFocus;
        if (gain > 0) ctx.Send(caster, new FocusGainMessage(caster, gain));
    }

    /// <summary>
    /// `ViewLater` results are stored on the table for its own later use. Each command's writer and
    /// reader must serialize the fields in the same order. For example, release writes AimX, AimY,
    /// ViewMs, FlashMs and Target, and reads the first two through the constructor.
    /// </summary>
    public void Build(IModuleBuilder b)
    {
        b.Table<HealthTable>(_t);
        b.View<IHealthView, HealthTable>(_t);
        BuildCharacters(b);
        BuildGear(b);
        _t.Loadouts = b.ViewLater<ILoadoutView>();
        _t.Brain = b.ViewLater<IBrainView>();
        _t.Surfaces = b.ViewLater<ISurfaceView>();
        _t.Talents = b.ViewLater<ITalentView>();
        _t.Focus = b.ViewLater<IRuneView>();

        b.Command<AttackCommand>("hg.attack", ValidateAttack, ExecuteAttack,
            (w, c) => { w.WriteInt64(c.ViewMs); c.Aim.Write(w); w.WriteEntity(c.Target); },
            (ref SimReader r) => new AttackCommand { ViewMs = r.ReadInt64(), Aim = CastAim.Read(ref r), Target = r.ReadEntity() });
        b.Command<GuardCommand>("hg.guard", ValidateGuard, ExecuteGuard,
            (w, c) => w.WriteInt64(c.ViewMs), (ref SimReader r) => new GuardCommand { ViewMs = r.ReadInt64() });
        b.Command<GuardHoldCommand>("hg.guard-hold", ValidateGuardHold, ExecuteGuardHold,
            (w, c) => w.WriteBool(c.Held), (ref SimReader r) => new GuardHoldCommand(r.ReadBool()));
        b.Command<DrawCommand>("hg.draw", ValidateDraw, ExecuteDraw,
            (w, c) => { }, (ref SimReader r) => new DrawCommand());
        b.Command<ReleaseCommand>("hg.release", ValidateRelease, ExecuteRelease,
            (w, c) => { w.WriteInt32(c.AimX); w.WriteInt32(c.AimY); w.WriteInt64(c.ViewMs); w.WriteInt64(c.FlashMs); w.WriteEntity(c.Target); },
            (ref SimReader r) => new ReleaseCommand(r.ReadInt32(), r.ReadInt32())
                { ViewMs = r.ReadInt64(), FlashMs = r.ReadInt64(), Target = r.ReadEntity() });
        b.Command<RiseCommand>("hg.rise", ValidateRise, ExecuteRise,
            (w, c) => { }, (ref SimReader r) => new RiseCommand());
        BuildTestHooks(b);
        BuildRevive(b);
        BuildRunDowns(b);
        BuildRunModifiers(b);
        BuildChops(b);
        BuildRunes(b);
        BuildFood(b);
        BuildWarmth(b);
        BuildCounters(b);
        BuildReactions(b);
        BuildImbues(b);

        // These follow-up commands have no Execute method on `CommandContext`. Their handler
        // applies the change straight to `_t`.
        b.FollowUpCommand<AddHealthCommand>("hg.add-health", ValidateAddHealth, (_, c) => AddTableHealth(_t, c),
            (w, c) => { w.WriteEntity(c.Entity); w.WriteInt32(c.MaxHp); },
            (ref SimReader r) => new AddHealthCommand(r.ReadEntity(), r.ReadInt32()));
        b.FollowUpCommand<RemoveHealthCommand>("hg.remove-health", ValidateRemoveHealth, (_, c) => RemoveHealth(_t, c),
            (w, c) => w.WriteEntity(c.Entity), (ref SimReader r) => new RemoveHealthCommand(r.ReadEntity()));

        // `Resolve` reads the listed views, is declared as the writer of `HealthTable`, and is
        // ordered before the "hazards/spawn" system.
        b.System("resolve", Phase.Resolution, Resolve).Reads<IBodyView>().Reads<ITalentView>().Reads<IStatView>().Reads<ICellView>()
            .Reads<ITuningView>().Reads<IZoneView>().Reads<ILoadoutView>().Reads<IDungeonView>().Reads<IBrainView>()
            .Reads<ISurfaceView>().Reads<IHazardView>()
            .Writes<HealthTable>().Before("hazards/spawn");
        b.System("publish", Phase.Projection, Publish).Reads<ILoadoutView>().Writes<HealthTable>();

        // The table's Write and Read are persisted as save section 39, so changes to either must
        // keep them symmetric.
        b.SaveSection(39, _t.Write, _t.Read);
    }

    private CommandResult ValidateAddHealth(CommandReadContext ctx, AddHealthCommand c)
    {
        if (c.MaxHp <= 0) return CommandResult.Reject("combat.no-health");
        // A preview skips the liveness check, so only a non-positive `MaxHp` rejects it.
        return ctx.IsPreview || ctx.IsAlive(c.Entity) ? CommandResult.Accept : CommandResult.Reject("body.no-entity");
    }

    private CommandResult ValidateRemoveHealth(CommandReadContext ctx, RemoveHealthCommand c)
        => _t.Has(c.Entity) ? CommandResult.Accept : CommandResult.Reject("combat.no-health");

    private CommandResult ValidateAttack(CommandReadContext ctx, AttackCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e)) return CommandResult.Reject("body.not-joined");
        if (!_t.Has(e)) return CommandResult.Reject("combat.no-health");
        // Rejections are checked in order: down, wrong weapon or weapon swap still pending, attack
        // cooldown, then stamina. Only sword and shield may attack.
        var a = _t.Actions((int)e.Index, ctx.Tick);
        if (a.Down) return CommandResult.Reject("combat.down");
        if (a.Weapon != Weapon.SwordAndShield || ctx.Tick < a.SwapReadyAt)
            return CommandResult.Reject("combat.wrong-weapon");
        if (!PlayerActions.AttackReady(in a, ctx.Tick)) return CommandResult.Reject("combat.attack-cooldown");
        return PlayerActions.CanAttack(in a, ctx.Tick) ? CommandResult.Accept : CommandResult.Reject("combat.no-stamina");
    }

    private CommandResult ValidateRise(CommandReadContext ctx, RiseCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e)) return CommandResult.Reject("body.not-joined");
        if (!_t.Has(e)) return CommandResult.Reject("combat.no-health");
        int i = (int)e.Index;
        if (!_t.IsDown(i, ctx.Tick)) return CommandResult.Reject("combat.not-down");
        // While run-down rules are active, rising is handed to the second-wind path instead of the
        // normal rise timer.
        if (_t.RunDown.Rules.Active) return ValidateSecondWind(ctx, i);
        return _t.CanRise(i, ctx.Tick) ? CommandResult.Accept : CommandResult.Reject("combat.rise-too-early");
    }

    private void ExecuteRise(CommandContext ctx, RiseCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        if (_t.RunDown.Rules.Active) { ExecuteSecondWind(ctx, ctx.View<IBodyView>(), (int)e.Index); return; }
        // Setting the auto-rise tick to the next tick satisfies the `tick + 1 < autoRise` skip
        // test in `Resolve`. Adding the slot to `Rising` marks the respawn as not automatic.
        _t.AutoRiseAt[(int)e.Index] = ctx.Tick + 1;
        _t.Rising.Add((int)e.Index);
    }

    private CommandResult ValidateDraw(CommandReadContext ctx, DrawCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e)) return CommandResult.Reject("body.not-joined");
        return _t.Has(e) ? CommandResult.Accept : CommandResult.Reject("combat.no-health");
    }

    private void ExecuteDraw(CommandContext ctx, DrawCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        int i = (int)e.Index;
        var a = _t.Actions(i, ctx.Tick);
        // Actions are a copy, and they are written back only when a draw actually starts.
        if (PlayerActions.TryStartDraw(ref a, ctx.Tick)) _t.SetActions(i, in a);
    }

    private CommandResult ValidateRelease(CommandReadContext ctx, ReleaseCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e)) return CommandResult.Reject("body.not-joined");
        if (!_t.Has(e)) return CommandResult.Reject("combat.no-health");
        // Both aim components must lie within plus or minus `MaxAimMm`. A zero vector passes and
        // is later replaced by the facing direction.
        if (c.AimX is < -MaxAimMm or > MaxAimMm || c.AimY is < -MaxAimMm or > MaxAimMm)
            return CommandResult.Reject("combat.bad-aim");
        return CommandResult.Accept;
    }

    private void ExecuteRelease(CommandContext ctx, ReleaseCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        var tuning = ctx.View<ITuningView>().Tuning;
        bodies.TryGetPlayer(c.Player, out var e);
        int i = (int)e.Index;
        var a = _t.Actions(i, ctx.Tick);
        if (!a.Drawing || a.Down) return;
        // Special releases are tried in order (charge, heavy, overhead), and the first one that
        // handles the release ends the method before any normal arrow is made.
        if (ReleasedCharge(ctx, c, e, a) || ReleasedHeavy(ctx, c, e, a) || ReleasedOverhead(ctx, c, e, a)) return;
        int tier = PlayerActions.Release(ref a, ctx.Tick, out bool headshot);
        _t.SetActions(i, in a);
        if (headshot) _t.Rhythms.At[i] = ctx.Tick;
        long statesMs = Rewind.StateMs(ctx.Tick);
        // The slot's previous judged time is passed in and the new one stored back, so consecutive
        // releases by one player are judged relative to each other.
        long judgedMs = Rewind.ArrowJudgedMs(tuning, statesMs, c.ViewMs, bodies.LagBoundMs[i], _t.ReleaseFloor[i]);
        _t.ReleaseFloor[i] = judgedMs;
        int aimX = c.AimX, aimY = c.AimY;
        if (aimX == 0 && aimY == 0) IntGeometry.OctantVector(bodies.Facing[i], out aimX, out aimY);
        int speed = BowShots.Speed(tuning, tier);
        int damage = _t.Scaled(BowShots.Damage(tuning, tier, headshot),
            e, ItemSlot.Ranged, ctx.View<ILoadoutView>(), ctx.View<IStatView>(), ctx.Tick);
        int range = BowShots.Range(tuning, tier);
        IntGeometry.ScaleTo(aimX, aimY, speed, out int vx, out int vy);
        IntGeometry.ScaleTo(aimX, aimY, ArrowSpawnMm, out int offx, out int offy);
        ushort id = _t.NextArrowId++;
        var shot = BowShots.Kind(tier, headshot);
        // `RewindMs` is the state time minus the judged time. For example, a state time of 1000
        // and a judged time of 880 give 120. Velocity is narrowed to short, and the ushort arrow
        // id wraps after 65535.
        _t.AddArrow(Shot(tuning, shot, statesMs, c.ViewMs, bodies.LagBoundMs[i],
            new Arrow { Id = id, Attack = AttackId.PlayerArrow, RadiusMm = 60, Shooter = e,
              X = bodies.X[i] + offx, Y = bodies.Y[i] + offy, Vx = (short)vx, Vy = (short)vy,
              LeftMm = range, Damage = damage, RewindMs = (int)(statesMs - judgedMs), BornTick = ctx.Tick,
              Imbue = _t.Imbues.At(e, ctx.Tick) }));
        ctx.Send(e, new FaceMessage(IntGeometry.Octant(aimX, aimY)));
        _t.Journal.Add(new ArrowReleasedEvent(c.Player, id, tier, damage, speed, range) { Shot = shot });
    }

    private void Resolve(SystemContext ctx)
    {
        var t = ctx.Write<HealthTable>();
        var bodies = ctx.Read<IBodyView>();
        var cells = ctx.Read<ICellView>();
        var tuning = ctx.Read<ITuningView>().Tuning;
        long now = Rewind.StateMs(ctx.Tick);
        long tick = ctx.Tick;
        t.Attacks = MonsterAttackTable.For(ctx.Defs);

        EndTicks(ctx.Read<IStatView>(), t, bodies, tuning, tick, now);

        // Pending hits are compacted in place. Hits not yet due are kept. Hits whose defender lost
        // its health row, or whose slot now holds another entity, are dropped. Hits that
        // `JudgeRewound` cannot settle yet are kept. For example, with three hits where the first
        // is judged, the second is not due and the third's defender is gone, `keep` ends at 1.
        if (t.PendingCount > 0)
        {
            int keep = 0;
            for (int p = 0; p < t.PendingCount; p++)
            {
                var h = t.Pending[p];
                if (h.DueMs > now) { t.Pending[keep++] = h; continue; }
                if (!t.Has(h.Defender) || bodies.EntityAt((int)h.Defender.Index) != h.Defender) continue;
                if (!JudgeRewound(ctx, t, bodies, tuning, ref h, now))
                    t.Pending[keep++] = h;
            }
            t.PendingCount = keep;
        }

        Strikes(ctx, t, bodies, cells, tuning, now);
        HazardPulses(ctx, t, bodies, cells, tuning, now);
        SurfaceEffects(ctx, t, bodies, tuning, now);
        if (t.ArrowCount > 0) FlyArrows(ctx, t, bodies, cells, tuning, ctx.Read<IZoneView>().Zone.Collision, now);

        if (t.Downed > 0)
        {
            var zone = ctx.Read<IZoneView>().Zone;
            // Slots are skipped when they are empty (Gen 0), not down (`RiseAt` 0), wisps, or not
            // yet at their auto-rise tick. Under run-down rules a due player bleeds out instead of
            // respawning.
            for (int i = 0; i < t.Slots; i++)
            {
                long autoRise = t.AutoRiseAt[i];
                if (t.Gen[i] == 0 || t.RiseAt[i] == 0 || t.RunDown.Wisp[i]
                    || tick + 1 < autoRise) continue;
                if (t.RunDown.Rules.Active) { BleedOut(t, bodies, i); continue; }
                bool auto = !t.Rising.Contains(i);
                t.RiseAt[i] = 0; t.AutoRiseAt[i] = 0;
                t.Revive.Reviving[i] = false;
                t.Downed--;
                t.ClearHits(i);
                // Respawn restores full health, fresh actions at the stamina cap and the guard
                // constant, then moves the body and journals whether the rise was automatic.
                t.HpCol[i] = t.MaxHpCol[i];
                t.SetActions(i, PlayerActions.Fresh(HealthTable.StaminaCap(ctx.Read<IStatView>(), t, i)));
                t.GuardStart[i] = t.GuardJudged[i] = -2305843009213693952L;
                RespawnPoint(ctx, zone, i, out int rx, out int ry);
                var entity = new EntityId((uint)i, t.Gen[i]);
                ctx.Send(entity, new RespawnedMessage(rx, ry));
                t.Journal.Add(new PlayerRespawnedEvent(bodies.PlayerAt(i), rx, ry) { Auto = auto });
            }
        }
        // `Rising` is cleared every tick so that a manual-rise mark never carries into a later
        // tick.
        t.Rising.Clear();

        HealMessages(ctx, t);
    }
}
