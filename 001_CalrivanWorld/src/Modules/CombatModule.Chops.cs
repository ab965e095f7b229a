using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// Presses that swing: the attack, the staff's charged release, and the chops they pend, which
/// land on their own tick as a melee arc or fly as a staff bolt.
internal sealed partial class CombatModule : IModule
{
    private void ExecuteAttack(CommandContext ctx, AttackCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        var tuning = ctx.View<ITuningView>().Tuning;
        bodies.TryGetPlayer(c.Player, out var attacker);
        int i = (int)attacker.Index;
        var act = _t.Actions(i, ctx.Tick);
        int hit = PlayerActions.StartAttack(ref act, ctx.Tick, c.Aim);
        long ms = Rewind.StateMs(ctx.Tick);
        long judged = Rewind.JudgedMs(tuning, ms, c.ViewMs, bodies.LagBoundMs[i], _t.AttackFloor[i]);
        _t.AttackFloor[i] = judged;
        act.SwingAim = Targeted(ctx, attacker, act.SwingAim, c.Target, TargetReachMm(in act, hit), judged);
        _t.SetActions(i, act);
        if (Bashed(ctx, c, attacker, hit, ms, judged)) return;
        BrandIgnites(ctx, attacker, bodies.X[i], bodies.Y[i], PlayerMotion.SwingFacing(bodies.Motion(i), act.SwingAim));
        if (act.Moveset is { } moveset)
            StartChop(ctx, attacker, c.Player, moveset, hit, ms, judged, judged, act.SwingAim);
        else
            StartSword(ctx, attacker, c.Player, hit, 0, ms, judged, judged, act.SwingAim);
    }

    /// <summary>The staff's draw let go: the level it reached swings its charged move, the top
    /// level paid in focus. The combo swing the draw was held on is answered by the release.</summary>
    private bool ReleasedCharge(CommandContext ctx, ReleaseCommand c, EntityId attacker, ActionState act)
    {
        if (!StaffCharge.Charging(in act)) return false;
        int i = (int)attacker.Index;
        int focus = _t.Focus?.Value.StateOf(attacker).Focus ?? 0;
        int level = StaffCharge.Release(ref act, ctx.Tick, focus, CastAim.Toward(c.AimX, c.AimY));
        _t.SetActions(i, act);
        // Level 0 still consumes the release; the held swing then lands as it was.
        if (level == 0) return true;
        _t.RemoveChopOf(attacker);
        if (level == StaffCharge.Levels) ctx.Issue(new ChargeFocusCommand(attacker, StaffCharge.Level3FocusCost));
        var bodies = ctx.View<IBodyView>();
        var tuning = ctx.View<ITuningView>().Tuning;
        long ms = Rewind.StateMs(ctx.Tick);
        long judged = Rewind.JudgedMs(tuning, ms, c.ViewMs, bodies.LagBoundMs[i], _t.AttackFloor[i]);
        _t.AttackFloor[i] = judged;
        int hit = MovesetDef.ChargedHit + level - 1;
        act.SwingAim = Targeted(ctx, attacker, act.SwingAim, c.Target, TargetReachMm(in act, hit), judged);
        _t.SetActions(i, act);
        StartChop(ctx, attacker, c.Player, act.Moveset, hit, ms, judged, judged, act.SwingAim);
        return true;
    }

    /// <summary>How far a hit reaches for its aim: the moveset's move, else the sword's heavy lane
    /// or its swing.</summary>
    private static int TargetReachMm(in ActionState act, int hit) =>
        PlayerActions.MoveOf(in act, hit, out var move) ? move.ReachMm
        : hit == SwordHeavy.Hit ? SwordHeavy.Lane.ReachMm
        : WorldUnits.AttackReachMm;

