using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Scripted brains: the engaged tick of a boss script, the scenes its moves wait on, the
/// charge run and the room's wind-ups, the boss's token claims, the arena it fights over, and the
/// brains that keep off fire.</summary>
internal sealed partial class MonstersModule : IModule
{
    /// <summary>The timers the brain schedules on its monsters.</summary>
    private enum BrainTimer : byte
    {
        Respawn = 0,
    }

    /// <summary>Sends the slots cleared since the last pass.</summary>
    private static void ExecuteCleared(SystemContext ctx) => TellClearedSlots(ctx, ctx.Write<BrainTable>());

    /// <summary>Records where every wind-up lands, after the hold has had its say.</summary>
    private static void ExecuteLands(SystemContext ctx) => ctx.Write<BrainTable>().KeepLands(ctx.Entities, ctx.Tick);

    /// <summary>
    /// A scripted monster's engaged tick. A room boss fights its room from home. Any other script
    /// keeps its chase like a brain, enters its first phase on the first engaged tick, tries its
    /// moves in script order from where it stands, and otherwise closes on its target, or holds
    /// its ground facing it when the script roots it.
    /// </summary>
    private static void EngageScripted(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, int i, int x, int y)
    {
        if (IsRoomBoss(t.Sp[i]))
        {
            EngageRoom(ctx, t, bodies, health, dungeon, i);
            return;
        }
        if (!KeepChase(ctx, t, bodies, dungeon, i, x, y, out long dx, out long dy)) return;
        long tick = ctx.Tick;
        BossScript script = t.Sp[i].Script;
        byte toward = Lunge.HeadingOf((int)dx, (int)dy);
        BossFights.Row? row = t.Sp[i].Boss is null ? t.Bosses.Of(i) : t.Bosses.Add(i);
        if (row is not null && t.Sp[i].Boss is not null)
        {
            if (row.Phase == 0)
            {
                EnterPhase(t, row, i, 1, tick);
                ScriptPhaseClocks(t, row, i, tick);
                row.Cycle = 0;
            }
            else if (AdvancePhase(t, row, health, i, tick))
            {
                ScriptPhaseClocks(t, row, i, tick);
                if (script.PhaseMoveIndex >= 0)
                {
                    StartWindUp(t, i, x, y, toward, t.Sp[i].Move(script.PhaseMoveIndex), tick);
                    return;
                }
            }
            if (InTransition(t, row, i, tick)) return;
        }

        int target = (int)t.Target[i].Index;
        Span<int> one = stackalloc int[1];
        one[0] = target;
        var room = new RoomMove(one, target);
        long d2 = dx * dx + dy * dy;
        // Moves are tried in script order; the first that is ready and starts wins.
        for (int m = 0; m < script.Moves.Length; m++)
        {
            if (!ScriptReady(ctx, t, bodies, health, dungeon, row, i, x, y, m, d2)) continue;
            if (StartScripted(ctx, t, bodies, health, dungeon, i, x, y, m, toward, dx, dy, room)) return;
        }
        if (script.Rooted)
        {
            t.WantVx[i] = 0;
            t.WantVy[i] = 0;
            t.Heading[i] = MonsterAttacks.TurnToward(t.Heading[i], toward, TurnSteps(tick));
            return;
        }
        t.Paths.Aim(i, dx, dy);
        EntityColumns.ScaleTo((int)dx, (int)dy, t.Sp[i].ChaseSpeedMmPerTick, out int ox, out int oy);
        t.WantVx[i] = (short)ox;
        t.WantVy[i] = (short)oy;
    }

    /// <summary>The move's scene, its own conditions: the target within and beyond its ranges,
    /// enough players near, the boss's health below its line, the meter broken open, and enough
    /// of an arena role lit.</summary>
    private static bool SceneReady(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, BossFights.Row? row, int i, int x, int y, BossScriptMove step, long d2)
    {
        MonsterAttack move = t.Sp[i].Move(step.RoleIndex);
        if (!InReach(step, in move, d2)) return false;
        if (step.TargetBeyondMm > 0 && d2 < Range2(step.TargetBeyondMm)) return false;
        if (step.AtLeast > 0)
        {
            Span<int> near = stackalloc int[RoomMaxPlayers];
            if (NearPlayers(ctx, bodies, health, i, x, y, step.PlayersWithinMm, -1, near) < step.AtLeast) return false;
        }
        // Health below the line: at 40 percent, 399 of 1000 qualifies and 400 does not.
        if (step.HealthBelowPercent > 0 && health.Hp[i] * 100L >= (long)health.MaxHp[i] * step.HealthBelowPercent)
            return false;
        if (step.MeterOpen && (row is null || ctx.Tick >= row.OpenUntil)) return false;
        if (step.ArenaRole is { } role)
        {
            Span<int> points = stackalloc int[8];
            int n = ArenaObjects(t, dungeon, i, role, points);
            int lit = 0;
            for (int k = 0; k < n; k++) if (dungeon.PointOn(points[k])) lit++;
            if (lit < step.LitAtLeast) return false;
        }
        return true;
    }

