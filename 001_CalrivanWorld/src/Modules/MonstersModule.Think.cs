using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// Owns every monster's brain: the definitions, each brain's runtime state and
/// timers, the wander rolls, targeting, chasing, striking and the scripted
/// attacks.
internal sealed partial class MonstersModule : IModule
{
    /// <summary>
    /// One camp per six monsters, so a Count of 14 makes three camps holding 6, 6 and 2. Every roll
    /// uses its own draw index, so each rejected camp pick moves every later draw along and changes
    /// every later position.
    /// </summary>
    private void ExecutePopulate(CommandContext ctx, PopulateCommand c)
    {
        var rng = ctx.Rng;
        uint draw = 0;
        int campX = 0, campY = 0;
        for (int m = 0; m < c.Count; m++)
        {
            // Every sixth monster starts a camp, picked off the open ground,
            // clear of the reserved strip, the spawn doorstep and the safe area;
            // the rest scatter into that camp's patch.
            if (m % 6 == 0)
                do
                {
                    // The camp centre starts CampRadiusMm in from the low edge, which keeps the
                    // patch corner at campX - CampRadiusMm from going negative.
                    campX = CampRadiusMm + (int)rng.Below(EntityId.None, draw++, 2000000u + 28000u);
                    campY = CampRadiusMm + (int)rng.Below(EntityId.None, draw++, 2000000u + 28000u);
                }
                // Reserved is tested at campY + CampRadiusMm, the patch's far edge in y, not at
                // the centre.
                while (Underground.Reserved(campY + CampRadiusMm)
                    || (long)(campX - 1024000) * (campX - 1024000)
                        + (long)(campY - 1024000) * (campY - 1024000) <= 14_400_000_000L // 120 m around the spawn
                    || ctx.View<IZoneView>().Zone.Safe.TouchesCircle(campX, campY,
                        15000));
            // Members land in a 20000 mm square that starts at the camp centre minus CampRadiusMm.
            int x = campX - CampRadiusMm + (int)rng.Below(EntityId.None, draw++, 20000u);
            int y = campY - CampRadiusMm + (int)rng.Below(EntityId.None, draw++, 20000u);

            var id = ctx.Entities.Create();
            // The spawn point becomes the monster's home, so wandering, leashing and returning all
            // measure from it.
            _t.Add(id, x, y, Species.Default.LeashRadiusMm, Species.Default);
            ctx.Issue(new AddBodyCommand(id, BodyKind.Monster, x, y));
            ctx.Issue(new AddHealthCommand(id, ctx.View<ITuningView>().Tuning.MonsterMaxHp));
        }
    }

    /// The room in which nothing is roused: -2 once the stairs have risen
    /// (nothing anywhere), otherwise the room holding the first stair, or -1
    /// when there is none.
    internal static int QuietRoom(IStairsView stairs, IDungeonView dungeon) =>
        Stilled(stairs) ? -2 : StairRoom(stairs, dungeon);

    /// <summary>
    /// A RiseTick of -1 means the stairs have not risen.
    /// </summary>
    private static bool Stilled(IStairsView stairs) =>
        stairs.Set && stairs.RiseTick != -1;

    /// <summary>
    /// Returns -1 with no stairs or with no active dungeon. Only the first stair's room is used.
    /// </summary>
    private static int StairRoom(IStairsView stairs, IDungeonView dungeon) =>
        stairs.Set && dungeon.Active
            ? dungeon.Data.RoomOf(stairs.Stair(0).X, stairs.Stair(0).Y) : -1;