    /// <summary>A moveset swing lands at the end of its move's wind-up.</summary>
    private void StartChop(CommandContext ctx, EntityId attacker, int player, MovesetDef moveset, int hit,
        long now, long judged, long counterJudged, CastAim aim)
    {
        var actor = ctx.View<IBodyView>().Motion((int)attacker.Index);
        PlayerMotion.SwingDirection(in actor, aim, out int dx, out int dy);
        PlayerActions.MoveOf(moveset, hit, out var move);
        Pend(ctx, new PendingChop
        {
            AimX = dx, AimY = dy,
            Attacker = attacker, Player = player,
            Code = (byte)moveset.Code,
            Hit = (byte)hit,
            Level = (byte)(hit >= MovesetDef.ChargedHit ? hit - MovesetDef.ChargedHit + 1 : 0),
            DueTick = ctx.Tick + move.WindUpTicks,
        }, now, judged, counterJudged);
    }

    /// <summary>Lands every chop that has come due. A chop whose attacker is gone lands nothing;
    /// one held under a staff draw waits for the release.</summary>
    private static void LandChops(SystemContext ctx)
    {
        var t = ctx.Write<HealthTable>();
        if (t.ChopCount == 0) return;
        var bodies = ctx.Read<IBodyView>();
        var cells = ctx.Read<ICellView>();
        var tuning = ctx.Read<ITuningView>().Tuning;
        long now = Rewind.StateMs(ctx.Tick);
        int keep = 0;
        for (int n = 0; n < t.ChopCount; n++)
        {
            PendingChop c = t.Chops[n];
            if (!t.Has(c.Attacker)) continue;
            if (c.DueTick > ctx.Tick || HeldCharge(t, in c, ctx.Tick))
            {
                t.Chops[keep++] = c;
                continue;
            }
            if (c.Code == 0) SwordLanded(ctx, t, bodies, cells, tuning, in c, now);
            else Chopped(ctx, t, bodies, cells, tuning, in c, now);
        }
        t.ChopCount = keep;
    }

    /// <summary>A moveset chop lands: a bolt move flies as a staff bolt, any other sweeps its arc
    /// over the monsters where they stood at the judged moment.</summary>
    private static void Chopped(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells,
        CombatTuning tuning, in PendingChop c, long now)
    {
        var moveset = t.MovesetsByCode[c.Code];
        if (!PlayerActions.MoveOf(moveset, c.Hit, out var move)) return;
        int ai = (int)c.Attacker.Index;
        int ax = bodies.X[ai], ay = bodies.Y[ai];
        int damage = t.Scaled(move.Damage, c.Attacker, ItemSlot.MainHand, ctx.Read<ILoadoutView>(), ctx.Read<IStatView>(), ctx.Tick);
        var type = move.Attuned ? t.Attunes.Element(c.Attacker, ctx.Tick, move.DamageType) : move.DamageType;
        var attack = AttackCodes.For(ctx.Defs).Of(move.Attack);
        if (move.BoltMm > 0)
        {
            Launch(ctx, t, bodies, tuning, new Arrow
            {
                Kind = ProjectileKind.StaffBolt,
                Attack = attack,
                Shooter = c.Attacker,
                X = ax,
                Y = ay,
                LeftMm = move.ReachMm,
                RadiusMm = move.BoltMm,
                Damage = damage,
                RewindMs = c.RewindMs,
                CounterRewindMs = c.CounterRewindMs,
                Imbue = c.Imbue,
                Bolt = new BoltLoad { Code = c.Code, Hit = c.Hit, Type = type },
            }, c.AimX, c.AimY, move.BoltSpeedMps, c.Player, now);
            return;
        }

        var l = new ChopLanding
        {
            Ctx = ctx, T = t, Bodies = bodies, Tuning = tuning, Stats = ctx.Read<IStatView>(),
            C = c, Move = move, Now = now, Damage = damage, Type = type, Attack = attack,
            Fire = type == DamageType.Fire || ctx.Read<IDungeonView>().CarriesBrand(c.Attacker),
            Imbue = c.Imbue, Ax = ax, Ay = ay,
            Struck = stackalloc int[ChopLanding.MaxStruck],
            ReactedAs = stackalloc int[ChopLanding.MaxStruck],
        };
        var strike = new MeleeStrike(move, ax, ay, c.AimX, c.AimY);
        var sweep = moveset!.SweepOf(in move);
        long judgedMs = now - c.RewindMs;
        int entered = 0, reached = 0;
        bool countered = false;
        foreach (int i in CellGrid.Near(cells, CellGrid.CellOf(cells, ai, ax, ay)))
        {
            if (!LiveMonster(t, bodies.Kind, i)) continue;
            if (strike.Reaches(bodies.X[i], bodies.Y[i])) reached++;
            if (!Swept(bodies, i, judgedMs, now, sweep, in strike, out int mx, out int my)) continue;
            entered++;
            // The && keeps Counterspell from running unless the move counters.
            bool counter = move.Counter.Counters && Counterspell(ctx, t, tuning, in move, in c, bodies.EntityAt(i), now);
            countered |= counter;
            ChopHit(ref l, i, mx, my, counter, ReactionOn(in l, i));
        }
        ChainReactions(ref l, cells, l.Count);
        PayFocus(ctx, in move, c.Attacker, 0, entered, countered, l.ReactionFocus);
        t.Journal.Add(new AttackJudgedEvent(c.Player, now, judgedMs, entered, reached) { ComboHit = c.Hit, Attack = attack });
    }

