using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class CombatModule : IModule
{
    /// <summary>
    /// The hit, judged now. False means no verdict yet: the hit waits for a later run.
    /// </summary>
    private static bool JudgeRewound(SystemContext ctx, HealthTable t, IBodyView bodies,
        CombatTuning tuning, ref PendingHit p, long now)
    {
        var hit = (int)p.Defender.Index;
        if (t.HpCol[hit] <= 0 || t.Revive.InGrace(hit, ctx.Tick)) return true; // down again, never up

        var damage = StrikeDamage(t, p.Monster, p.Shape, p.Damage, ctx.Tick);
        if (bodies.InDoorFade(hit, ctx.Tick)) return true; // crossing a door: no one is there to hit

        var player = bodies.PlayerAt(hit);
        if (Countered(t, in p, player, now)) return true; // a counter-thrust cancels the stroke in flight
        var judgedAt = p.HitMs;
        var dealt = 0;
        if (JudgedSoFar(t, bodies, tuning, ref p, hit, now, ref judgedAt, out var coverage) is not { } outcome)
        {
            return false;
        }

        long vindicatedAt = judgedAt + coverage;

        switch (outcome)
        {
            case StrikeOutcome.Parried:
                PerfectGuard(ctx, t, tuning, p.Defender, p.Monster, damage, now);
                break;
            case StrikeOutcome.Guarded:
                var ga = t.Actions(hit, ctx.Tick);
                // No stamina, no block: the strike lands and breaks the guard.
                if (PlayerActions.HasStamina(in ga))
                {
                    dealt = Chip(t, tuning, in ga, hit, t.Attacks?.Of(p.Attack), damage, judgedAt);
                    PlayerActions.Spend(ref ga, BlockCost(t, tuning, in ga, p.Defender, damage), ctx.Tick);
                    var guarded = new GuardedBlowMessage(p.Defender, damage - dealt, damage, false);
                    ctx.Send(p.Monster, ref guarded);
                }
                else
                {
                    outcome = StrikeOutcome.GuardBroken;
                    dealt = damage;
                    PlayerActions.BreakGuard(ref ga, ctx.Tick, PlayerActions.TicksOfMs(tuning.GuardBreakStaggerMs));
                }

                t.SetActions(hit, in ga);
                break;
            case StrikeOutcome.Hit:
                dealt = damage;
                break;
            case StrikeOutcome.Dodged:
                CleanDodged(ctx, t, bodies, p.Defender, p.Monster, p.Shape, now);
                break;
        }
        if (outcome is StrikeOutcome.Parried or StrikeOutcome.Guarded)
            Decay(ctx, p.Defender, 0x3000_0000u | p.Monster.Index, DurabilityRules.GuardsPerWear, WearSlots.OffHand);

        dealt = Softened(ctx, t, bodies, in p, hit,
            StatMath.AfterArmour(dealt, ctx.Read<IStatView>().At(hit, p.Defender.Generation).ArmourPerMille), now);
        (outcome, dealt) = Supported(t, bodies, tuning, in p, hit, outcome, dealt, ctx.Tick);

        t.Journal.Add(new StrikeJudgedEvent(player, p.Monster, judgedAt, now, vindicatedAt, outcome, dealt));
        // 0 dealt is a clean exchange: no stagger, no hurt. Journaled above either way.
        if (dealt <= 0) return true;
        t.LogHit(hit, new TakenHit(p.Monster, p.Attack, dealt, outcome));
        if (p.Shape != StrikeShape.Pool)
        {
            var landed = new MonsterLandedMessage(p.Defender);
            ctx.Send(p.Monster, ref landed);
        }
        Decay(ctx, p.Defender, 0x2000_0000u | p.Monster.Index, DurabilityRules.HitsPerWear, WearSlots.Armour);
        t.HpCol[hit] -= dealt;
        if (t.HpCol[hit] > 0 || t.Spared(p.Defender, ctx.Tick)) return true; // a survivor stands

        t.DownPlayer(hit, ctx.Tick, tuning);
        // Who killed the downed: a monster's id, or (idx < slots and that body is a player) another player.
        var mi = (int)p.Monster.Index;
        var killer = mi < bodies.SlotCount && bodies.Kind[mi] == BodyKind.Player
            ? KillerKind.Player
            : KillerKind.RootWolf;
        t.Journal.Add(new PlayerDownEvent(player, p.Monster, t.RiseAt[hit])
        {
            KillerKind = killer,
            Attack = p.Attack,
            AutoRiseAtTick = t.AutoRiseAt[hit],
            Hits = t.LastHits(hit),
        });
        var died = t.PlayerDied(p.Monster);
        ctx.Send(p.Defender, ref died);
        ctx.Send(p.Defender, new WearMessage(DurabilityRules.DeathWear));
        return true;
    }

    private void Publish(SystemContext ctx)
    {
        var t = ctx.Write<HealthTable>();
        for (var i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
        t.Journal.Clear();
    }

    /// <summary>
    /// Everything between a player's dealt damage and a monster's hp: the opened bonus while the monster is
    /// open, then the crit roll (only with <paramref name="stats"/>), then the damage type's affinity, then the shell.
    /// </summary>
    private static int Modified(ModuleRng rng, HealthTable t, int i, int damage, long now, CombatTuning tuning,
        EntityId attacker, uint draw, IStatView? stats, DamageType type, int dx, int dy, bool fire,
        out bool crit, out DamageAffinity affinity, int critBonus = 0, int? openedPercent = null)
    {
        var openedFor = now < t.OpenUntil[i] ? damage * (openedPercent ?? tuning.OpenedDamagePercent) / 100 : damage;
        crit = false;
        var marked = stats is null ? openedFor : HealthTable.Crit(rng, attacker, draw, stats, openedFor, out crit, critBonus);
        marked = Typed(t, i, marked, type, out affinity);
        return Shelled(t, i, dx, dy, marked, fire);
    }

    /// <summary>
    /// Deliver the blow to a monster: a killing blow sends <see cref="DiedMessage"/>, any other blow (when
    /// <paramref name="hurt"/>) a <see cref="HurtMessage"/> carrying its poise.
    /// </summary>
    private static void SendBlow(SystemContext ctx, EntityId monster, EntityId attacker, int dealt, bool killed,
        AttackId attack = AttackId.None, int poise = 0, bool hurt = true, bool paid = false, bool heavy = false,
        bool dot = false, bool counter = false, bool added = false)
    {
        var t = ctx.Write<HealthTable>();
        if (!added) t.RunMods.CountOwn(attacker, dealt);
        if (killed)
        {
            var died = new DiedMessage(attacker, BodyKind.Monster) { Damage = dealt, Attack = attack, Paid = paid | added };
            ctx.Send(monster, ref died);
            // Damage over time and added damage never trigger a kill modifier.
            if (!dot && !added && t.RunMods.Holds(attacker)) KillTrigger(ctx, t, attacker, monster, attack);
        }
        else if (hurt)
        {
            if (poise == 0 && !added) poise = t.RunMods.Unbonused(attacker, dealt);
            var hurtMessage = new HurtMessage(attacker)
                { Damage = dealt, Poise = poise, Attack = attack, Paid = paid | added, Heavy = heavy, Dot = dot,
                  Counter = counter, Added = added };
            ctx.Send(monster, ref hurtMessage);
        }
    }

    /// <summary>
    /// A decay roll: one in <paramref name="oneIn"/> wears the <paramref name="slots"/> of <paramref name="body"/> by
    /// one click, the least wear there is.
    /// </summary>
    private static void Decay(SystemContext ctx, EntityId body, uint draw, int oneIn, ushort slots)
    {
        if (ctx.Rng.Below(body, draw, (uint)oneIn) != 0) return;
        ctx.Send(body, new WearMessage(1) { Slots = slots });
    }

    /// <summary>
    /// The opening a guard handed over: the player's bash is held off for the opened window and the monster is
    /// stamped as the player's opener.
    /// </summary>
    private static void Opened(HealthTable t, CombatTuning tuning, EntityId defender, EntityId monster,
        ref ActionState a, long tick)
    {
        ShieldBash.HoldOff(ref a, tick + PlayerActions.TicksOfMs(tuning.OpenedMs));
        if (t.Has(defender)) t.Duels.Opened[(int)defender.Index] = monster;
    }

    /// <summary>
    /// While the monster is still open and <paramref name="attacker"/> is still bound as its opener, the
    /// counter reads the fixed probe distance; otherwise null.
    /// </summary>
    private static int? CounterThrustPercent(HealthTable t, int monster, EntityId attacker, long nowMs)
    {
        return nowMs >= t.OpenUntil[monster] || !t.Has(attacker) ||
            t.Duels.Opened[(int)attacker.Index] != new EntityId((uint)monster, t.Gen[monster]) ? null
            : ArrowProbeMm;
    }

    /// <summary>
    /// The landed form of <see cref="CounterThrustPercent"/>: the opener gains 10 focus, the cash-in is
    /// journaled and the bind spent, and the hit carries at least 60 poise.
    /// </summary>
    private static int CounterThrusted(SystemContext ctx, HealthTable t, int player, EntityId attacker, EntityId monster, int dealt, int poise, long nowMs)
    {
        var gain = new FocusGainMessage(attacker, 10);
        ctx.Send(attacker, ref gain);
        return CounterSpent(t, attacker, new CounterThrustEvent(player, monster, nowMs), dealt, poise);
    }

    /// <summary>
    /// The chop's read of the opening: only a chop landing counts, judged like a thrust.
    /// </summary>
    private static int? CounterChopPercent(in ChopLanding l, int i)
    {
        if (l.C.Code != 1) return null;
        return CounterThrustPercent(l.T, i, l.C.Attacker, l.Now);
    }

    /// <summary>
    /// The landed form of <see cref="CounterChopPercent"/>: as <see cref="CounterThrusted"/>, journaled as a chop.
    /// </summary>
    private static int CounterChopped(in ChopLanding l, EntityId monster, int dealt, int poise)
    {
        var gain = new FocusGainMessage(l.C.Attacker, 10);
        l.Ctx.Send(l.C.Attacker, ref gain);
        return CounterSpent(l.T, l.C.Attacker, new CounterThrustEvent(l.C.Player, monster, l.Now) { Chop = true }, dealt, poise);
    }

    private static int CounterSpent(HealthTable t, EntityId attacker, CounterThrustEvent e, int dealt, int poise)
    {
        t.Duels.Opened[(int)attacker.Index] = EntityId.None; // single use
        t.Journal.Add(e);
        return IntMath.Max(poise > 0 ? poise : dealt, 60);
    }

    /// <summary>
    /// The bash: the fourth combo step starts a sword strike judged with the counter rewind; the
    /// swing itself lands at <see cref="BashLanded"/>.
    /// </summary>
    private bool Bashed(CommandContext ctx, AttackCommand c, EntityId attacker, int combo, long now, long judged)
    {
        if (combo != 4) return false;

        var T = ctx.View<ITuningView>().Tuning;
        var bodies = ctx.View<IBodyView>();
        var rewindMs = Rewind.CounterJudgedMs(T, now, c.ViewMs, bodies.LagBoundMs[(int)attacker.Index], long.MinValue / 4);
        StartSword(ctx, attacker, c.Player, 4, 0, now, judged, rewindMs, c.Aim);
        return true;
    }

    /// <summary>
    /// The bash connects: every live monster the swing sweeps at the rewound moment is shoved (unless it
    /// keeps its hold) and, unless the counter refuses it, gets a rune hold and poise.
    /// </summary>
    private static void BashLanded(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells,
        CombatTuning tuning, in PendingChop c, long now)
    {
        var player = (int)c.Attacker.Index;
        var px = bodies.X[player];
        var py = bodies.Y[player];
        var rewind = now - c.RewindMs;
        var counterRewind = now - c.CounterRewindMs;
        var shove = new ShoveMessage(
            c.AimX * 1000 / 1000,
            c.AimY * 1000 / 1000);
        var brain = ctx.Read<IBrainView>();
        var pose = new SwordStrike(4, px, py, c.AimX, c.AimY);
        var live = 0;
        var reached = 0;
        foreach (var i in CellGrid.Near(cells, CellGrid.CellOf(cells, player, px, py)))
        {
            if (!LiveMonster(t, bodies.Kind, i)) continue;
            if (pose.Reaches(bodies.X[i], bodies.Y[i])) reached++;
            if (!Swept(bodies, i, rewind, now, t.SwordLanding.Sweep, in pose, out _, out _)) continue;

            live++;
            var other = bodies.EntityAt(i);
            if (!brain.KeepsHold(i)) ctx.Send(other, ref shove); // a committed hold doesn't give
            if (Counter(t, tuning, c.Player, c.Attacker, other, counterRewind) == -1L) continue;
            var runeHold = new RuneHoldMessage(40, 0);
            ctx.Send(other, ref runeHold);
            var poise = new PoiseMessage(c.Attacker, 40);
            ctx.Send(other, ref poise);
        }

        t.Journal.Add(new AttackJudgedEvent(c.Player, now, rewind, live, reached) { ComboHit = 4 });
    }

    /// <summary>
    /// The ember chance: a ranged arrow that is burning or crosses fire along its flight is lit, and lays
    /// an ignite-only fire lane along that flight.
    /// </summary>
    private static void Kindle(SystemContext ctx, ref Arrow a, int x0, int y0)
    {
        if (a.Kind != ProjectileKind.Arrow) return;
        if (!a.Burning && !Catches(ctx.Read<ISurfaceView>(), ctx.Read<IHazardView>(), a.X, a.Y, ref x0, ref y0)) return;
        a.Burning = true;
        var lane = Surfaces.Lane(SurfaceType.Fire, x0, y0, a.X, a.Y, 500, SurfaceSource.Arrow, 0) with { IgniteOnly = true };
        ctx.Send(a.Shooter, ref lane);
    }

    /// <summary>Whether the segment from <paramref name="x0"/>,<paramref name="y0"/> to <paramref name="x1"/>,<paramref name="y1"/> crosses fire; on a hit, moves the breadcrumb to the hit cell.</summary>
    private static bool Catches(ISurfaceView surf, IHazardView hazards, int x1, int y1, ref int x0, ref int y0)
    {
        if (surf.ChunkCount == 0 && !AnyFireHazard(hazards)) return false;

        var dx = (long)(x1 - x0);
        var dy = (long)(y1 - y0);
        var length = (int)IntGeometry.ISqrt((long)(dx * dx) + (long)(dy * dy));
        var steps = (length + 500 - 1) / 500;
        for (var step = 0; step <= steps; step++)
        {
            var x = steps == 0 ? x0 : x0 + (int)(dx * step / steps);
            var y = steps == 0 ? y0 : y0 + (int)(dy * step / steps);
            if (surf.TypeAt(x, y) != SurfaceType.Fire && !InFireHazard(hazards, x, y)) continue;

            (x0, y0) = (x, y);
            return true;
        }

        return false;
    }

    private static DamageType ArrowType(in Arrow a) => a.Burning ? DamageType.Fire : DamageType.Physical;

    private void BuildFood(IModuleBuilder b)
    {
        // Eating starts as a follow-up command and locks the eater.
        b.FollowUpCommand(
            "hg.eat-start",
            new CommandValidator<EatStartCommand>(ValidateEatStart),
            new CommandExecutor<EatStartCommand>(ExecuteEatStart),
            new CommandEncoder<EatStartCommand>(EncodeEatStart),
            new CommandDecoder<EatStartCommand>(DecodeEatStart));
        // The debug test hook: sets a joined, standing body's health to a percent of its max.
        // Valid only while the tuning's test hooks are on.
        b.Command(
            "hg.test-health",
            new CommandValidator<TestHealthCommand>(ValidateTestHealth),
            new CommandExecutor<TestHealthCommand>(ExecuteTestHealth),
            new CommandEncoder<TestHealthCommand>(EncodeTestHealth),
            new CommandDecoder<TestHealthCommand>(DecodeTestHealth));
        // The admin heal: a standing joined body back to full health.
        b.Command(
            "hg.admin-heal",
            new CommandValidator<AdminHealCommand>(ValidateAdminHeal),
            new CommandExecutor<AdminHealCommand>(ExecuteAdminHeal),
            new CommandEncoder<AdminHealCommand>(EncodeAdminHeal),
            new CommandDecoder<AdminHealCommand>(DecodeAdminHeal));
        // Eating heals through FoodHealMessage, applied after the mend system.
        b.System("food", Phase.Movement, FoodHeals).Writes<HealthTable>().After("combat/mend");
    }

    private CommandResult ValidateEatStart(CommandReadContext ctx, EatStartCommand c) =>
        _t.Has(c.Entity) ? CommandResult.Accept : CommandResult.Reject("combat.no-health");

    private void ExecuteEatStart(CommandContext ctx, EatStartCommand c)
    {
        var k = (int)c.Entity.Index;
        var a = _t.Actions(k, ctx.Tick);
        PlayerActions.LockEat(ref a, ctx.Tick);
        _t.SetActions(k, in a);
    }

    private CommandResult ValidateTestHealth(CommandReadContext ctx, TestHealthCommand c)
    {
        // The hook's own gate is the game tuning.
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e)) return CommandResult.Reject("body.not-joined");
        if (!_t.Has(e) || _t.HpCol[(int)e.Index] <= 0) return CommandResult.Reject("combat.no-health");
        return c.Percent >= 1 && c.Percent <= 100 ? CommandResult.Accept : CommandResult.Reject("combat.no-health");
    }

    private void ExecuteTestHealth(CommandContext ctx, TestHealthCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        var i = (int)e.Index;
        _t.HpCol[i] = IntMath.Max(1, _t.MaxHpCol[i] * c.Percent / 100); // percent of max, floor 1
    }

    private CommandResult ValidateAdminHeal(CommandReadContext ctx, AdminHealCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e)) return CommandResult.Reject("body.not-joined");
        if (!_t.Has(e)) return CommandResult.Reject("combat.no-health");
        return _t.HpCol[(int)e.Index] > 0 ? CommandResult.Accept : CommandResult.Reject("combat.down");
    }

    private void ExecuteAdminHeal(CommandContext ctx, AdminHealCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        _t.HpCol[(int)e.Index] = _t.MaxHpCol[(int)e.Index]; // the full heal
    }

    // Heals every body that ate, by the message's amount.
    private static void FoodHeals(SystemContext ctx)
    {
        var eats = ctx.Messages<FoodHealMessage>();
        if (eats.Count == 0) return;
        var t = ctx.Write<HealthTable>();
        for (var i = 0; i < eats.Count; i++)
        {
            t.HealStanding(eats[i].Entity, eats[i].Payload.Amount);
        }
    }

    private void BuildGear(IModuleBuilder b) => _t.SetWeapons(b.Defs);

    /// <summary>
    /// Turn the gear's health fold into each joined body's ceiling: queued loads settle once past their
    /// tick, a raised or lowered ceiling moves a standing body's health by the difference (at least 1),
    /// and stamina is clamped to its ceiling (a full untouched bar follows it).
    /// </summary>
    private static void SyncCaps(IStatView stats, HealthTable t, IBodyView bodies, CombatTuning tuning, long tick)
    {
        var bare = stats.Bare.HealthMax;
        var playerKind = bodies.Kind;
        var slots = t.Slots < playerKind.Length ? t.Slots : playerKind.Length;
        var loadKept = 0;
        for (var li = 0; li < t.Loading.Count; li++)
        {
            var load = t.Loading[li];
            if (load.Tick == tick)
            {
                t.Loading[loadKept++] = load;
                continue;
            }

            if (load.Index >= slots || t.Gen[load.Index] != load.Gen ||
                playerKind[load.Index] != BodyKind.Player) continue;
            t.MaxHpCol[load.Index] = t.RunMods.Healthier(new EntityId((uint)load.Index, load.Gen),
                MaxHpFor(stats.At(load.Index, load.Gen).HealthMax, bare, tuning));
            var grown = t.MaxHpCol[load.Index];
            var heldHp = t.HpCol[load.Index];
            if (heldHp > 0) t.HpCol[load.Index] = load.Saved <= 0 ? t.LoadedDownHp(grown)
                : heldHp > grown ? grown : heldHp;
        }
        t.Loading.RemoveRange(loadKept, t.Loading.Count - loadKept);
        for (var i = 0; i < slots; i++)
        {
            if (t.Gen[i] == 0 || playerKind[i] != BodyKind.Player) continue;
            var stats2 = stats.At(i, t.Gen[i]);
            var max = t.RunMods.Healthier(new EntityId((uint)i, t.Gen[i]), MaxHpFor(stats2.HealthMax, bare, tuning));
            var oldMax = t.MaxHpCol[i];
            if (max != oldMax)
            {
                t.MaxHpCol[i] = max;
                // A wounded body keeps its wounds through a ceiling change: health moves by the
                // difference, held at 1. A downed body (hp 0) stays down.
                var bodyHealth = t.HpCol[i];
                if (bodyHealth > 0)
                {
                    var target = (long)bodyHealth + max - oldMax;
                    t.HpCol[i] = target < 1 ? 1 : target > max ? max : (int)target;
                }
            }
            if (t.StaminaCol[i] > stats2.StaminaMax) t.StaminaCol[i] = stats2.StaminaMax;
            else if (t.RegenAt[i] == 0 && t.StaminaCol[i] == 100) t.StaminaCol[i] = stats2.StaminaMax; // still full
        }
    }

    /// <summary>
    /// The player's base max hp plus the gear's health over the bare stat, clamped to 1..int.MaxValue.
    /// </summary>
    private static int MaxHpFor(int statHealth, int bare, CombatTuning tuning)
    {
        // Widened so a corrupt HealthMax cannot wrap.
        var max = (long)tuning.PlayerMaxHp + statHealth - bare;
        return max < 1 ? 1 : max > int.MaxValue ? int.MaxValue : (int)max;
    }

    /// <summary>
    /// The end-of-tick boundary: caps sync first, then each player who dodged, sprinted, draws a bow or
    /// is below the stamina ceiling runs the action ledger's end of tick.
    /// </summary>
    private static void EndTicks(IStatView stats, HealthTable t, IBodyView bodies, CombatTuning tuning, long tick, long now)
    {
        SyncCaps(stats, t, bodies, tuning, tick);
        var playerKind = bodies.Kind;
        var dodgeStarts = bodies.DodgeStartMs;
        var slots = t.Slots < playerKind.Length ? t.Slots : playerKind.Length;
        for (var i = 0; i < slots; i++)
        {
            if (t.Gen[i] == 0 || playerKind[i] != BodyKind.Player) continue;
            var dodged = dodgeStarts[i] == now;
            var sprinted = bodies.Sprinted(i, tick);
            var cap = HealthTable.StaminaCap(stats, t, i);
            if (!dodged && !sprinted && !t.DrawingCol[i] && t.StaminaCol[i] >= cap) continue;
            var actions = t.Actions(i, tick);
            actions.StaminaMax = cap;
            actions.StaminaPerSecond = stats.At(i, t.Gen[i]).StaminaPerSecond;
            // A body standing in the rot regains stamina only where weakened regen is allowed.
            var rotting = t.Surfaces?.Value.RotWeakened(bodies.EntityAt(i), tick) == true;
            PlayerActions.EndTick(ref actions, tick, dodged, !rotting || Surfaces.RegensWeakened(tick), sprinted,
                TalentPassives.Less(25, t.Passive(bodies.EntityAt(i), TalentEffect.QuickFeet)));
            t.SetActions(i, in actions);
        }
    }

    /// <summary>
    /// Whether a strike can be guarded: never a pool, nor an unguardable attack.
    /// </summary>
    internal static bool Guardable(StrikeShape shape, MonsterAttack? attack) =>
        shape != StrikeShape.Pool && !(attack is { } m && m.Unguardable);

    /// <summary>
    /// The damage a monster's strike carries: nothing from a practice post, the full amount from a pool,
    /// otherwise as the rot weakening leaves it.
    /// </summary>
    private static int StrikeDamage(HealthTable t, EntityId monster, StrikeShape shape, int damage, long tick)
    {
        // A practice post deals no damage.
        if (t.Has(monster) && t.IsPracticePost((int)monster.Index)) return 0;
        return shape == StrikeShape.Pool
            ? damage
            : RotWeakenedDamage(t, monster, damage, tick);
    }

    /// <summary>
    /// A timely guard: the monster learns of the perfect guard, the drill is practised, stamina is refunded,
    /// the monster is opened for the counter, and the guard's follow-ups (riposte, mending, glacial, heat
    /// charge and run modifiers) fire.
    /// </summary>
    private static void PerfectGuard(SystemContext ctx, HealthTable t, CombatTuning tuning, EntityId defender, EntityId monster, int damage, long now)
    {
        var me = (int)defender.Index;
        var guarded = new GuardedBlowMessage(defender, damage, damage, Perfect: true);
        ctx.Send(monster, ref guarded);
        Practised(t, defender, ctx.Read<IBodyView>().PlayerAt(me), monster, PracticeDrill.PerfectGuard, now);
        var actions = t.Actions(me, 0);
        actions.StaminaMax = HealthTable.StaminaCap(ctx.Read<IStatView>(), t, me); // the live gear ceiling, not the last settled one
        PlayerActions.Refund(ref actions, tuning.PerfectGuardStaminaRefund + t.UnbrokenStamina(defender, ctx.Tick));
        // The monster is opened for the counter.
        Opened(t, tuning, defender, monster, ref actions, ctx.Tick);
        t.SetActions(me, in actions);
        t.GuardReadyAtMs[me] = IntMath.Min(t.GuardReadyAtMs[me], Rewind.StateMs(ctx.Tick));
        Riposte(ctx, t, defender, monster, now);
        MendingGuard(ctx, t, defender);
        GlacialGuard(ctx, t, defender, monster);
        t.Burns.Charge(defender, ctx.Tick + 200, t.Passive(defender, TalentEffect.Static));
        if (t.RunMods.Holds(defender))
        {
            var bodies = ctx.Read<IBodyView>();
            RunTrigger(ctx, t, defender, ModifierTrigger.PerfectGuard, bodies.X[me], bodies.Y[me],
                ItemSlot.MainHand, 0, -1);
        }

        if (t.Has(monster)) t.OpenUntil[(int)monster.Index] = now + tuning.OpenedMs;
    }
}