    /// The brain's pass: due respawn timers bring the dead back, then every
    /// awake monster thinks.
    private void Think(SystemContext ctx)
    {
        var t = ctx.Write<BrainTable>();
        var bodies = ctx.Read<IBodyView>();
        var cells = ctx.Read<ICellView>();
        long tick = ctx.Tick;

        // Respawns are handled before any monster thinks, so a revived monster thinks again in
        // this same tick.
        foreach (var due in ctx.FiredTimers)
            if (due.Kind == (byte)BrainTimer.Respawn && t.Has(due.Entity))
            {
                int id = (int)due.Entity.Index; // a laid death may still carry a lapsed respawn timer
                if (t.StateCol[id] != MonsterState.Dead)
                    continue;
                t.StateCol[id] = MonsterState.Idle;
                // StateUntil = tick makes Wander roll a fresh goal straight away.
                t.StateUntil[id] = tick;
                ctx.Send(due.Entity, new RespawnedMessage(t.HomeX[id], t.HomeY[id]));
            }

        OpenWorldPasses(ctx, t, bodies, cells, tick);

        var posX = bodies.X;
        var posY = bodies.Y;
        var health = ctx.Read<IHealthView>();
        var dungeon = ctx.Read<IDungeonView>();
        var hp = health.Hp;
        t.BeginThink(ctx.Read<IZoneView>().Zone, ctx.Entities,
            ctx.Read<ITuningView>().Tuning.TelegraphTicks);
        int quiet = QuietRoom(ctx.Read<IStairsView>(), dungeon);
        int thinking = 0;
        for (int n = 0; n < t.MonsterTotal; n++)
        {
            int i = t.Monsters[n];
            // The wish is cleared first, so dead and sleeping monsters keep no movement intent
            // from a past tick.
            t.ClearWish(i);
            var state = t.StateCol[i];
            // A slot past the end of the health column counts as dead.
            if (state == MonsterState.Dead || i >= hp.Length || hp[i] <= 0)
            {
                t.Speed[i] = 0;
                continue;
            }
            int me = cells.CellOfIndex(i);
            // A cell below 0 means the monster sits in no cell. It is handled like a sleeping
            // cell.
            if (me < 0 || !cells.IsAwake(me))
            {
                t.Speed[i] = 0;
                ReleaseTokens(t, i); // a monster in a sleeping cell gives up its slot
                continue;
            }
            thinking++;
            int x = posX[i], y = posY[i];
            var self = new EntityId((uint)i, t.Gen[i]);

            // A chasing monster keeps its own mark; only a lost or downed mark
            // sends it after the nearest living player again.
            if ((state == MonsterState.Chase || state == MonsterState.Alert) && !IsRoomBoss(t.Sp[i]))
            {
                int ti = (int)t.Target[i].Index;
                // A generation that doesn't match means the slot now belongs to another entity.
                if (ti >= bodies.SlotCount || bodies.Generation[ti] != t.Target[i].Generation
                    || health.IsDown(ti, tick)) // the mark went down: take the nearest living again
                {
                    // Hold users pick within their leash. Others pick the nearest player within
                    // aggro radius, with no quiet-room check.
                    var pick = t.Sp[i].UsesHold
                        ? EntityOf(bodies, NearestInLeash(ctx, t, bodies, health, dungeon, i, x, y))
                        : NearestPlayer(bodies, cells, health, tick, me, x, y,
                            t.Sp[i].AggroRadiusMm, ctx.Read<IZoneView>().Zone.Safe);
                    if (!pick.IsNone)
                        t.Retarget(i, pick);
                    else if (t.Sp[i].UsesHold && state == MonsterState.Chase)
                        t.Target[i] = EntityId.None; // the watch has no memory: the enemy is what it can see
                    else
                    {
                        // Only the local state changes here, so the switch below runs the Return
                        // branch in this same tick.
                        Evade(ctx, t, i);
                        state = MonsterState.Return;
                    }
                }
            }

            switch (state)
            {
                case MonsterState.Idle:
                    // Camp -2 (encounter or authored) never scans or wanders while idle. It only
                    // walks back home.
                    if (t.Camp[i] == -2)
                        MoveToward(t, i, x, y, t.HomeX[i], t.HomeY[i], t.Sp[i].ReturnSpeedMmPerTick);
                    else
                    {
                        // Only would-be targets count as aggro; pebbles
                        // skitter past without rousing anything.
                        if ((tick + i) % t.Sp[i].AggroScanEveryTicks == 0)
                        {
                            // The scan runs once every AggroScanEveryTicks, offset by slot. With a
                            // period of 10, slot 3 scans at ticks 7, 17, 27. The period has to be
                            // positive.
                            var seen = NearestPlayer(bodies, cells, health, tick, me, x, y,
                                t.Sp[i].AggroRadiusMm, ctx.Read<IZoneView>().Zone.Safe, dungeon, quiet);
                            if (!seen.IsNone)
                            {
                                Notice(t, bodies, i, x, y, seen, tick);
                                CallPack(t, bodies, i, seen, tick);
                                // Wander is skipped, so the newly alerted monster keeps the zero
                                // wish that Notice set.
                                break;
                            }
                        }
                        Wander(ctx, t, self, i, x, y, tick);
                    }
                    break;
                case MonsterState.Alert:
                    Alert(ctx, t, bodies, health, dungeon, i, x, y);
                    break;
                case MonsterState.Chase:
                    Engage(ctx, t, bodies, health, dungeon, i, x, y);
                    break;
                case MonsterState.WindUp:
                    WindUpOther(ctx, t, bodies, health, dungeon, i, self);
                    break;
                case MonsterState.Recover:
                    if (tick < t.StateUntil[i])
                    {
                        KnockedBack(t, i, tick);
                        break;
                    }
                    // After recovering, encounter monsters settle Idle and every other monster
                    // goes back to chasing.
                    t.StateCol[i] = t.Camp[i] == -2 ? MonsterState.Idle : MonsterState.Chase;
                    EndRecover(t, bodies, i, x, y, tick);
                    t.ActionCol[i] = 0;
                    t.LobCol[i] = 0;
                    break;
                case MonsterState.Return:
                    // When the return timer runs out, the body jumps home through RespawnedMessage
                    // and no longer walks.
                    if (tick >= t.StateUntil[i])
                    {
                        ctx.Send(self, new RespawnedMessage(t.HomeX[i], t.HomeY[i]));
                        t.Speed[i] = 0; // the jump dropped this tick's step
                        // fall through: settle Idle at home below.
                    }
                    else if (MoveToward(t, i, x, y, t.HomeX[i], t.HomeY[i],
                                 t.Sp[i].ReturnSpeedMmPerTick))
                        break;
                    // Both routes end here: the return timer ran out, or MoveToward found home
                    // within one step.
                    t.StateCol[i] = MonsterState.Idle;
                    t.StateUntil[i] = tick;
                    ctx.Send(self, new LeashResetMessage(0));
                    break;
            }

            // These three run for every thinking monster after the switch, whatever its state, and
            // read this tick's wish.
            t.TravelStep(i, x, y, tick);
            Steer(t, bodies, cells, health, i, x, y, tick);
            AfterThink(t, dungeon, i, x, y, tick);
        }
        // Counts only living monsters in awake cells.
        t.Thinking = thinking;
    }