    /// <summary>A staff bolt meets a monster: the move it carries lands there as a chop, splashes
    /// round the struck point when it splashes, and its reactions chain on.</summary>
    private static void StaffBoltHit(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells,
        CombatTuning tuning, ref Arrow b, int i, long now)
    {
        if (!PlayerActions.MoveOf(t.MovesetsByCode[b.Bolt.Code], b.Bolt.Hit, out var move)) return;
        var c = new PendingChop
        {
            Attacker = b.Shooter, Player = ShooterPlayer(bodies, b.Shooter),
            Code = b.Bolt.Code, Hit = b.Bolt.Hit,
            RewindMs = b.RewindMs, CounterRewindMs = b.CounterRewindMs, Imbue = b.Imbue,
        };
        var l = new ChopLanding
        {
            Ctx = ctx, T = t, Bodies = bodies, Tuning = tuning, Stats = ctx.Read<IStatView>(),
            C = c, Move = move, Now = now, Damage = b.Damage, Type = b.Bolt.Type, Attack = b.Attack,
            Fire = b.Burning || b.Bolt.Type == DamageType.Fire,
            Imbue = b.Imbue, Ax = b.X - b.Vx, Ay = b.Y - b.Vy,
            Struck = stackalloc int[ChopLanding.MaxStruck],
            ReactedAs = stackalloc int[ChopLanding.MaxStruck],
            PaidReactions = b.Bolt.PaidReactions,
        };
        long judgedMs = now - b.RewindMs;
        bodies.PositionAt(i, judgedMs, out int mx, out int my);
        bool countered = StaffBoltOn(ref l, i, mx, my);
        if (move.SplashMm > 0)
        {
            foreach (int j in CellGrid.Near(cells, WorldUnits.CellOf(mx, my)))
            {
                if (j == i || !LiveMonster(t, bodies.Kind, j)) continue;
                bodies.PositionAt(j, judgedMs, out int jx, out int jy);
                if (MovesetDef.InSplash(in move, mx, my, jx, jy)) ChopHit(ref l, j, jx, jy, false, ReactionOn(in l, j));
            }
        }
        int direct = l.Count;
        ChainReactions(ref l, cells, direct);
        // A bolt's counter pays its focus once, however many it strikes.
        PayFocus(ctx, in move, b.Shooter, b.Bolt.Hits, l.Count, countered && !b.Bolt.Countered, l.ReactionFocus);
        b.Bolt.Hits += l.Count;
        b.Bolt.Countered |= countered;
        b.Bolt.PaidReactions = l.PaidReactions;
    }
}