    /// <summary>The boss's arena objects for a role: the dungeon points of the role's kind in the
    /// room the boss calls home, in point order, as many as fit.</summary>
    private static int ArenaObjects(BrainTable t, IDungeonView dungeon, int i, string role, Span<int> dest)
    {
        if (!dungeon.Active || t.Sp[i].Boss?.ArenaRole(role) is not { } arena) return 0;
        int room = dungeon.RoomOf(t.HomeX[i], t.HomeY[i]);
        var points = dungeon.Data.Points;
        int n = 0;
        for (int p = 0; p < points.Length && n < dest.Length; p++)
            if (points[p].Kind == arena.Kind && points[p].Room == room) dest[n++] = p;
        return n;
    }

    /// <summary>
    /// The charge: the wind-up tracks its target, then the boss runs along its heading, striking
    /// the lane it covers each tick, until it meets one of its room's pillars or the run's reach
    /// is spent. False for any action but the charge's.
    /// </summary>
    private static bool WindUpCharge(SystemContext ctx, BrainTable t, IBodyView bodies, int i, EntityId self)
    {
        BossScript bs = t.Sp[i].Script;
        MonsterAttack charge = t.Sp[i].Move(bs.Moves[bs.ChargeMove].RoleIndex);
        byte action = t.ActionCol[i];
        if (action != (byte)charge.Id && action != MonsterAttacks.ChargeRunAction) return false;
        long tick = ctx.Tick;
        int x = bodies.X[i], y = bodies.Y[i];
        int row = t.Sows.Row(self);
        if (action == (byte)charge.Id)
        {
            if (tick < t.StateUntil[i])
            {
                Track(t, bodies, i, in charge, tick, ctx.Read<ITuningView>().Tuning.CommitWindowMs);
                return true;
            }
            // The telegraph is out: the run starts where the boss stands.
            t.ActionCol[i] = MonsterAttacks.ChargeRunAction;
            t.FromX[i] = x;
            t.FromY[i] = y;
            t.StateUntil[i] = tick + MonsterAttacks.ChargeReachMm / MonsterAttacks.ChargeSpeedMmPerTick;
            t.Sows.RunPillar[row] = -1;
        }
        int pillar = PillarMet(ctx, t, i, x, y);
        if (pillar >= 0 || tick >= t.StateUntil[i])
        {
            t.Sows.RunPillar[row] = (sbyte)pillar;
            t.WantVx[i] = 0;
            t.WantVy[i] = 0;
            EndRun(t, i, row, tick);
            return true;
        }
        Lunge.Direction(t.Heading[i], out int hx, out int hy);
        int vx = hx * MonsterAttacks.ChargeSpeedMmPerTick / 10_000, vy = hy * MonsterAttacks.ChargeSpeedMmPerTick / 10_000;
        t.WantVx[i] = (short)vx;
        t.WantVy[i] = (short)vy;
        int damage = (int)IntMath.Max(1L, (long)t.Strike(i) * charge.DamagePercent / 100);
        Strike(ctx, self, in charge, new StrikeArea(StrikeShape.Lane, x, y, x + vx, y + vy, charge.RadiusMm), damage);
        return true;
    }

    /// <summary>The pillar of the boss's room that the boss stands against, as its index among the
    /// room's pillars, or -1.</summary>
    private static int PillarMet(SystemContext ctx, BrainTable t, int i, int x, int y)
    {
        var dungeon = ctx.Read<IDungeonView>();
        int room = RoomOfBoss(t, dungeon, i);
        if (room < 0) return -1;
        ZoneData zone = ctx.Read<IZoneView>().Zone;
        Span<int> pillars = stackalloc int[MonsterAttacks.MaxPillars];
        int n = MonsterAttacks.Pillars(zone, dungeon.Data.Rooms[room], pillars);
        int body = t.Sp[i].BodyRadiusMm;
        for (int k = 0; k < n; k++)
        {
            ZoneCollider c = zone.Colliders[pillars[k]];
            long dx = c.X - x, dy = c.Y - y, reach = (long)c.R + body + MonsterAttacks.ChargeStepMm;
            if (dx * dx + dy * dy <= reach * reach) return k;
        }
        return -1;
    }