    /// An idle monster's roam: repick rarely, then either stand and watch or
    /// walk slowly toward a point within its wander radius of home.
    private static void Wander(SystemContext ctx, BrainTable t, EntityId self,
        int i, int x, int y, long tick)
    {
        if (tick >= t.StateUntil[i])
        {
            // One roll drives the whole repick. The low bits set the wait, bit 8 chooses linger or
            // walk, and the bits from 16 and from 40 give the goal offsets.
            var roll = ctx.Rng.Draw(self, 0);
            // The monster waits 50 to 149 ticks before it picks again.
            t.StateUntil[i] = tick + 50 + (long)(roll % 100);
            if (((roll >> 8) & 1) == 0)
            {
                t.GoalX[i] = x; // linger: stand and watch
                t.GoalY[i] = y;
            }
            else
            {
                // WanderRadiusMm has to be positive, because 2 * r is a modulus.
                int r = t.Sp[i].WanderRadiusMm;
                // The goal offset lies in [-r, r) around home and is clamped to the world's
                // 0..2047999 range. With r = 5000 and home 10000, the goal falls in 5000..14999.
                t.GoalX[i] = IntMath.Clamp(t.HomeX[i] - r + (int)((roll >> 16) % (ulong)(2 * r)), 0, 2047999);
                t.GoalY[i] = IntMath.Clamp(t.HomeY[i] - r + (int)((roll >> 40) % (ulong)(2 * r)), 0, 2047999);
            }
        }
        // This runs on every tick. A lingering goal equals the monster's own position, so
        // MoveToward returns false and no step is wished.
        MoveToward(t, i, x, y, t.GoalX[i], t.GoalY[i], t.Sp[i].WanderSpeedMmPerTick);
    }

