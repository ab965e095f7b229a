/*
 * Handles guard commands, guard state queries, hazard pulses, sword and axe releases and landings,
 * rune imbues, heal messages and talent damage cuts, all against the shared HealthTable. Validate
 * methods check the player lookup and the health row; Execute methods then rewrite the actions and
 * the guard columns (start, judged, floor, raise kind) for that slot. Rewind turns ticks into
 * state milliseconds and derives a judged moment from the client's view time, its lag bound and a
 * per-player floor, so guards and swings are judged at a rewound time. Sword blows record imbue
 * hits, which the "imbues" system reads and then clears each Lifecycle pass.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;
namespace Calrivan.World.Modules;
internal sealed partial class CombatModule : IModule
{
    /// <summary>A guard is taken on the beat you press it — no wind-up, no travel.</summary>
    private CommandResult ValidateGuard(CommandReadContext ctx, GuardCommand c)
    {
        // The checks run in a fixed order (not joined, no health row, down, cannot guard, guard
        // busy), and the first one that fails gives the reason.
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var target)) return CommandResult.Reject("body.not-joined");
        if (!_t.Has(target)) return CommandResult.Reject("combat.no-health");
        int i = (int)target.Index;
        if (_t.IsDown(i, ctx.Tick)) return CommandResult.Reject("combat.down");
        var act = _t.Actions(i, ctx.Tick);
        if (!PlayerActions.CanGuard(in act, ctx.Tick)) return CommandResult.Reject("combat.wrong-weapon");
        // Accepts only when a new guard can start on this tick; otherwise the guard is reported
        // busy.
        return PlayerActions.CanStartGuard(in act, ctx.Tick) ? CommandResult.Accept : CommandResult.Reject("combat.guard-busy");
    }

    private void ExecuteGuard(CommandContext ctx, GuardCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        var tuning = ctx.View<ITuningView>().Tuning;
        bodies.TryGetPlayer(c.Player, out var entity);
        int i = (int)entity.Index;
        long now = Rewind.StateMs(ctx.Tick);
        var act = _t.Actions(i, ctx.Tick);
        // Read before StartGuard rewrites the actions, so Raised learns whether a guard was
        // already up before this press.
        bool standing = PlayerActions.Guarding(in act, ctx.Tick);
        // Keeps the previous press's judged time only when a raise exists and a start was
        // recorded; otherwise it stores the marker that UpAt treats as no guard. Chip reads this
        // as a second judged press.
        _t.Guards.PrevPress[i] = _t.Guards.Raise[i] != GuardRaise.None && _t.GuardStart[i] != -2305843009213693952L
                                 ? _t.GuardJudged[i]
                                 : -2305843009213693952L;
        // StartGuard reports whether this press is perfect; the cooldown is passed in ticks
        // converted from the tuning's milliseconds.
        bool perfect = PlayerActions.StartGuard(ref act, ctx.Tick, PlayerActions.TicksOfMs(tuning.GuardCooldownMs));
        _t.SetActions(i, act);
        _t.GuardStart[i] = now;
        // The judged time comes from the client's ViewMs, bounded by the player's lag and the last
        // floor. It is written back as the floor on the next line, so the next press is judged
        // against this one.
        _t.GuardJudged[i] = Rewind.JudgedMs(tuning, now, c.ViewMs, bodies.LagBoundMs[i], _t.GuardFloor[i]);
        _t.GuardFloor[i] = _t.GuardJudged[i];
        _t.Guards.Raised(i, standing, now, _t.GuardJudged[i]);
        // The raise kind is set after Raised, and PerfectAt only credits a Perfect raise.
        _t.Guards.Raise[i] = perfect ? GuardRaise.Perfect : GuardRaise.Late;
        // Only a perfect guard sets a ready time, one cooldown after now; a late guard leaves the
        // old value.
        if (perfect) _t.GuardReadyAtMs[i] = now + tuning.GuardCooldownMs;
    }

    /// <summary>Hold raises a guard and keeps it while <see
    /// cref="GuardHoldCommand.Held"/>; a hold already standing just stays.</summary>
    private CommandResult ValidateGuardHold(CommandReadContext ctx, GuardHoldCommand c)
    {
        // Only the lookup and the health row are checked; whether the hold raises anything is left
        // to HoldGuard at execution.
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var entity)) return CommandResult.Reject("body.not-joined");
        if (!_t.Has(entity)) return CommandResult.Reject("combat.no-health");
        return CommandResult.Accept;
    }

    private void ExecuteGuardHold(CommandContext ctx, GuardHoldCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var entity);
        int i = (int)entity.Index;
        var tuning = ctx.View<ITuningView>().Tuning;
        var act = _t.Actions(i, ctx.Tick);
        // The perfect-window length goes in as ticks. When HoldGuard reports no new raise, only
        // the updated actions are stored and the guard columns stay as they were.
        bool raised = PlayerActions.HoldGuard(ref act, ctx.Tick, c.Held, PlayerActions.TicksOfMs(tuning.PerfectGuardMs));
        _t.SetActions(i, act);
        if (!raised) return;
        long now = Rewind.StateMs(ctx.Tick);
        _t.GuardStart[i] = now;
        // A held guard is not rewound: its judged time equals its start, and Raised is told no
        // guard was standing.
        _t.GuardJudged[i] = now;
        _t.Guards.Raise[i] = GuardRaise.Held;
        _t.Guards.Raised(i, false, now, now);
    }

    /// <summary>
    /// A perfect guard covers its whole perfect window from its start, in state time.
    /// </summary>
    private static bool PerfectAt(HealthTable t, CombatTuning tuning, int i, long startMs, long atMs) =>
        t.Guards.Raise[i] == GuardRaise.Perfect && Rewind.Covers(startMs, tuning.PerfectGuardMs, atMs);

    /// <summary>
    /// Tells whether a guard stood at atMs, with its length measured from startMs. The length runs
    /// from GuardStart to the GuardUntil tick, so a judged interval keeps the current one's length
    /// but is shifted. Example: GuardStart 1000, until 1400 ms, startMs 900 gives true for atMs
    /// from sinceMs up to 1299.
    /// </summary>
    private static bool UpAt(HealthTable t, int i, long sinceMs, long startMs, long atMs)
    {
        if (t.GuardStart[i] == -2305843009213693952L || atMs < sinceMs) return false;
        long until = t.GuardUntil[i];
        // The maximum-long value for GuardUntil keeps the guard up with no end.
        return until == 2305843009213693951L || atMs - startMs < Rewind.StateMs(until) - t.GuardStart[i];
    }

    /// <summary>
    /// The current interval: it starts at UpSince and is measured from GuardStart.
    /// </summary>
    private static bool UpNow(HealthTable t, int i, long atMs) => UpAt(t, i, t.Guards.UpSince[i], t.GuardStart[i], atMs);

    /// <summary>What the defender's authoritative guard stood at <paramref name="atMs"/>: the
    /// judged interval, then the current one.</summary>
    private static bool GuardUpAt(HealthTable t, int i, long atMs) =>
        UpAt(t, i, t.Guards.UpSinceJudged[i], t.GuardJudged[i], atMs) || UpNow(t, i, atMs);

    /// <summary>A guarded blow chips: the attack's weight decides how many percent of its damage
    /// still lands. The moveset's own chip (<see cref="MovesetDef.GuardChipPercent"/>) applies when
    /// there is one; anything else uses the tuning's.</summary>
    private static int Chip(HealthTable t, CombatTuning tuning, in ActionState a, int i, MonsterAttack? attack, int damage, long atMs)
    {
        // A blow with no attack record counts as Normal weight.
        var weight = attack?.Weight ?? HitWeight.Normal;
        int chip = GuardChip.Percent(tuning, weight, a.Moveset?.GuardChipPercent ?? tuning.GuardChipPercent);
        // && binds tighter than ||, so the raise condition gates only the check against the
        // current judged press. The previous press's judged time is checked on its own.
        bool standing = t.Guards.Raise[i] != GuardRaise.None && GuardChip.Missed(tuning, t.GuardJudged[i], atMs)
                        || GuardChip.Missed(tuning, t.Guards.PrevPress[i], atMs);
        return GuardChip.Damage(tuning, damage, chip, standing);
    }

    /// <summary>Hazard pulses hit the bodies they cover as they land; a body inside its dodge's
    /// iFrames dodges.</summary>
    private static void HazardPulses(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells,
        CombatTuning tuning, long now)
    {
        var pulses = ctx.Messages<HazardPulseMessage>();
        // With no pulses, returns before reading any body columns.
        if (pulses.Count == 0) return;
        long tick = ctx.Tick;
        var kind = bodies.Kind;
        var xs = bodies.X;
        var ys = bodies.Y;
        var lag = bodies.LagBoundMs;
        var dodgeMs = bodies.DodgeStartMs;
        for (int n = 0; n < pulses.Count; n++)
        {
            var env = pulses[n];
            var m = env.Payload;
            // Candidates come from the cells around the pulse's centre; the exact radius test
            // follows.
            foreach (int i in CellGrid.Near(cells, WorldUnits.CellOf(m.X, m.Y)))
            {
                // Only player bodies are considered, and only those inside the health table's
                // slots with a non-zero generation.
                if (i >= kind.Length || kind[i] != BodyKind.Player || i >= t.Slots || t.Gen[i] == 0) continue;
                // Down bodies, bodies at zero health and bodies in revive grace are not hit.
                if (t.IsDown(i, tick) || t.HpCol[i] <= 0 || t.Revive.InGrace(i, tick)) continue;
                if (!Hazards.Covers(xs[i], ys[i], m.X, m.Y, m.RadiusMm)) continue;

                var entity = bodies.EntityAt(i);
                // A body whose dodge started within IFrameMs of now gets a Dodged entry with zero
                // damage and no pending hit.
                if (Rewind.Covers(dodgeMs[i], tuning.IFrameMs, now))
                {
                    t.Journal.Add(new StrikeJudgedEvent(bodies.PlayerAt(i), env.Entity, now, now, now,
                        StrikeOutcome.Dodged, 0));
                    continue;
                }
                // Every timestamp is now; only DueMs reaches past now, by the largest rewind this
                // player's lag bound allows.
                var p = new PendingHit
                {
                    Defender = entity, Monster = env.Entity,
                    HitMs = now, EndMs = now, NextMs = now,
                    DueMs = now + Rewind.MaxRewindMs(tuning, lag[i]),
                    LandMs = -1, WindowMs = now,
                    Strike = new MonsterStrikeMessage(m.X, m.Y, m.X, m.Y, m.RadiusMm, m.Damage)
                        { Attack = m.Cause, Shape = StrikeShape.Pool },
                };
                // When DueMs lies ahead, the hit is queued and JudgeRewound is not called.
                // Otherwise it is judged at once, and it is queued only if JudgeRewound returns
                // false.
                if (p.DueMs > now || !JudgeRewound(ctx, t, bodies, tuning, ref p, now)) t.AddPending(in p);
            }
        }
    }

    /// <summary>
    /// Returns false and changes nothing when no heavy is held. It returns true once a held heavy
    /// is released, even at level 0, which stores the release and swings nothing.
    /// </summary>
    private bool ReleasedHeavy(CommandContext ctx, ReleaseCommand c, EntityId attacker, ActionState act)
    {
        if (!SwordHeavy.Holding(in act)) return false;
        int i = (int)attacker.Index;
        int level = SwordHeavy.Release(ref act, ctx.Tick, CastAim.Toward(c.AimX, c.AimY));
        _t.SetActions(i, act);
        if (level == 0) return true;
        var bodies = ctx.View<IBodyView>();
        var tuning = ctx.View<ITuningView>().Tuning;
        long ms = Rewind.StateMs(ctx.Tick);
        // Judged attack time uses AttackFloor and then advances it, just as guards do with
        // GuardFloor.
        long judged = Rewind.JudgedMs(tuning, ms, c.ViewMs, bodies.LagBoundMs[i], _t.AttackFloor[i]);
        _t.AttackFloor[i] = judged;
        // The aim may be turned toward c.Target within the heavy lane's reach at the judged
        // moment, so the actions are stored again.
        act.SwingAim = Targeted(ctx, attacker, act.SwingAim, c.Target, SwordHeavy.Lane.ReachMm, judged);
        _t.SetActions(i, act);
        BrandIgnites(ctx, attacker, bodies.X[i], bodies.Y[i], PlayerMotion.SwingFacing(bodies.Motion(i), act.SwingAim));
        // Hit index 3 is what SwordLanded treats as the heavy; the judged time also serves as the
        // counter judged time.
        StartSword(ctx, attacker, c.Player, 3, level, ms, judged, judged, act.SwingAim);
        return true;
    }

    /// <summary>A sword landing reads its delay off its own hit.</summary>
    private void StartSword(CommandContext ctx, EntityId attacker, int player, int hit, int level,
        long now, long judged, long counterJudged, CastAim aim)
    {
        // The landing direction comes from the attacker's motion and the aim. DueTick adds
        // SwordLanding's delay for this hit index.
        var actor = ctx.View<IBodyView>().Motion((int)attacker.Index);
        PlayerMotion.SwingDirection(in actor, aim, out int dx, out int dy);
        Pend(ctx, new PendingChop
        {
            AimX = dx, AimY = dy,
            Attacker = attacker, Player = player,
            Code = 0,
            Hit = (byte)hit, Level = (byte)level,
            DueTick = ctx.Tick + _t.SwordLanding.Ticks(hit),
        }, now, judged, counterJudged);
    }

    private static void SwordLanded(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells,
        CombatTuning tuning, in PendingChop c, long now)
    {
        // Hit 4 is a bash and is handled entirely by BashLanded.
        if (c.Hit == 4) { BashLanded(ctx, t, bodies, cells, tuning, in c, now); return; }
        bool heavy = c.Hit == 3;
        // The heavy uses the first combo damage as its base before scaling by the main-hand
        // loadout and stats.
        int damage = t.Scaled(
            heavy ? tuning.ComboDamage1 : tuning.ComboDamage(c.Hit),
            c.Attacker, ItemSlot.MainHand, ctx.Read<ILoadoutView>(), ctx.Read<IStatView>(), ctx.Tick);
        // Poise is taken from the scaled damage before the level's damage percent applies.
        // Example: with damage 200, a poise percent of 50 and a damage percent of 150, poise is
        // 100 and damage becomes 300.
        int poise = heavy ? damage * SwordHeavy.PoisePercentOf(c.Level) / 100 : 0;
        if (heavy) damage = damage * SwordHeavy.DamagePercentOf(c.Level) / 100;
        SwordBlows(ctx, t, bodies, cells, tuning, in c, damage, poise, now);
    }

    private static void SwordBlows(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells,
        CombatTuning tuning, in PendingChop c, int damage, int poise, long now)
    {
        var stats = ctx.Read<IStatView>();
        bool brand = ctx.Read<IDungeonView>().CarriesBrand(c.Attacker);
        int ai = (int)c.Attacker.Index;
        int ax = bodies.X[ai], ay = bodies.Y[ai];
        int dirX = c.AimX, dirY = c.AimY;
        // Blows are swept over the span from the rewound moment up to now.
        long judgedMs = now - c.RewindMs;
        var kind = bodies.Kind;
        var strike = new SwordStrike(c.Hit, ax, ay, dirX, dirY);
        // entered counts monsters the sweep crossed; reached counts those within the strike's
        // reach whether swept or not. Both go into the judged event.
        int entered = 0, reached = 0;
        foreach (int i in CellGrid.Near(cells, CellGrid.CellOf(cells, ai, ax, ay)))
        {
            if (!LiveMonster(t, kind, i)) continue;
            if (strike.Reaches(bodies.X[i], bodies.Y[i])) reached++;
            // Swept also yields where the monster entered the strike; the offset from the attacker
            // to that point is the blow direction passed to Modified.
            if (!Swept(bodies, i, judgedMs, now, t.SwordLanding.Sweep, in strike,
                    out int enterX, out int enterY))
            {
                continue;
            }
            entered++;
            // Null means no counter thrust. When it is set, the poise sent with the blow is
            // replaced by CounterThrusted's result.
            int? counterPercent = CounterThrustPercent(t, i, c.Attacker, now);
            var hit = t.DamageMonster(i, Modified(
                    ctx.Rng, t, i, Kindled(t, i, c.Attacker, damage, ctx.Tick), now, tuning,
                    c.Attacker, (uint)i, stats, DamageType.Physical,
                    ax - enterX, ay - enterY, brand, out bool crit, out var affinity, KeenEdge(t, i, c.Attacker),
                    counterPercent),
                ctx.Tick);
            int dealt = hit.Dealt;
            bool killed = hit.Killed;
            var monster = bodies.EntityAt(i);
            t.Journal.Add(new SwingHitEvent(c.Player, monster, now, dealt, killed)
                { Crit = crit, Affinity = affinity, Immune = hit.Immune });
            Decay(ctx, c.Attacker, 0x1000_0000u | (uint)i, DurabilityRules.StrikesPerWear, WearSlots.MainHand);
            int blowPoise = counterPercent is not null ? CounterThrusted(ctx, t, c.Player, c.Attacker, monster, dealt, poise, now) : poise;
            SendBlow(ctx, monster, c.Attacker, dealt, killed, AttackId.None, blowPoise, true,
                false, SwordHeavy.Knocks(c.Hit));
            // The imbue hit carries judgedMs, so Arc can place the struck body where it stood when
            // judged.
            t.Imbues.Hit(in c.Imbue, c.Attacker, c.Player, monster, dealt, killed, false, judgedMs);
        }
        // One judged event is journaled per landing, even when nothing was hit.
        t.Journal.Add(new AttackJudgedEvent(c.Player, now, judgedMs, entered, reached) { ComboHit = c.Hit });
    }

    /// <summary>
    /// Runs after combat/runes and before combat/mend within the Lifecycle phase.
    /// </summary>
    private void BuildImbues(IModuleBuilder b) =>
        b.System("imbues", Phase.Lifecycle, ImbueHits)
         .Reads<IBodyView>().Reads<ITalentView>().Reads<ICellView>().Reads<IBrainView>()
         .Writes<HealthTable>()
         .After("combat/runes").Before("combat/mend");

    /// <summary>
    /// The charge is kept per entity slot with the rune's hash and rank, and it lasts BuffTicks
    /// from this tick.
    /// </summary>
    private void Imbue(CommandContext ctx, RuneDef def, RuneStartCommand c) =>
        _t.Imbues.Charge((int)c.Entity.Index, def.Hash, c.Rank, ctx.Tick + def.BuffTicks);

    private static void ImbueHits(SystemContext ctx)
    {
        var t = ctx.Write<HealthTable>();
        var table = t.Imbues;
        // Hits whose rune is unknown or does not imbue are skipped; damage types other than fire,
        // frost and lightning do nothing.
        for (int n = 0; n < table.HitCount; n++)
        {
            ref var hit = ref table.Hits[n];
            var def = t.Runes.Of(hit.Charge.Rune);
            if (def is null || !def.Imbues) continue;
            switch (def.DamageType)
            {
                case DamageType.Fire: Ignite(ctx, t, def, in hit); break;
                case DamageType.Frost: Chill(ctx, t, def, in hit); break;
                case DamageType.Lightning: Arc(ctx, t, def, in hit); break;
            }
        }
        // Resetting the count makes each recorded hit act once.
        table.HitCount = 0;
    }

    /// <summary>Lights a paid burn on what lived, unless the blow already carried its own.</summary>
    private static void Ignite(SystemContext ctx, HealthTable t, RuneDef def, in ImbueHit h)
    {
        // Nothing burns when the blow killed, already lit its own burn, or the monster has no
        // health row.
        if (h.Killed || h.OwnBurn || !t.Has(h.Monster)) return;
        int i = (int)h.Monster.Index;
        var burn = new Burn
        {
            Target = h.Monster, Attacker = h.Attacker, Player = h.Player,
            Attack = AttackCodes.For(ctx.Defs).Of(def.Id), Type = DamageType.Fire, Paid = true,
        };
        // Burn damage is scaled by rank, then passed through the monster's fire affinity; the
        // attacker's Smoulder passive goes with it.
        t.Burns.Light(burn, Typed(t, i, def.ImbueValue(def.BurnDamage, h.Charge.Rank), DamageType.Fire, out _),
            def.BurnTicks, ctx.Tick, t.Passive(h.Attacker, TalentEffect.Smoulder));
    }

    /// <summary>Slows what lived; a killing blow freezes nothing. A boss takes its own
    /// duration.</summary>
    private static void Chill(SystemContext ctx, HealthTable t, RuneDef def, in ImbueHit h)
    {
        if (h.Killed || !t.Has(h.Monster)) return;
        int rank = h.Charge.Rank;
        // The normal and boss durations are both scaled by rank, and the attacker's Rime passive
        // is passed along.
        var chill = new ChillMessage(
            def.ImbueValue(def.ChillTicks, rank), def.ImbueValue(def.BossChillTicks, rank),
            t.Passive(h.Attacker, TalentEffect.Rime));
        ctx.Send(h.Monster, ref chill);
    }

    /// <summary>Forks a share of the blow to the nearest other body within reach of where the
    /// struck one stood when the hit was judged.</summary>
    private static void Arc(SystemContext ctx, HealthTable t, RuneDef def, in ImbueHit h)
    {
        var bodies = ctx.Read<IBodyView>();
        int from = (int)h.Monster.Index;
        // Needs damage actually dealt and the slot still holding the struck entity.
        if (h.Dealt <= 0 || from >= bodies.SlotCount || bodies.EntityAt(from) != h.Monster) return;
        bodies.PositionAt(from, h.JudgedMs, out int fx, out int fy);
        // Only the struck body is excluded when searching for the fork's target.
        Span<int> hit = stackalloc[] { from };
        int to = NearestUnhit(t, ctx.Read<ICellView>(), bodies, bodies.Kind, fx, fy, def.ChainRangeMm, h.JudgedMs, hit);
        if (to < 0) return;
        // The Conductor talent can only raise the fork, and never past the whole blow.
        int perMille = Math.Min(1000, Math.Max(def.ImbueValue(def.ChainPerMille, h.Charge.Rank), t.Passive(h.Attacker, TalentEffect.Conductor)));
        // The widening to long guards the product. Example: 90 dealt at 300 per mille forks 27
        // before the target's lightning affinity.
        int fork = Typed(t, to, (int)((long)h.Dealt * perMille / 1000), DamageType.Lightning, out var affinity);
        if (fork <= 0) return;
        var blow = t.DamageMonster(to, fork, ctx.Tick);
        var target = bodies.EntityAt(to);
        var attack = AttackCodes.For(ctx.Defs).Of(def.Id);
        t.Journal.Add(new SwingHitEvent(h.Player, target, Rewind.StateMs(ctx.Tick), blow.Dealt, blow.Killed)
            { Attack = attack, Type = DamageType.Lightning, Affinity = affinity, Immune = blow.Immune });
        // The fork sends zero poise.
        SendBlow(ctx, target, h.Attacker, blow.Dealt, blow.Killed, attack, 0, true, true);
    }

    /// <summary>Heals on respawn and leash reset, heals a monster by a percentage, and takes a
    /// monster's new max HP.</summary>
    private static void HealMessages(SystemContext ctx, HealthTable t)
    {
        // Order matters: respawn and leash heals, percent heals and BrokenBlooms come before max
        // HP changes, so those rescale the already healed values.
        var respawned = ctx.Messages<RespawnedMessage>();
        for (int i = 0; i < respawned.Count; i++) Heal(t, respawned[i].Entity);
        var reset = ctx.Messages<LeashResetMessage>();
        for (int i = 0; i < reset.Count; i++)
        {
            Heal(t, reset[i].Entity);
            // A leash reset snuffs any burn on the body.
            t.Burns.End(reset[i].Entity);
        }
        var heals = ctx.Messages<MonsterHealMessage>();
        for (int i = 0; i < heals.Count; i++) HealPart(t, heals[i].Entity, heals[i].Payload.Percent);
        BrokenBlooms(ctx, t);
        var grew = ctx.Messages<MonsterMaxHpMessage>();
        for (int i = 0; i < grew.Count; i++) SetMaxHp(t, grew[i].Entity, grew[i].Payload.MaxHp);
    }

    /// <summary>Takes a new ceiling, and keeps the scar: health held in the same proportion, so
    /// a boss rising mid-fight does not heal to full the way a respawn does.</summary>
    private static void SetMaxHp(HealthTable t, EntityId e, int maxHp)
    {
        // A ceiling below 1 is ignored.
        if (!t.Has(e) || maxHp < 1) return;
        int i = (int)e.Index;
        int from = t.MaxHpCol[i];
        t.MaxHpCol[i] = maxHp;
        // A dead body, or one whose old ceiling was not positive, only takes the new ceiling.
        if (t.HpCol[i] <= 0 || from <= 0) return;
        // Example: 300 of 1000 with a new max of 2000 becomes 600. The clamp keeps a living body
        // at 1 or more, and long keeps the product from overflowing.
        t.HpCol[i] = (int)IntMath.Clamp((long)t.HpCol[i] * maxHp / from, 1, maxHp);
    }

    /// <summary>A body healed back to its max — no event of its own.</summary>
    private static void Heal(HealthTable t, EntityId e)
    {
        // Bodies without a health row are ignored.
        if (t.Has(e)) t.HpCol[(int)e.Index] = t.MaxHpCol[(int)e.Index];
    }

    /// <summary>Heals a percentage of the body's max, at least 1; a dead one is left dead.</summary>
    private static void HealPart(HealthTable t, EntityId e, int percent)
    {
        if (!t.Has(e)) return;
        int i = (int)e.Index;
        if (t.HpCol[i] <= 0) return;
        // Integer division rounds down, and the minimum of 1 means even a 0 percent heal restores
        // 1. Example: max 500 at 10 percent heals 50.
        t.Heal(i, IntMath.Max(1, t.MaxHpCol[i] * percent / 100));
    }

    /// <summary>The damage as this body takes it, and how it took it: affinity from its brain,
    /// normal without one.</summary>
    private static int Typed(HealthTable t, int i, int damage, DamageType type, out DamageAffinity affinity)
    {
        var brain = t.Brain?.Value;
        // Without a brain, or without an answer from it, the damage counts as Normal.
        affinity = brain?.AffinityOf(i, type) ?? DamageAffinity.Normal;
        return DamageTypes.Apply(damage, affinity);
    }

    /// <summary>
    /// Applies the brain's front percent for the blow direction, then its fire percent when fire is
    /// set; each change that is not 100 floors at 1. Example: 100 at 50 front is 50, then 200 fire
    /// is 100.
    /// </summary>
    private static int Shelled(HealthTable t, int i, int dx, int dy, int damage, bool fire = false)
    {
        var brain = t.Brain?.Value;
        if (brain is null) return damage;
        int percent = brain.FrontDamagePercent(i, dx, dy);
        if (percent != 100) damage = Math.Max(1, damage * percent / 100);
        int burn = fire ? brain.FireDamagePercent(i) : 100;
        return burn == 100 ? damage : Math.Max(1, damage * burn / 100);
    }

    /// <summary>
    /// Follows ReleasedHeavy, but the hit index is 3 plus level minus 1, so level 1 gives 3 and
    /// level 2 gives 4. Reach comes from that index, and the moveset goes to StartChop.
    /// </summary>
    private bool ReleasedOverhead(CommandContext ctx, ReleaseCommand c, EntityId attacker, ActionState act)
    {
        if (!AxeOverhead.Holding(in act)) return false;
        int i = (int)attacker.Index;
        int level = AxeOverhead.Release(ref act, ctx.Tick, CastAim.Toward(c.AimX, c.AimY));
        _t.SetActions(i, act);
        if (level == 0) return true;
        var bodies = ctx.View<IBodyView>();
        var tuning = ctx.View<ITuningView>().Tuning;
        long ms = Rewind.StateMs(ctx.Tick);
        long judged = Rewind.JudgedMs(tuning, ms, c.ViewMs, bodies.LagBoundMs[i], _t.AttackFloor[i]);
        _t.AttackFloor[i] = judged;
        act.SwingAim = Targeted(ctx, attacker, act.SwingAim, c.Target,
            TargetReachMm(in act, 3 + level - 1), judged);
        _t.SetActions(i, act);
        BrandIgnites(ctx, attacker, bodies.X[i], bodies.Y[i], PlayerMotion.SwingFacing(bodies.Motion(i), act.SwingAim));
        StartChop(ctx, attacker, c.Player, act.Moveset, 3 + level - 1, ms, judged, judged, act.SwingAim);
        return true;
    }

    /// <summary>True while <paramref name="monster"/>'s target is this player.
    /// False on a body that is not a brain's: its target column is empty.</summary>
    private static bool TargetsMe(HealthTable t, int monster, EntityId player) =>
        t.Brain?.Value is { } b && monster < b.Target.Length && b.Target[monster] == player;

    /// <summary>An attack's guard cost: its damage paid in stamina by the wielder's moveset (<see cref="MovesetDef.BlockStaminaPercent"/>),
    /// or the tuning's percentage when there is no moveset — then reduced by the defender's talent (Brace).</summary>
    private static int BlockCost(HealthTable t, CombatTuning tuning, in ActionState a, EntityId defender, int pd) =>
        TalentPassives.Less(pd * (a.Moveset?.BlockStaminaPercent ?? tuning.BlockStaminaPercent) / 100,
                          t.Passive(defender, TalentEffect.Brace));

    /// <summary>What the monster still deals its target after the defender's talents take their cut: thick hide
    /// against the body targeting it, cold blood above half health, winter coat against a blow on the floor, then
    /// the shieldwall.
    /// </summary>
    private static int Softened(SystemContext ctx, HealthTable t, IBodyView bodies, in PendingHit p, int i, int damage, long now)
    {
        // Zero or negative damage is returned untouched.
        if (damage <= 0) return damage;
        int monster = (int)p.Monster.Index;
        if (TargetsMe(t, monster, p.Defender))
            damage = TalentPassives.Less(damage, t.Passive(p.Defender, TalentEffect.ThickHide));
        // The long product keeps health times two from overflowing; ColdBlood applies only above
        // half of max.
        if (t.HpCol[i] * 2L > t.MaxHpCol[i])
            damage = TalentPassives.Less(damage, t.Passive(p.Defender, TalentEffect.ColdBlood));
        int coat = t.Passive(p.Defender, TalentEffect.WinterCoat);
        // WinterCoat needs the monster's slot within the kind column; ranks of MiniBoss and above
        // count as boss for the floor test.
        if (coat > 0 && monster < bodies.Kind.Length)
        {
            bool boss = t.Brain is { } brain && brain.Value.SpeciesDefOf(monster)?.Rank >= MonsterRank.MiniBoss;
            var area = new StrikeArea(p.Shape, p.X0, p.Y0, p.Strike.X1, p.Strike.Y1, p.Strike.HalfWidthMm);
            if (MonsterAttacks.OnFloor(boss, in area, bodies.X[monster], bodies.Y[monster]))
                damage = TalentPassives.Less(damage, coat);
        }
        // The shieldwall cut comes last, after the other talents.
        return TalentPassives.Less(damage, Shieldwall(ctx, t, bodies, i, p.X0, p.Y0, now));
    }

    /// <summary>
    /// The KeenEdge passive counts only against a monster whose target is this attacker; otherwise
    /// it is 0.
    /// </summary>
    private static int KeenEdge(HealthTable t, int monster, EntityId attacker)
        => TargetsMe(t, monster, attacker) ? t.Passive(attacker, TalentEffect.KeenEdge) : 0;
}
