using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class MonstersModule : IModule
{
    /// <summary>
    /// Start one brain row's landing strike. A move that travels starts its
    /// travel and returns the carried strike with its travel vector; any other
    /// strike resolves on the spot against the area in front of the body.
    /// </summary>
    private static MonsterStrikeMessage LandStrike(
        BrainTable t, int i, int x, int y, in MonsterAttack a, int damage, long tick)
    {
        byte heading = t.Heading[i];
        if (a.TravelMm > 0)
        {
            StrikeArea carried = MonsterAttacks.CarriedArea(
                in a, x, y, heading, t.LeapLen[i], out int tdx, out int tdy);
            // Travel starts before the message is built, and the message carries the same vector
            // that drives the body.
            t.StartTravel(i, tick, a.ActiveTicks, x, y, tdx, tdy);
            var carriedMessage = StrikeWindow.Strike(in a, in carried, damage);
            return carriedMessage with { TravelX = tdx, TravelY = tdy };
        }

        MonsterAttacks.Area(in a, x, y, heading, t.LobCol[i],
            out int fx, out int fy, out int cx, out int cy, out int mm);
        var message = StrikeWindow.Strike(in a,
            new StrikeArea(a.Shape, fx, fy, cx, cy, mm), damage);
        // A strike that does not travel resolves from the body's position, at contact distance for
        // this brain's radius.
        return StrikeWindow.FromBody(in message, x, y,
            BodyBlock.Contact(BodyBlock.RadiusOf(t, i)));
    }

    private CommandResult ValidateTestWolf(
        CommandReadContext ctx, TestWolfCommand c)
    {
        if (!Species.Loaded) return CommandResult.Reject("monsters.no-species");
        if (!ctx.View<Ports.ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        if (c.Op is not (TestWolfOp.Strike or TestWolfOp.Spawn or TestWolfOp.SpawnLive
            or TestWolfOp.Night or TestWolfOp.Chill))
            return CommandResult.Reject("monsters.bad-test-hook");
        if (c.Species != 0 && Species.Find(c.Species) is null)
            return CommandResult.Reject("monsters.unknown-species");

        IBodyView bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out EntityId caller))
            return CommandResult.Reject("body.not-joined");
        // Strike takes a move index 0 to 7 in Dx and an action code in Dy. Night takes a mode 0 to
        // 2, and Chill takes 1 to 3000 ticks.
        if (c.Op == TestWolfOp.Strike)
            return c.Dx is < 0 or > 7 || c.Dy is < 0 or > MaxActionCode
                ? CommandResult.Reject("monsters.bad-test-hook")
                : CommandResult.Accept;
        if (c.Op == TestWolfOp.Night)
            return c.Dx is < 0 or > 2
                ? CommandResult.Reject("monsters.bad-test-hook")
                : CommandResult.Accept;
        if (c.Op == TestWolfOp.Chill)
            return c.Dx is < 1 or > 3000
                ? CommandResult.Reject("monsters.bad-test-hook")
                : CommandResult.Accept;
        // A live spawn may land up to 12000 mm from the caller; other spawns up to 3000 mm on each
        // axis.
        int reachLimit = c.Op == TestWolfOp.SpawnLive ? 12000 : 3000;
        if (c.Dx < -reachLimit || c.Dx > reachLimit
            || c.Dy < -reachLimit || c.Dy > reachLimit)
            return CommandResult.Reject("monsters.bad-test-hook");
        int x = bodies.X[(int)caller.Index] + c.Dx;
        int y = bodies.Y[(int)caller.Index] + c.Dy;
        // This checks that a monster body and health could be added at the offset point, before
        // any entity is created.
        CommandResult body = ctx.Check(new AddBodyCommand(
            EntityId.None, BodyKind.Monster, x, y));
        return body.Ok
            ? ctx.Check(new AddHealthCommand(EntityId.None, 100))
            : body;
    }

    private void ExecuteTestWolf(CommandContext ctx, TestWolfCommand c)
    {
        IBodyView bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out EntityId caller)) return;
        int callerI = (int)caller.Index;
        // The cast is within NightMode's range because validation bounded Dx to 0..2.
        if (c.Op == TestWolfOp.Night) { _t.Force = (NightMode)(byte)c.Dx; return; }
        if (c.Op == TestWolfOp.Chill)
        {
            ChillTestMonsters(ctx, caller, c.Dx);
            return;
        }

        if (c.Op == TestWolfOp.SpawnLive)
        {
            // A live wolf: spawned wild, with no target of its own.
            var fresh = c.Species == 0 ? Species.Default : Species.Find(c.Species);
            EntityId liveId = ctx.Entities.Create();
            int lx = bodies.X[callerI] + c.Dx, ly = bodies.Y[callerI] + c.Dy;
            ctx.View<IZoneView>().Zone.Collision.Resolve(ref lx, ref ly);
            _t.Add(liveId, lx, ly, fresh.LeashRadiusMm, fresh);
            // Camp -3 matches encounter spawns. Only camp -2 wolves answer the strike and chill
            // hooks.
            _t.SetCamp((int)liveId.Index, -3);
            ctx.Issue(new AddBodyCommand(
                liveId, BodyKind.Monster, lx, ly));
            ctx.Issue(new AddHealthCommand(
                liveId, fresh.MaxHp(ctx.View<ITuningView>().Tuning)));
            return;
        }

        if (c.Op == TestWolfOp.Spawn)
        {
            var wolf = c.Species == 0 ? Species.Default : Species.Find(c.Species);
            EntityId testWolf = ctx.Entities.Create();
            int x = bodies.X[callerI] + c.Dx, y = bodies.Y[callerI] + c.Dy;
            ctx.View<IZoneView>().Zone.Collision.Resolve(ref x, ref y);
            _t.Add(testWolf, x, y, wolf.LeashRadiusMm, wolf);
            _t.SetCamp((int)testWolf.Index, -2);
            _t.Target[(int)testWolf.Index] = caller;     // straight into combat
            ctx.Issue(new AddBodyCommand(
                testWolf, BodyKind.Monster, x, y));
            ctx.Issue(new AddHealthCommand(testWolf,
                wolf.MaxHp(ctx.View<ITuningView>().Tuning)));
            return;
        }

        ReadOnlySpan<int> hp = ctx.View<IHealthView>().Hp;
        for (int j = 0; j < _t.MonsterTotal; j++)
        {
            int i = _t.Monsters[j];
            // Only this caller's camp -2 wolves are struck. The generation check skips a slot that
            // was reused by another entity.
            if (_t.Camp[i] != -2 || _t.Target[i] != caller
                || i >= bodies.SlotCount || bodies.Generation[i] != _t.Gen[i])
                continue;
            switch (_t.StateCol[i])
            {
                case MonsterState.WindUp:
                case MonsterState.Dead: continue;
            }
            if (i >= hp.Length || hp[i] <= 0) continue;
            if (c.Species != 0 && _t.SpeciesCol[i] != c.Species) continue;
            // A Dx of 0, or one past the move list, falls back to the species' default attack.
            var action = c.Dx > 0 && c.Dx < _t.Sp[i].Moves.Length
                ? _t.Sp[i].Move(c.Dx)
                : FirstAttack(_t.Sp[i]);
            StartWindUp(_t, i, bodies.X[i], bodies.Y[i],
                Lunge.HeadingOf(bodies.X[callerI] - bodies.X[i], bodies.Y[callerI] - bodies.Y[i]),
                in action, ctx.Tick);
            if (action.Thrown)
                _t.LobCol[i] = (byte)MonsterAttacks.LobSteps(
                    bodies.X[callerI] - bodies.X[i], bodies.Y[callerI] - bodies.Y[i]);
            if (action.TravelMm > 0)
                _t.LeapLen[i] = MonsterAttacks.TravelFor(
                    in action, bodies.X[callerI] - bodies.X[i],
                    bodies.Y[callerI] - bodies.Y[i]);
            // A positive Dy overrides the lob distance.
            if (c.Dy > 0) _t.LobCol[i] = (byte)c.Dy;
        }
    }

    /// <summary>The species' default attack for a test strike: the first script
    /// move that is a charge or names no block, else the species' first move.</summary>
    private static MonsterAttack FirstAttack(Ports.MonsterSpeciesDef sp)
    {
        // A species with no script falls through to move 0.
        foreach (var m in sp.Script?.Moves ?? Array.Empty<Ports.BossScriptMove>())
            if (m.Block is null or "charge")
                return sp.Move(m.RoleIndex);
        return sp.Move(0);
    }

    /// <summary>Land the old taproot sweep a brain wound up, striking every area
    /// it covers and moving on to recovery; any other action drops the brain
    /// back to idle.</summary>
    private static void LandTestTaproot(SystemContext ctx, BrainTable t, int i, EntityId self)
    {
        if (t.Sp[i].MoveOf(t.ActionCol[i]) is { Def: "tardale:old_taproot_sweep" } trap)
        {
            Span<StrikeArea> areas = stackalloc StrikeArea[3];
            // The sweep's areas are placed from the brain's spawn point, not its current position.
            // At most three areas are filled.
            int n = MonsterAttacks.Areas(in trap, t.FromX[i], t.FromY[i], t.Heading[i], 0, default, areas);
            // The product is taken in long and floored at 1. For example, a strike of 30 at 2
            // percent gives 60 / 100 = 0, which becomes 1.
            int damage = (int)IntMath.Max(1L, (long)t.Strike(i) * trap.DamagePercent / 100);
            for (int k = 0; k < n; k++)
                Strike(ctx, self, in trap, in areas[k], damage);
            t.StateCol[i] = MonsterState.Recover;
            t.StateUntil[i] = ctx.Tick + trap.RecoverTicks;
        }
        else
        {
            t.StateCol[i] = MonsterState.Idle;
            t.ActionCol[i] = 0;
        }
    }

    /// <summary>Chill every living monster that is fighting the given player
    /// until the given number of ticks from now.</summary>
    private void ChillTestMonsters(CommandContext ctx, EntityId player, int ticks)
    {
        ReadOnlySpan<int> hp = ctx.View<IHealthView>().Hp;
        for (int j = 0; j < _t.MonsterTotal; j++)
        {
            int i = _t.Monsters[j];
            if (_t.Camp[i] != -2 || _t.Target[i] != player
                || i >= hp.Length || hp[i] <= 0) continue;
            // Only this player's camp -2 wolves that are still alive are chilled.
            _t.Chill(i, ctx.Tick + ticks, 0);
        }
    }

    /// <summary>The move classes one brain may start a swing in right now:
    /// <see cref="AttackTokens.Bit"/>s OR'd together. <see cref="TokenClass.None"/> is always
    /// set. A brain still resting holds no other bit; otherwise a class is open while its pool
    /// on the target has room, or while the brain stands in the target's front cone and
    /// another brain's slot of that class could be taken.</summary>
    private static int TokenMask(BrainTable t, IBodyView bodies, int i, int x, int y,
        long tick, int commitTicks)
    {
        int mask = AttackTokens.Bit(TokenClass.None);
        EntityId self = new((uint)i, t.Gen[i]);
        // A resting brain gets only the None bit, without the pool or cone checks.
        if (t.Holds.TryGet(self, out TokenHold mine) && tick < mine.RestUntil) return mask;
        EntityId target = t.Target[i];
        // The array is indexed by class value, from None through Light.
        Span<int> held = stackalloc int[(int)TokenClass.Light + 1];
        t.HeldOn(target, held);
        int aggression = t.AggressionOf(i);
        bool inFront = InFrontOf(bodies, target, x, y);
        for (TokenClass c = TokenClass.Melee; c <= TokenClass.Light; c++)
            if (held[(int)c] < AttackTokens.Pool(c, aggression)
                || inFront && Victim(t, bodies, i, target, c, tick, commitTicks) >= 0)
                mask |= AttackTokens.Bit(c);
        return mask;
    }

    /// <summary>Whether a point lies in the target's facing cone.</summary>
    private static bool InFrontOf(IBodyView bodies, EntityId target, int x, int y)
    {
        int tt = (int)target.Index;
        return AttackTokens.InFront(bodies.Facing[tt],
            x - bodies.X[tt], y - bodies.Y[tt]);
    }

    /// <summary>Claim the slots one move needs against the brain's target. A move of no
    /// class needs none. A resting brain, or one whose swing would land on a beat already
    /// taken, claims nothing. When the pool is full, a single-slot move in front of the
    /// target may steal a slot from another brain. A successful claim starts the brain's
    /// pace rest.</summary>
    private static bool ClaimMove(
        SystemContext ctx, BrainTable t, IBodyView bodies, int i, int k, int x, int y,
        int windUpTicks, int commitTicks)
    {
        long tick = ctx.Tick;
        var move = t.Sp[i].Brain.Moves[k];

        var (c, cost) = AttackTokens.Of(t.Sp[i], move);
        // A classless move returns before the rest and beat checks, so it is never held back by
        // them.
        if (c == TokenClass.None) return true;       // no slot needed
        EntityId self = new((uint)i, t.Gen[i]);
        EntityId target = t.Target[i];
        if (t.Holds.TryGet(self, out TokenHold mine) && tick < mine.RestUntil) return false;
        // The beat is the tick the swing would land, which is now plus the telegraph length.
        long land = tick + t.Telegraph(i, windUpTicks, tick);
        // Another swing already lands on that beat.
        if (t.Pools.TryGet(target, out TokenPool pool) && !pool.OffBeat(land)) return false;

        int aggression = t.AggressionOf(i);
        Span<int> held = stackalloc int[(int)TokenClass.Light + 1];
        t.HeldOn(target, held);

        if (!AttackTokens.TryTake(c, cost, aggression, held, false, out byte take))
        {
            // Only a single-slot move in front of the target may steal.
            if (cost != 1 || !InFrontOf(bodies, target, x, y)) return false;
            int j = Victim(t, bodies, i, target, c, tick, commitTicks);
            if (j < 0) return false;
            StealFrom(t, j, tick);
            // The victim's release changed the pool, so the counts are read again before the
            // second try.
            t.HeldOn(target, held);
            if (!AttackTokens.TryTake(c, cost, aggression, held, false, out take)) return false;
        }
        HoldTokens(t, self, target, take, (byte)t.Sp[i].Move(move.Role).Id, land);
        ref TokenHold rest = ref t.Holds.Get(self);
        // The rest comes from a draw keyed on this brain and PaceStream. It starts only when a
        // claim succeeds.
        rest.RestUntil = tick + AttackTokens.PaceTicks(
            ctx.Rng.Draw(self, PaceStream), aggression);
        t.TokenStats.Claims++;
        return true;
    }

    /// <summary>Record the slots a brain took against its target's pool, and the
    /// beat its swing lands on.</summary>
    private static void HoldTokens(BrainTable t, EntityId self, EntityId target,
        byte take, byte action, long land)
    {
        ref TokenHold hold = ref t.Holds.Ensure(self);
        // A hold that takes nothing points at no target, so the audit and release skip it.
        hold.Target = take == 0 ? EntityId.None : target;
        hold.Take = take;
        hold.Action = action;
        ref TokenPool pool = ref t.Pools.Ensure(target);
        pool.Add(take, 1);
        pool.PushLand(land);
    }

    /// <summary>Give back the slots one brain holds.</summary>
    private static void ReleaseTokens(BrainTable t, int i)
    {
        EntityId self = new((uint)i, t.Gen[i]);
        if (t.Holds.Has(self))
            ReleaseHold(t, ref t.Holds.Get(self));
    }

    private static void ReleaseHold(BrainTable t, ref TokenHold hold)
    {
        // A hold that takes nothing has nothing to give back. Clearing Take below makes a second
        // release do nothing.
        if (hold.Take == 0) return;
        // The target's pool row may already have been pruned. In that case there is no count to
        // lower.
        if (t.Pools.Has(hold.Target))
            t.Pools.Get(hold.Target).Add(hold.Take, -1);
        hold.Take = 0;
        hold.Target = EntityId.None;
        t.TokenStats.Releases++;
    }

    private static bool StillAttacks(BrainTable t, IBodyView bodies, int i,
        in TokenHold hold)
    {
        if (t.StateCol[i] is not (MonsterState.WindUp or MonsterState.Recover)) return false;
        if (Interrupted(t.ActionCol[i])) return false;
        return hold.Target == t.Target[i] && IsPlayer(bodies, hold.Target);
    }

    /// <summary>Whether a brain's current action is a reaction, or action code 7.</summary>
    private static bool Interrupted(byte action)
        => MonsterAttacks.IsReaction(action) || action == 7;

    /// <summary>Release every hold that is no longer earned, let the boss brains claim,
    /// and audit the books.</summary>
    private static void SettleTokens(SystemContext ctx)
    {
        BrainTable t = ctx.Write<BrainTable>();
        IBodyView bodies = ctx.Read<IBodyView>();

        // A recycled slot must not keep the tokens its previous occupant held.
        foreach (EntityId holder in t.Holds)
        {
            ref TokenHold hold = ref t.Holds.Get(holder);
            // A hold goes stale when its slot now carries another generation, or when its brain is
            // no longer winding up or recovering against the same player.
            bool stale = hold.Take != 0
                && (t.Gen[(int)holder.Index] != holder.Generation
                    || !StillAttacks(t, bodies, (int)holder.Index, in hold));
            if (stale) ReleaseHold(t, ref hold);
        }
        // Boss brains claim only after stale holds are released, so they see the freed slots.
        for (int j = 0; j < t.MonsterTotal; j++)
            if (t.Sp[t.Monsters[j]].Script is not null)
                BossClaims(t, bodies, t.Monsters[j]);

        AuditTokens(ctx, t);
    }

    /// <summary>The brain whose slot of class <paramref name="c"/> on <paramref name="target"/>
    /// may be taken: a non-boss holder outside the target's front cone that is either
    /// recovering from an uninterrupted swing, or still winding up with no beat yet and its
    /// wind-up ending past the commit horizon. -1 when there is none.</summary>
    private static int Victim(BrainTable t, IBodyView bodies, int i, EntityId target, TokenClass c,
        long tick, int commitTicks)
    {
        foreach (EntityId holderId in t.Holds)
        {
            int j = (int)holderId.Index;
            ref TokenHold holder = ref t.Holds.Get(holderId);
            // The brain itself, holders on other targets, holders with no slot of this class, and
            // boss brains are never victims. The first match in hold order is returned.
            if (j == i || holder.Target != target || AttackTokens.Count(holder.Take, c) == 0
                || t.Sp[j].Script is not null) continue;
            // A holder the target is facing keeps its slot.
            if (InFrontOf(bodies, target, bodies.X[j], bodies.Y[j])) continue;
            if (t.StateCol[j] == MonsterState.Recover && !Interrupted(t.ActionCol[j])) return j;
            // A winder with no beat set yet is taken only when its wind-up ends more than
            // commitTicks away. For example, at tick 100 with StateUntil 130 and commitTicks 20,
            // 30 > 20 makes it a victim.
            if (t.StateCol[j] == MonsterState.WindUp && t.Beat[j] == 0
                && t.StateUntil[j] - tick > commitTicks) return j;
        }
        return -1;
    }

    /// <summary>Take a victim's slots away. A victim still winding up has its swing
    /// cancelled: it goes back to chasing and rests briefly before it may claim again.</summary>
    private static void StealFrom(BrainTable t, int j, long tick)
    {
        ReleaseTokens(t, j);
        t.TokenStats.Steals++;
        // A recovering victim loses only its slots. It keeps its state, because its beat has
        // already passed.
        if (t.StateCol[j] != MonsterState.WindUp) return;        // the beat is already gone
        t.StateCol[j] = MonsterState.Chase;
        t.StateUntil[j] = tick;
        t.ActionCol[j] = 0;
        t.LobCol[j] = 0;
        t.WantVx[j] = 0;
        t.WantVy[j] = 0;
        t.ForgetLand(j, tick);
        // The hold row still exists here, because a release clears it but does not remove it.
        ref TokenHold loser = ref t.Holds.Get(new EntityId((uint)j, t.Gen[j]));
        // The cancelled brain may not claim again for 25 ticks.
        loser.RestUntil = tick + 25;
        t.TokenStats.Cancels++;
    }

    /// <summary>Every 100 ticks, recount the slots from the brains that still point at them
    /// (drift cannot accumulate), record how far each pool was off, and prune empty rows.</summary>
    private static void AuditTokens(SystemContext ctx, BrainTable t)
    {
        long tick = ctx.Tick;
        // The audit runs only on ticks that are multiples of 100. Between audits the pool counts
        // rely on the per-claim add and release calls alone.
        if (tick % 100 != 0) return;
        // Rows of dead entities are pruned before the recount, so their slots are never counted
        // back in.
        t.Pools.PruneDead(ctx.Entities);
        t.Holds.PruneDead(ctx.Entities);
        // Reset every audit tally before recounting it.
        foreach (EntityId p in t.Pools)
        {
            ref TokenPool pool = ref t.Pools.Get(p);
            pool.AuditMelee = pool.AuditRanged = pool.AuditHeavy = pool.AuditLight = 0;
        }
        foreach (EntityId holderId in t.Holds)
        {
            ref TokenHold hold = ref t.Holds.Get(holderId);
            if (hold.Take == 0) continue;
            // Ensure creates a pool row for a target that has holds but no row, so the recount can
            // restore it.
            ref TokenPool pool = ref t.Pools.Ensure(hold.Target);
            pool.AuditMelee += (byte)AttackTokens.Count(hold.Take, TokenClass.Melee);
            pool.AuditRanged += (byte)AttackTokens.Count(hold.Take, TokenClass.Ranged);
            pool.AuditHeavy += (byte)AttackTokens.Count(hold.Take, TokenClass.Heavy);
            pool.AuditLight += (byte)AttackTokens.Count(hold.Take, TokenClass.Light);
        }
        foreach (EntityId p in t.Pools)
        {
            ref TokenPool pool = ref t.Pools.Get(p);
            // This adds how far each pool was off from the recount. For example, a Melee count of
            // 3 against a recount of 2 adds 1. The recount then replaces the stored counts.
            t.TokenStats.AuditFixes += IntMath.Abs(pool.Melee - pool.AuditMelee)
                + IntMath.Abs(pool.Ranged - pool.AuditRanged)
                + IntMath.Abs(pool.Heavy - pool.AuditHeavy)
                + IntMath.Abs(pool.Light - pool.AuditLight);
            (pool.Melee, pool.Ranged, pool.Heavy, pool.Light) =
                (pool.AuditMelee, pool.AuditRanged, pool.AuditHeavy, pool.AuditLight);
        }
        PruneTokenRows(t, tick);
    }

    /// <summary>Remove the hold rows that hold nothing and have finished resting, and the
    /// pool rows that are empty.</summary>
    private static void PruneTokenRows(BrainTable t, long tick)
    {
        // The loop walks down from the last slot, so removing a row never moves a row not yet
        // visited. Empty holds still resting are kept, so their rest still applies.
        for (int i = t.Holds.Slots - 1; i >= 0; i--)
            if (t.Holds.Has(t.Holds.IdAt(i))
                && t.Holds.RowAt(i) is { Take: 0 } spent && spent.RestUntil <= tick)
                t.Holds.RemoveAt(i);
        for (int i = t.Pools.Slots - 1; i >= 0; i--)
            if (t.Pools.Has(t.Pools.IdAt(i))
                && t.Pools.RowAt(i).Empty(tick))
                t.Pools.RemoveAt(i);
    }

    private CommandResult ValidateEncounter(
        CommandReadContext ctx, SpawnEncounterCommand c)
    {
        if (!Species.Loaded) return CommandResult.Reject("monsters.no-species");
        if (Species.Find(c.Species) is null)
            return CommandResult.Reject("monsters.unknown-species");
        // The caps are a count up to room size, a leash up to 40000 mm, a level offset of 0 to 10,
        // health 250 to 5000 per mille, damage 250 to 3000 per mille, and extra patterns of 0 or
        // 1.
        if (c.Count < 1 || c.Count > RoomMaxPlayers || c.LeashMm is < 1 or > 40000
            || c.LevelOffset is < 0 or > 10 || c.HealthPerMille is < 250 or > 5000
            || c.DamagePerMille is < 250 or > 3000 || c.ExtraPatterns is not (0 or 1))
            return CommandResult.Reject("monsters.bad-count");
        var d = ctx.View<IDungeonView>();
        if (!d.Active) return CommandResult.Reject("dungeon.none");
        int e = d.Data.SlotIndex(c.Slot);
        if (e < 0) return CommandResult.Reject("dungeon.no-such-object");
        // An encounter spawns into an empty slot; the slot command that follows its spawns opens it.
        if (d.Slot(e) != EncounterSlotState.Empty)
            return CommandResult.Reject("dungeon.bad-slot-step");
        var s = d.Data.Slots[e];
        CommandResult spawn = ctx.Check(new AddBodyCommand(
            EntityId.None, BodyKind.Monster, s.X, s.Y));
        return spawn.Ok
            ? ctx.Check(new AddHealthCommand(EntityId.None, 100))
            : spawn;
    }

    private void ExecuteEncounter(CommandContext ctx, SpawnEncounterCommand c)
    {
        IDungeonView d = ctx.View<IDungeonView>();
        // Validation already confirmed that the species and slot exist, so neither lookup is
        // checked again here.
        EncounterSlot slot = d.Data.Slots[d.Data.SlotIndex(c.Slot)];
        var sp = Species.Find(c.Species);

        CombatTuning combat = ctx.View<ITuningView>().Tuning;
        ZoneCollision block = ctx.View<IZoneView>().Zone.Collision;
        for (int k = 0; k < c.Count; k++)
        {
            EntityId id = ctx.Entities.Create();
            // A room script spawns every monster at the slot centre. Other species scatter within
            // the slot radius.
            SpotIn(ctx, id, slot.X, slot.Y, sp.Script is { Room: true } ? 0 : slot.RadiusMm, out int x, out int y);
            // Resolve runs after the scatter, because the drawn point may fall inside collision.
            block.Resolve(ref x, ref y);         // never spawn inside collision
            _t.Add(id, x, y, c.LeashMm, sp);
            int i = (int)id.Index;
            _t.SetCamp(i, -3);
            _t.SetLevelOffset(i, c.LevelOffset, Rules);
            _t.SetParty(i, c.HealthPerMille, c.DamagePerMille);
            _t.ExtraCol[i] = (byte)c.ExtraPatterns;
            // Home slot and spawn point.
            _t.SlotCol[i] = c.Slot;
            _t.FromX[i] = x;
            _t.FromY[i] = y;
            ctx.Issue(new AddBodyCommand(
                id, BodyKind.Monster, x, y));
            // Max health is read from the row after the level offset and party scaling are set on
            // it.
            ctx.Issue(new AddHealthCommand(id,
                _t.MaxHpOf(i, combat)));
            PlaceReserves(ctx, i, slot);
            // A hunting spawn notices the nearest standing player. It stays idle when every player
            // is down.
            if (c.Hunt && NearestStanding(ctx, x, y) is { IsNone: false } noticed)
                Notice(_t, ctx.View<IBodyView>(), i, x, y, noticed, ctx.Tick);
        }
    }

    private static EntityId NearestStanding(CommandContext ctx, int x, int y)
    {
        IBodyView bodies = ctx.View<IBodyView>();
        IHealthView hp = ctx.View<IHealthView>();
        EntityId nearest = EntityId.None;
        long best = long.MaxValue;
        foreach (int p in bodies.PlayerIndices)
        {
            long dist = IntGeometry.DistSq(bodies.X[p], bodies.Y[p], x, y);
            // With strict ordering, equal distances keep the player met first.
            if (hp.IsDown(p, ctx.Tick) || dist >= best) continue;
            EntityId entity = bodies.EntityAt(p);
            best = dist;
            nearest = entity;
        }
        return nearest;
    }

    /// <summary>
    /// A point within a radius of the centre, drawn uniformly over the bounding
    /// square and kept only inside the disc. A zero radius, or no draw landing
    /// inside within the bounded tries, leaves the centre.
    /// </summary>
    private static void SpotIn(CommandContext ctx, EntityId e,
        int cx, int cy, int radius, out int x, out int y)
    {
        (x, y) = (cx, cy);
        long rr = (long)radius * radius;
        uint a = 0;
        // Each try uses two draws, keyed a and a+1, and a steps by 2, so there are at most 16
        // tries.
        while (radius > 0 && a < 32)
        {
            // The draw takes 2r+1 values and shifts them to -r..r. For example, r = 1000 gives
            // 2001 values.
            int dx = (int)ctx.Rng.Below(e, a, (uint)(2 * radius + 1)) - radius;
            int dy = (int)ctx.Rng.Below(e, a + 1, (uint)(2 * radius + 1)) - radius;
            // Squares are taken in long so a large radius cannot overflow. Roughly 79 percent of
            // draws land inside the disc.
            if ((long)dx * dx + (long)dy * dy > rr) { a += 2; continue; }
            (x, y) = (cx + dx, cy + dy);
            return;
        }
    }
}