    /// An alerted monster turns toward its mark until the alert runs out, then
    /// gives chase; a lost mark sends it back to Idle.
    private static void Alert(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, IDungeonView dungeon, int i, int x, int y)
    {
        long tick = ctx.Tick;
        var tg = t.Target[i];
        int ti = (int)tg.Index;
        // The mark has to still be a player body, not just a live slot.
        if (ti >= bodies.SlotCount || bodies.Generation[ti] != tg.Generation
            || bodies.Kind[ti] != BodyKind.Player) // swapped out: start over
        {
            t.StateCol[i] = MonsterState.Idle;
            t.Target[i] = EntityId.None;
            t.StateUntil[i] = tick;
            return;
        }
        byte heading = Lunge.HeadingOf(bodies.X[ti] - x, bodies.Y[ti] - y);
        // Front-walking brains turn in limited steps each tick. All other brains snap to face the
        // mark.
        t.Heading[i] = t.Sp[i].Brain is { Walk: BrainWalk.Front }
            ? MonsterAttacks.TurnToward(t.Heading[i], heading, TurnSteps(tick))
            : heading;
        // The heading keeps tracking the mark for as long as the alert lasts.
        if (tick < t.StateUntil[i])
            return;
        t.StateCol[i] = MonsterState.Chase;
        // Entering the chase arms the give-up deadline.
        t.GiveUpAt[i] = tick + t.Sp[i].GiveUpTicks;
        BrainAwake(t, i, tick);
        // The chase starts in the same tick the alert runs out.
        Engage(ctx, t, bodies, health, dungeon, i, x, y);
    }

    /// What an aggroed monster does each tick: its attack script when it has
    /// one, otherwise its plain brain.
    private static void Engage(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, IDungeonView dungeon, int i, int x, int y)
    {
        if (t.Sp[i].Script is not null)
            EngageScripted(ctx, t, bodies, health, dungeon, i, x, y);
        else
            EngageBrain(ctx, t, bodies, health, dungeon, i, x, y);
    }

    /// Straight-line step toward a point, capped at the given step per tick.
    /// Returns false when already inside that reach, leaving intent untouched.
    private static bool MoveToward(BrainTable t, int i, int x, int y, int gx, int gy, int speed)
    {
        long dx = gx - x, dy = gy - y;
        // The squared distance is compared with the squared step, so no square root is needed for
        // the early out.
        if (dx * dx + dy * dy <= (long)speed * speed) return false;
        // Encounter monsters (-2) move straight at the full step. All others slow down as they
        // arrive and aim their path.
        if (t.Camp[i] != -2)
        {
            int full = speed;
            long rem = EntityColumns.ISqrt(dx * dx + dy * dy);
            var profile = Steering.Of(t.Sp[i]);
            speed = Steering.Arrive(full, rem, in profile);
            t.Paths.Aim(i, dx, dy);
        }
        EntityColumns.ScaleTo((int)dx, (int)dy, speed, out int vx, out int vy);
        // The wish is stored as short, so every speed has to fit in a short.
        t.WantVx[i] = (short)vx; t.WantVy[i] = (short)vy;
        return true;
    }