    /// <summary>
    /// A room boss's wind-up: the script's own wind-ups first, then lanes track their marks until
    /// the commit. At the deadline the block lands: the douse puts out its lantern, the seeds and
    /// the burst fall on the room's players, anything else strikes its areas; then the boss
    /// recovers.
    /// </summary>
    private static void WindUpRoom(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, int i, EntityId self)
    {
        if (WindUpScripted(ctx, t, bodies, health, i, self)) return;
        long tick = ctx.Tick;
        if (t.Sp[i].MoveOf(t.ActionCol[i]) is not { } a)
        {
            t.StateCol[i] = MonsterState.Chase;
            return;
        }
        string? block = ScriptBlockOf(t, i, a.Id);
        if (tick < t.StateUntil[i])
        {
            if (block == BossScript.RootLanes)
                TrackLanes(t, bodies, i, in a, tick, ctx.Read<ITuningView>().Tuning.CommitWindowMs);
            return;
        }
        var l = new RoomLanding(a, t.Bosses.Add(i), (int)IntMath.Max(1L, (long)t.Strike(i) * a.DamagePercent / 100));
        Span<(int X, int Y, bool On)> fires = stackalloc (int X, int Y, bool On)[8];
        int nf = FireStates(t, dungeon, i, fires);
        Span<int> present = stackalloc int[RoomMaxPlayers];
        int n = IntMath.Min(PlayersInRoom(t, i, bodies, health, dungeon, RoomOfBoss(t, dungeon, i), tick, present), present.Length);
        switch (block)
        {
            case BossScript.RotSeeds:
                LandSeeds(ctx, t, bodies, i, self, in l, fires[..nf], present[..n]);
                break;
            case BossScript.Heartrot:
            case BossScript.Eruption:
                LandBurst(ctx, t, bodies, i, self, in l, fires[..nf], present[..n]);
                break;
            case BossScript.Douse:
            {
                LandAreas(ctx, t, i, self, in l, fires[..nf]);
                // LobCol holds the doused lantern's place in the fires, plus one.
                Span<int> lanterns = stackalloc int[8];
                int k = t.LobCol[i] - 1;
                if (k >= 0 && k < Fires(t, dungeon, i, lanterns))
                    ctx.Send(self, new ArenaObjectMessage(lanterns[k], ArenaOp.Douse));
                break;
            }
            default:
                LandAreas(ctx, t, i, self, in l, fires[..nf]);
                break;
        }
        RecoverFromAttack(t, i, tick + a.RecoverTicks);
    }

    /// <summary>A boss brain winding up takes the slots its swing needs on its target, pools full
    /// or not: a boss is never held back, but its swing still counts against the pool, so the
    /// others make room.</summary>
    private static void BossClaims(BrainTable t, IBodyView bodies, int i)
    {
        if (t.StateCol[i] != MonsterState.WindUp || Interrupted(t.ActionCol[i])) return;
        EntityId target = t.Target[i];
        if (!IsPlayer(bodies, target) || t.Sp[i].MoveOf(t.ActionCol[i]) is not { } attack) return;
        EntityId self = new((uint)i, t.Gen[i]);
        // A claim already standing for this swing is kept.
        if (t.Holds.TryGet(self, out TokenHold mine) && mine.Take != 0) return;
        Span<int> held = stackalloc int[(int)TokenClass.Light + 1];
        t.HeldOn(target, held);
        AttackTokens.TryTake(attack.Token, attack.TokenCost, t.AggressionOf(i), held, true, out byte take);
        if (take == 0) return;
        HoldTokens(t, self, target, take, t.ActionCol[i], t.StateUntil[i]);
        t.TokenStats.Forced++;
    }

    /// <summary>A fire-fearing brain does not step into a lit fire's light: a wanted step that
    /// would end within it is turned straight away from that fire, at the same speed.</summary>
    private static void FearFire(BrainTable t, IDungeonView dungeon, int i, int x, int y)
    {
        if (!dungeon.Active || (t.WantVx[i] | t.WantVy[i]) == 0) return;
        var points = dungeon.Data.Points;
        long light = Surfaces.LightRadiusMm;
        int nx = x + t.WantVx[i], ny = y + t.WantVy[i];
        for (int p = 0; p < points.Length; p++)
        {
            if (points[p].Kind is not (DungeonPointKind.Lantern or DungeonPointKind.RestHearth or DungeonPointKind.Brazier)
                || !dungeon.PointOn(p)) continue;
            long dx = nx - points[p].X, dy = ny - points[p].Y;
            if (dx * dx + dy * dy > light * light) continue;
            int speed = (int)EntityColumns.ISqrt((long)t.WantVx[i] * t.WantVx[i] + (long)t.WantVy[i] * t.WantVy[i]);
            EntityColumns.ScaleTo(x - points[p].X, y - points[p].Y, speed, out int ox, out int oy);
            t.WantVx[i] = (short)ox;
            t.WantVy[i] = (short)oy;
            return;
        }
    }
}