    /// Nearest living player within the radius; equidistant goes to the lower
    /// slot.
    private static EntityId NearestPlayer(IBodyView bodies, ICellView cells, IHealthView health, long tick, int cell, int x, int y, int aggroRadiusMm, SafeArea safe,
        IDungeonView dungeon = null, int quietRoom = -1)
    {
        // -2 stills every room, so nothing is found at all.
        if (quietRoom == -2) return EntityId.None;
        var kinds = bodies.Kind;
        var posX = bodies.X;
        var posY = bodies.Y;
        // Squared, plus one so a player right on the radius still counts.
        long radius2 = (long)aggroRadiusMm * aggroRadiusMm + 1;
        int best = -1;
        foreach (int p in CellGrid.NearPlayers(cells, cell))
        {
            if (p >= kinds.Length || kinds[p] != BodyKind.Player || health.IsDown(p, tick))
                continue; // pebbles and the downed are not targets
            long dx = posX[p] - x, dy = posY[p] - y;
            long d = dx * dx + dy * dy;
            // The safe and quiet-room lookups run only for players already inside the radius.
            if (d <= radius2 && safe.Contains(posX[p], posY[p]))
                continue; // a player standing in safety cannot aggro a camp
            // dungeon is dereferenced only when quietRoom >= 0, so callers that pass a room have
            // to pass a dungeon too.
            if (d <= radius2 && quietRoom >= 0 && dungeon.Data.RoomOf(posX[p], posY[p]) == quietRoom)
                continue; // a player in the quiet room rouses nothing
            // After the first pick, radius2 shrinks to that exact distance, so a later player at
            // the same distance wins only with a lower slot. Before any pick, best is -1, so d ==
            // r²+1 never qualifies.
            if (d < radius2 || (d == radius2 && p < best))
            {
                radius2 = d;
                best = p;
            }
        }
        return best < 0 ? EntityId.None : bodies.EntityAt(best);
    }

    /// Put one monster on Alert against a player, facing it.
    private static void Notice(BrainTable t, IBodyView bodies, int i, int x, int y, EntityId target, long tick)
    {
        int ti = (int)target.Index;
        // The monster is retargeted before its state changes. The wish is zeroed below, so it
        // stands still while alerted.
        t.Retarget(i, target);
        t.StateCol[i] = MonsterState.Alert;
        t.StateUntil[i] = tick + t.Sp[i].AlertTicks;
        t.Heading[i] = Lunge.HeadingOf(bodies.X[ti] - x, bodies.Y[ti] - y);
        t.WantVx[i] = 0;
        t.WantVy[i] = 0;
    }

    /// The fight's reactions: a landed blow keeps a fighting monster from
    /// giving up, the reaction passes run, and a player's hit on an idle
    /// monster rouses it and its pack.
    private void Aggro(SystemContext ctx)
    {
        var t = ctx.Write<BrainTable>();
        var bodies = ctx.Read<IBodyView>();
        var landed = ctx.Messages<MonsterLandedMessage>();
        for (int l = 0; l < landed.Count; l++)
        {
            var who = landed[l].Entity;
            if (!t.Has(who))
                continue;
            int i = (int)who.Index;
            // A landed blow pushes the give-up deadline back only while the monster is fighting.
            if (t.StateCol[i] is MonsterState.Chase or MonsterState.WindUp or MonsterState.Recover)
                t.GiveUpAt[i] = ctx.Tick + t.Sp[i].GiveUpTicks;
        }

        // These reaction passes run before the hit-rouse loop below.
        TrashReactions(ctx, t);
        RuneReactions(ctx, t);
        TauntReactions(ctx, t, bodies);
        GuardOpenings(ctx, t);
        ChannelReactions(ctx, t);
        PoiseReactions(ctx, t, bodies);
        GroupScaling(ctx, t, bodies);
        FightBlows(ctx, t, bodies);

        var hits = ctx.Messages<HurtMessage>();
        for (int h = 0; h < hits.Count; h++)
        {
            var hit = hits[h];
            if (!t.Has(hit.Entity))
                continue;
            int i = (int)hit.Entity.Index;
            // Hits rouse only Idle monsters outside encounters and authored rooms.
            if (t.StateCol[i] != MonsterState.Idle || t.Camp[i] == -2)
                continue;
            var attacker = hit.Payload.Attacker;
            int ai = (int)attacker.Index;
            if (ai >= bodies.SlotCount || bodies.Generation[ai] != attacker.Generation
                || bodies.Kind[ai] != BodyKind.Player)
                continue; // only a living player's hit rouses a monster
            Notice(t, bodies, i, bodies.X[i], bodies.Y[i], attacker, ctx.Tick);
            t.TargetHitAt[i] = ctx.Tick;
            CallPack(t, bodies, i, attacker, ctx.Tick);
        }
    }

    /// A monster's death: its brain stops; a free spawn books its own respawn
    /// timer, and a camp, once every member is down, books its repopulation.
    private void Deaths(SystemContext ctx)
    {
        var t = ctx.Write<BrainTable>();
        var deaths = ctx.Messages<DiedMessage>();
        foreach (var d in deaths)
        {
            if (d.Payload.Kind != BodyKind.Monster || !t.Has(d.Entity))
                continue; // only this table's monsters
            int i = (int)d.Entity.Index;
            if (t.StateCol[i] == MonsterState.Dead)
                continue; // a second hit landed inside the death tick itself
            t.StateCol[i] = MonsterState.Dead;
            t.Paths.Drop(d.Entity);
            t.Target[i] = EntityId.None;
            t.WantVx[i] = 0;
            t.WantVy[i] = 0;
            t.ActionCol[i] = 0;
            t.LobCol[i] = 0;
            t.ClearSpacing(i);

            // Camp codes: -2 encounter or authored, -4 held pool, -3 encounter death, any other
            // negative a free spawn, and 0 or above a camp index.
            int brain = t.Camp[i];
            if (brain == -2)
                continue; // encounter or authored mob: the room's own dress, no respawn
            if (brain == -4)
                continue; // a held pool comes back by hold order, not by timer
            if (brain == -3)
            {
                EncounterDeath(t, i, d.Entity);
                continue;
            }
            if (brain < 0)
            {
                ctx.ScheduleTimer(ctx.Tick + t.Sp[i].RespawnTicks,
                    d.Entity, (byte)BrainTimer.Respawn);
                continue; // free spawn: its own respawn timer
            }
            // Once the whole camp is down, its repopulation clock starts, with
            // a later deadline.
            bool anyAlive = false;
            // The dying monster is already marked Dead, so the last member to die is the one that
            // starts the clock.
            var members = t.CampMembers(brain); // scratch
            for (int m = 0; m < members.Length && !anyAlive; m++)
                anyAlive = t.StateCol[members[m]] != MonsterState.Dead;
            if (anyAlive)
                continue;
            // Repopulation is due 6000 ticks after the last death, with its deadline 3000 ticks
            // after that.
            t.CampDue[brain] = ctx.Tick + 6000;
            t.CampDeadline[brain] = t.CampDue[brain] + 3000;
        }
    }

    /// Whether a player stands near the home of any camp member.
    private static bool PlayerNearCamp(BrainTable t, IBodyView bodies, ICellView cells, int camp)
    {
        var kinds = bodies.Kind;
        var members = t.CampMembers(camp); // scratch: read now, before the next brain call
        for (int m = 0; m < members.Length; m++)
        {
            int i = members[m];
            int hx = t.HomeX[i], hy = t.HomeY[i];
            foreach (int p in CellGrid.NearPlayers(cells, WorldUnits.CellOf(hx, hy)))
            {
                // Unlike NearestPlayer, this check also counts downed players.
                if (p >= kinds.Length || kinds[p] != BodyKind.Player) continue;
                long dx = bodies.X[p] - hx, dy = bodies.Y[p] - hy;
                if (dx * dx + dy * dy <= 144_000_000L) return true; // twelve metres, squared
            }
        }
        return false;
    }

    /// Validate-first atomicity for a whole pool: count, species and the site
    /// all verify before the first create lands.
    private CommandResult ValidateHoldPool(CommandReadContext ctx, SpawnHoldPoolCommand c)
    {
        if (!Species.Loaded) return CommandResult.Reject("monsters.no-species");
        if (Species.Find(c.Species) is null) return CommandResult.Reject("monsters.unknown-species");
        // A pool holds 1 to 6 members.
        if (c.Count is < 1 or > 6)
            return CommandResult.Reject("monsters.bad-count");
        // Site 0 is rejected, no dungeon may be up, and the site must not already own a pool.
        if (c.Site == 0 || ctx.View<IDungeonView>().Active
            || !_t.HoldPool(c.Site, out _).IsNone)
            return CommandResult.Reject("monsters.bad-camp");
        // The body and health adds are checked before anything is created, so a failure leaves no
        // partial pool.
        var body = ctx.Check(new AddBodyCommand(EntityId.None, BodyKind.Monster, c.X, c.Y));
        return body.Ok ? ctx.Check(new AddHealthCommand(EntityId.None, 100)) : body;
    }

    private void ExecuteHoldPool(CommandContext ctx, SpawnHoldPoolCommand c)
    {
        var def = Species.Find(c.Species);
        var zone = ctx.View<IZoneView>().Zone;
        var tun = ctx.View<ITuningView>().Tuning;
        for (int k = 0; k < c.Count; k++)
        {
            var id = ctx.Entities.Create();
            // Members stand in a column along y, spaced HoldSpacingMm apart and set HoldAsideMm
            // off the site in x.
            int x = c.X + HoldAsideMm, y = c.Y + HoldSpacingMm * k;
            zone.Collision.Resolve(ref x, ref y); // a solid spot pushes the point clear
            _t.Add(id, x, y, HoldLeashMm, def);
            int i = (int)id.Index;
            // -4 keeps Deaths from booking any respawn timer for these members.
            _t.SetCamp(i, -4);
            _t.SetLevel(i, 0, Rules);
            _t.SlotCol[i] = c.Site;
            _t.StateCol[i] = MonsterState.Dead; // out of the world until a hold order calls it
            ctx.Issue(new AddBodyCommand(id, BodyKind.Monster, x, y));
            ctx.Issue(new AddHealthCommand(id, _t.MaxHpOf(i, tun)));
        }
    }

    /// Hold orders for held pools: an attacker rouses the pool, no attacker
    /// takes it out of the world.
    private static void Defence(SystemContext ctx)
    {
        var orders = ctx.Messages<HoldOrderMessage>();
        // Returns before taking write access when there are no orders.
        if (orders.Count == 0) return;
        var t = ctx.Write<BrainTable>();
        var bodies = ctx.Read<IBodyView>();
        long tick = ctx.Tick;
        foreach (var order in orders)
        {
            var (pool, attacker) = order.Payload;
            var want = t.HoldPool(pool, out int count);
            if (want.IsNone) continue; // no such pool
            bool enter = !attacker.IsNone;
            if (enter && (attacker.Index >= bodies.SlotCount
                || bodies.Kind[(int)attacker.Index] != BodyKind.Player))
                continue; // not a player: the order is ignored
            // With an attacker and a count above 0, only settled or returning members turn. With a
            // count of 0, every member is reset home and roused.
            bool guard = enter && count > 0;
            for (int k = 0; k < t.MonsterTotal; k++)
            {
                int i = t.Monsters[k];
                if (t.Camp[i] != -4 || t.SlotCol[i] != pool) continue;
                if (guard)
                {
                    // Settled (or returning) members turn on the attacker; one
                    // mid-attack keeps its act.
                    if (t.StateCol[i] is MonsterState.Idle or MonsterState.Return)
                        Notice(t, bodies, i, bodies.X[i], bodies.Y[i], attacker, tick);
                    continue;
                }
                if (enter)
                {
                    t.StateUntil[i] = tick;
                    t.ActionCol[i] = 0;
                    t.LobCol[i] = 0;
                    ctx.Send(new EntityId((uint)i, t.Gen[i]),
                        new RespawnedMessage(t.HomeX[i], t.HomeY[i])); // resync the body home
                    // Home coordinates are used because the body's position hasn't moved to home
                    // yet this tick.
                    Notice(t, bodies, i, t.HomeX[i], t.HomeY[i], attacker, tick);
                    continue;
                }
                // No attacker: out of the world on the spot.
                if (t.StateCol[i] == MonsterState.Dead) continue;
                t.StateCol[i] = MonsterState.Dead;
                t.Target[i] = EntityId.None;
                t.WantVx[i] = 0;
                t.WantVy[i] = 0;
                t.Speed[i] = 0;
                t.ClearSpacing(i);
            }
        }
    }

    /// A hurt wild monster's fight counts each player who hits it, and its
    /// fighting camp-mates join the count. A member back Idle, returning or
    /// dead has its fight ended.
    private void GroupScaling(SystemContext ctx, BrainTable t, IBodyView bodies)
    {
        // Without wild-group rules, fights are neither counted nor ended.
        if (Rules.WildGroup.Length == 0) return; // no wild-group rules: nothing to scale
        var hits = ctx.Messages<HurtMessage>();
        for (int h = 0; h < hits.Count; h++) JoinFight(t, bodies, hits[h].Entity, hits[h].Payload.Attacker);
        var blocks = ctx.Messages<GuardedBlowMessage>();
        // A blow the monster guarded still counts the player in.
        for (int f = 0; f < blocks.Count; f++) JoinFight(t, bodies, blocks[f].Entity, blocks[f].Payload.Player);
        for (int i = 0; i < t.MonsterTotal; i++)
        {
            int m = t.Monsters[i];
            if (t.GroupSize[m] == 0) continue;
            var s = t.StateCol[m];
            if (s is MonsterState.Idle or MonsterState.Return or MonsterState.Dead)
                EndFight(t, m);
        }
    }

    /// A player's hit on a grouping monster counts that player into its fight,
    /// and into the fights of its camp-mates already fighting.
    private void JoinFight(BrainTable t, IBodyView bodies,
        EntityId monster, EntityId player)
    {
        if (!t.Has(monster) || !IsPlayer(bodies, player)) return;
        int i = (int)monster.Index;
        if (!Groups(t, i)) return;
        JoinGroup(t, i, player);
        int brain = t.Camp[i];
        // Free spawns and encounter monsters have no camp-mates to join.
        if (brain < 0) return;
        var seats = t.CampMembers(brain);
        for (int s = 0; s < seats.Length; s++)
            if (seats[s] != i && InFight(t.StateCol[seats[s]]))
                JoinGroup(t, seats[s], player);
    }

    private void JoinGroup(BrainTable t, int i, EntityId player)
    {
        // Scaling is applied only when t.JoinGroup returns true.
        if (t.JoinGroup(i, player)) ApplyGroup(t, i, Rules.WildGroupFor(t.GroupSize[i]));
    }

    private static void EndFight(BrainTable t, int i)
    {
        t.ClearGroup(i);
        ApplyGroup(t, i, PartyScale.None);
    }

    /// Sets the health and damage scale of an encounter's monsters: health
    /// 25% to 500%, damage 25% to 300%, only while a dungeon is up.
    private static CommandResult ValidateCopyScale(CommandReadContext ctx, SetCopyScaleCommand c)
    {
        // Values are per mille, with 1000 meaning 100%.
        if (c.HealthPerMille is < 250 or > 5000
            || c.DamagePerMille is < 250 or > 3000) // x3 damage at most
            return CommandResult.Reject("monsters.bad-count");
        return ctx.View<IDungeonView>().Active
            ? CommandResult.Accept : CommandResult.Reject("dungeon.none");
    }

    private void ExecuteCopyScale(CommandContext ctx, SetCopyScaleCommand c)
    {
        var row = new PartyScale(c.HealthPerMille, c.DamagePerMille, 0);
        for (int i = 0; i < _t.MonsterTotal; i++)
        {
            int m = _t.Monsters[i];
            // Only encounter monsters (-3) take the encounter scale.
            if (_t.Camp[m] == -3) ApplyGroup(_t, m, row);
        }
    }

    private static void ApplyGroup(BrainTable t, int i, PartyScale row)
    {
        // Max health is flagged for recompute only when the health scale changes. A damage-only
        // change leaves it untouched.
        if (t.PartyHpCol[i] != row.HealthPerMille) t.GroupMaxHpDue[i] = true;
        t.SetParty(i, row.HealthPerMille, row.DamagePerMille);
    }
}
