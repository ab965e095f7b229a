using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Monsters (BRAIN.md §5–§16): hate, chase and leash, move picks, and reactions to poise.</summary>
internal sealed partial class MonstersModule : IModule
{
    /// <summary>Pursuit (BRAIN §13.2).</summary>
    private static bool Groups(BrainTable t, int i)
    {
        int camp = t.Camp[i];
        if (camp == -3 || camp == -2)
        {
            return false;
        }

        var state = t.StateCol[i];
        return state != MonsterState.Return && state != MonsterState.Dead;
    }

    private static bool InFight(MonsterState state) =>
        state is MonsterState.Chase or MonsterState.WindUp or MonsterState.Recover or MonsterState.Alert;

    private static void SendGroupMaxHp(SystemContext ctx, BrainTable t, CombatTuning tuning)
    {
        for (int k = 0; k < t.MonsterTotal; k++)
        {
            int group = t.Monsters[k];
            if (!t.GroupMaxHpDue[group])
            {
                continue;
            }

            // The flag is cleared before the send, so a group shared by several monsters is sent
            // once per pass.
            t.GroupMaxHpDue[group] = false;
            var phrase = new MonsterMaxHpMessage(MaxHpNow(t, group, tuning));
            ctx.Send(new EntityId((uint)group, t.Gen[group]), ref phrase);
        }
    }

    /// <summary>Hate (BRAIN §13.26).</summary>
    private void Hold(SystemContext ctx)
    {
        var t = ctx.Write<BrainTable>();
        var rows = t.Hold;
        if (rows.Rows == 0)
        {
            return;
        }

        var bodies = ctx.Read<IBodyView>();
        var health = ctx.Read<IHealthView>();
        var tuning = ctx.Read<ITuningView>().Tuning;
        var dungeon = ctx.Read<IDungeonView>();
        long tick = ctx.Tick;

        IReadOnlyList<Envelope<GuardedBlowMessage>> guarded = ctx.Messages<GuardedBlowMessage>();
        for (int k = 0; k < guarded.Count; k++)
        {
            var env = guarded[k];
            if (!t.Has(env.Entity))
            {
                continue;
            }

            int mon = (int)env.Entity.Index;
            if (!t.UsesHold(mon) || !InCombat(t.StateCol[mon]))
            {
                continue;
            }

            var m = env.Payload;
            if (!IsPlayer(bodies, m.Player))
            {
                continue;
            }

            long gain = GuardedHold(ctx, tuning, in m);
            if (gain > 0)
            {
                // Gain is capped at 1,000,000,000 so the cast to int cannot overflow.
                rows.Add(t.HoldRowOf[mon], m.Player, gain > 1_000_000_000L ? 1_000_000_000 : (int)gain, tick, true);
            }
        }

        TauntHold(ctx, t, bodies, _talents?.Value);

        // HoldDecayTicks must be nonzero; it is the modulus here.
        bool decay = tick % tuning.HoldDecayTicks == 0;
        for (int r = 0; r < rows.Rows; r++)
        {
            int mon = rows.Monster[r];
            // A row whose monster no longer maps back to it is stale and is skipped.
            if (t.HoldRowOf[mon] != r || !t.UsesHold(mon))
            {
                continue;
            }

            var state = t.StateCol[mon];
            if (!InCombat(state))
            {
                rows.Clear(r);
                continue;
            }

            // Each row owns eight entry slots starting at r * 8.
            int start = r * 8;
            // Runs from the last entry down, the usual order when entries may be removed during
            // the walk.
            for (int v = start + rows.Count[r] - 1; v >= start; v--)
            {
                var owner = rows.Player[v];
                int o = (int)owner.Index;
                bool gone = !IsPlayer(bodies, owner) || health.IsDown(o, tick);

                // Leash (§13.15.2).
                if (!gone && !InLeash(t, dungeon, mon, bodies.X[o], bodies.Y[o]))
                {
                    gone = true;
                }

                if (!gone && decay && tick - rows.Last[v] >= tuning.HoldDecayTicks
                    && tuning.HoldDecayPercent > 0)
                {
                    // The decay takes at least 1 so small values still reach zero: value 50 at 10
                    // percent loses 5, value 5 at 10 percent loses 1.
                    int sub = rows.Value[v] * tuning.HoldDecayPercent / 100;
                    rows.Value[v] -= sub < 1 ? 1 : sub;
                    gone = rows.Value[v] <= 0;
                }

                if (gone)
                {
                    rows.RemoveAt(r, v);
                }
            }

            var target = t.Target[mon];

            // First sight (§13.26).
            if (state == MonsterState.Alert && tuning.HoldFirstSight > 0 && IsPlayer(bodies, target)
                && rows.Find(r, target) < 0)
            {
                // First sight is granted only while no entry exists for the target, so it is added
                // once per entry.
                rows.Add(r, target, tuning.HoldFirstSight, tick, false);
            }

            // Windup is the wire: it never switches.
            if (state == MonsterState.WindUp)
            {
                continue;
            }

            int top = rows.Top(r);
            if (top < 0 || rows.Player[top] == target)
            {
                continue;
            }

            int current = rows.Find(r, target);
            // A target with no entry counts as 0, so any positive top takes over.
            long held = current < 0 ? 0 : rows.Value[current];
            // Switch only when the top value beats the current target's by more than
            // HoldSwitchPercent: held 100 and percent 10 need a top above 110, and exactly 110
            // stays. The long math keeps the product from overflowing int.
            if ((long)rows.Value[top] * 100 <= held * (100L + tuning.HoldSwitchPercent))
            {
                continue;
            }

            // Adopt it.
            var next = rows.Player[top];
            t.Target[mon] = next;
            int np = (int)next.Index;
            // The heading turns to the new target at once, in the same tick.
            t.Heading[mon] = Lunge.HeadingOf(bodies.X[np] - bodies.X[mon], bodies.Y[np] - bodies.Y[mon]);
        }
    }

    /// <summary>The hate a guarded blow earns its guard; gear and the Stalwart talent raise it (ADR-093).</summary>
    private long GuardedHold(SystemContext ctx, CombatTuning tuning, in GuardedBlowMessage m)
    {
        // Blocked 40 at a per-mille of 500 earns 20; integer division truncates.
        long gain = m.Perfect
            ? (long)m.AttackDamage * tuning.HoldPerfectPerMille / 1000 + tuning.HoldPerfectFlat
            : (long)m.Blocked * tuning.HoldBlockedPerMille / 1000;
        if (HoldBonus(ctx, m.Player))
        {
            // A gear per-mille of 1500 turns 20 into 30.
            gain = gain * tuning.HoldGearPerMille / 1000;
        }

        return TalentPassives.More(gain, _talents?.Value?.Passive(m.Player, TalentEffect.Stalwart) ?? 0); // ADR-093
    }

    /// <summary>Whether a hate Row counts while its bearer holds it.</summary>
    private static bool InCombat(MonsterState s) =>
        s is MonsterState.Chase or MonsterState.WindUp or MonsterState.Recover or MonsterState.Alert;

    private static bool IsPlayer(IBodyView bodies, EntityId e)
    {
        int i = (int)e.Index;
        // Generation 0 never matches, and the index is checked against SlotCount before any array
        // is read.
        return e.Generation != 0 && i < bodies.SlotCount && bodies.Generation[i] == e.Generation
               && bodies.Kind[i] == BodyKind.Player;
    }

    /// <summary>Gear that earns the hate bonus: a Heavy weight class, or an off-hand with no weapon.</summary>
    private static bool HoldBonus(SystemContext ctx, EntityId player)
    {
        int slot = (int)player.Index;
        if (ctx.Read<IStatView>().At(slot, player.Generation).Weight == WeightClass.Heavy)
        {
            return true;
        }

        var loadout = ctx.Read<ILoadoutView>().At(slot, player.Generation);
        // Both parts must hold: no weapon, and a nonzero off-hand.
        return loadout.Weapon == default && loadout.OffHand != 0;
    }

    /// <summary>Keep the chase, boss or not; otherwise evade and head home (BossAggro.md §11.1).</summary>
    private static bool KeepChase(SystemContext ctx, BrainTable t, IBodyView bodies, IDungeonView dungeon, int i, int x, int y, out long dx, out long dy)
    {
        var zone = ctx.Read<IZoneView>().Zone;
        if (t.Sp[i].UsesHold)
        {
            if (KeepBossChase(ctx, t, bodies, dungeon, zone.Safe, i, x, y, out dx, out dy, out bool wait))
            {
                return true;
            }

            // A waiting boss neither evades nor walks home this tick.
            if (wait)
            {
                // The boss waits in place: its want zeroes.
                t.WantVx[i] = 0;
                t.WantVy[i] = 0;
                return false;
            }
        }
        else if (KeepFight(ctx, t, bodies, dungeon, zone.Safe, i, x, y, out dx, out dy))
        {
            return true;
        }

        // Every path that ends the chase other than a boss wait evades first, then steps home at
        // return speed.
        Evade(ctx, t, i); // §11.6
        MoveToward(t, i, x, y, t.HomeX[i], t.HomeY[i], t.Sp[i].ReturnSpeedMmPerTick);
        return false;
    }

    /// <summary>Keep the target while it is hitting, held or within the lose range, else retarget to the
    /// next fighter (BossAggro.md §11.3); out of tether or past the give-up tick the fight ends.</summary>
    private static bool KeepFight(SystemContext ctx, BrainTable t, IBodyView bodies, IDungeonView dungeon, SafeArea safe, int i, int x, int y, out long dx, out long dy)
    {
        dx = dy = 0;
        long tick = ctx.Tick;
        // The give-up tick and the tether are tested before the target, so neither a hit nor a
        // hold can extend the fight past them.
        if (tick >= t.GiveUpAt[i] || !InTether(t, dungeon, i, x, y))
        {
            return false;
        }

        var health = ctx.Read<IHealthView>();
        int p = (int)t.Target[i].Index;
        // The hitting flag lets a target be kept at any distance while it hits this monster or is
        // held by the group within the tether.
        if (!IsPlayer(bodies, t.Target[i])
            || !Keeps(t, bodies, health, safe, i, p, x, y, tick, t.HitByTarget(i, tick) || Holds(t, bodies, dungeon, i, p))) // BC1: the Guard hold counts as a hit
        {
            p = NextInFight(ctx, t, bodies, health, dungeon, safe, i, x, y); // BC1
            if (p < 0)
            {
                return false;
            }

            t.Retarget(i, bodies.EntityAt(p));
        }

        dx = bodies.X[p] - x;
        dy = bodies.Y[p] - y;
        return true;
    }

    private static bool Keeps(BrainTable t, IBodyView bodies, IHealthView health, SafeArea safe, int i, int p, int x, int y, long tick, bool hitting)
    {
        // A downed player or one in the safe area is never kept, even while hitting.
        if (health.IsDown(p, tick) || safe.Contains(bodies.X[p], bodies.Y[p]))
        {
            return false;
        }

        long loseMm = LoseMm(t, i);
        return hitting || IntGeometry.DistSq(x, y, bodies.X[p], bodies.Y[p]) <= loseMm * loseMm;
    }

    private static bool Holds(BrainTable t, IBodyView bodies, IDungeonView dungeon, int i, int p) =>
        t.GroupOf(i).Contains(bodies.EntityAt(p)) && InTether(t, dungeon, i, bodies.X[p], bodies.Y[p]);

    /// <summary>
    /// Camp -4 uses a fixed 30,000 mm; others use twice the aggro radius, so an aggro radius of
    /// 8,000 gives 16,000.
    /// </summary>
    private static long LoseMm(BrainTable t, int i) => t.Camp[i] == -4 ? 30_000L : 2L * t.Sp[i].AggroRadiusMm;

    /// <summary>The nearest group member still kept in BossAggro.md §11.3 range, else the nearest player in
    /// aggro range; a tie takes the lower index. Returns -1 for none.</summary>
    private static int NextInFight(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, SafeArea safe, int i, int x, int y)
    {
        long tick = ctx.Tick;
        int best = -1;
        long bestD = long.MaxValue;

        var group = t.GroupOf(i);
        for (int k = 0; k < group.Length; k++)
        {
            var entity = group[k];
            int p = (int)entity.Index;
            // The current target is excluded because it has just failed the keep test.
            if (entity == t.Target[i] || !IsPlayer(bodies, entity)
                || !Keeps(t, bodies, health, safe, i, p, x, y, tick, InTether(t, dungeon, i, bodies.X[p], bodies.Y[p])))
            {
                continue;
            }

            long d = IntGeometry.DistSq(x, y, bodies.X[p], bodies.Y[p]);
            if (d < bestD || (d == bestD && p < best))
            {
                best = p;
                bestD = d;
            }
        }

        if (best >= 0)
        {
            return best;
        }

        // No group member is kept: the nearest player in aggro range.
        var cells = ctx.Read<ICellView>();
        // A monster outside every cell finds no fallback player.
        int cell = cells.CellOfIndex(i);
        var entry = cell < 0
            ? EntityId.None
            : NearestPlayer(bodies, cells, health, tick, cell, x, y, t.Sp[i].AggroRadiusMm, safe, null);
        // Finding the current target again counts as none.
        return entry.IsNone || entry == t.Target[i] ? -1 : (int)entry.Index;
    }

    /// <summary>A player's hit on a fighting monster renews its give-up clock; a stranded monster
    /// turns on whoever hit it.</summary>
    private static void FightBlows(SystemContext ctx, BrainTable t, IBodyView bodies)
    {
        long tick = ctx.Tick;
        IReadOnlyList<Envelope<HurtMessage>> hurts = ctx.Messages<HurtMessage>();
        for (int k = 0; k < hurts.Count; k++)
        {
            var env = hurts[k];
            var attacker = env.Payload.Attacker;
            int i;
            // The assignment to i inside the condition runs only after t.Has passes, and every
            // later test reads it.
            if (!t.Has(env.Entity) || env.Payload.Dot || !IsPlayer(bodies, attacker)
                || !InFight(t.StateCol[i = (int)env.Entity.Index])
                || t.Sp[i].UsesHold
                || t.Camp[i] == -2)
            {
                continue;
            }

            // The target's own hit on a stranded monster is dropped whole: it neither stamps
            // TargetHitAt nor renews the give-up tick.
            if (attacker == t.Target[i])
            {
                if (t.Paths.Stranded(env.Entity))
                {
                    continue; // BC7: sealed off
                }
            }
            else if (t.Paths.Stranded(env.Entity))
            {
                t.Retarget(i, attacker);
            }

            // After a stranded retarget above, the attacker is now the target, so this hit also
            // stamps TargetHitAt.
            if (attacker == t.Target[i]) // BA460: only the target's hits buy tether patience
            {
                t.TargetHitAt[i] = tick;
            }

            // Any qualifying hit renews the give-up tick, whether or not it came from the target.
            t.GiveUpAt[i] = tick + t.Sp[i].GiveUpTicks; // a hit is a hit any time (§11.7)
        }
    }

    /// <summary>Give up the fight and return home; the leash resets.</summary>
    private static void Evade(SystemContext ctx, BrainTable t, int i)
    {
        t.StateCol[i] = MonsterState.Return;
        t.StateUntil[i] = ctx.Tick + t.Sp[i].ReturnGiveUpTicks;
        t.CalmForReset(i);
        var leash = new LeashResetMessage(0);
        // The leash reset goes to the monster's own entity.
        ctx.Send(new EntityId((uint)i, t.Gen[i]), ref leash);
    }

    /// <summary>One boss chase step (BossAggro.md §11.3): keep the target while it stands in the leash,
    /// else take the nearest player standing there; with none, wait while the give-up window narrows.
    /// Out of leash or past the give-up tick the boss retreats.</summary>
    private static bool KeepBossChase(SystemContext ctx, BrainTable t, IBodyView bodies, IDungeonView dungeon, SafeArea safe, int i, int x, int y, out long dx, out long dy, out bool wait)
    {
        dx = dy = 0;
        wait = false;
        long tick = ctx.Tick;
        if (tick >= t.GiveUpAt[i] || !InLeash(t, dungeon, i, x, y))
        {
            return false;
        }

        var health = ctx.Read<IHealthView>();
        var target = t.Target[i];
        int p = (int)target.Index;
        if (!IsPlayer(bodies, target) || !StandsInLeash(t, bodies, health, dungeon, safe, i, p, tick))
        {
            p = NearestInLeash(ctx, t, bodies, health, dungeon, i, x, y);
            // The target is written even when none is found, leaving it None while the boss waits.
            t.Target[i] = EntityOf(bodies, p);
            if (p < 0)
            {
                // With nobody in the leash, the remaining give-up window is cut to at most 150
                // ticks; it is only ever shortened here, never lengthened.
                if (t.GiveUpAt[i] > tick + 150)
                {
                    t.GiveUpAt[i] = tick + 150;
                }

                wait = true;
                return false;
            }

            // Only a boss that had no target gets a fresh give-up window; moving from one player
            // to the next keeps the old deadline.
            if (target.IsNone)
            {
                t.GiveUpAt[i] = tick + t.Sp[i].GiveUpTicks;
            }
        }

        dx = bodies.X[p] - x;
        dy = bodies.Y[p] - y;
        return true;
    }

    /// <summary>Within the leash radius of home, or in home's room.</summary>
    private static bool InLeash(BrainTable t, IDungeonView dungeon, int i, int x, int y) => AroundHome(t, dungeon, i, x, y, t.Leash[i]);

    /// <summary>Within the tether share of the leash radius of home, or in home's room.</summary>
    private static bool InTether(BrainTable t, IDungeonView dungeon, int i, int x, int y) =>
        AroundHome(t, dungeon, i, x, y, (long)t.Leash[i] * t.Sp[i].TetherPercent / 100L);

    /// <summary>The one bounds test: inside <paramref name="radiusMm"/>, OR in the room the spawn point
    /// stood in (§11.8).</summary>
    private static bool AroundHome(BrainTable t, IDungeonView dungeon, int i, int x, int y, long radiusMm)
    {
        if (IntGeometry.DistSq(x, y, t.HomeX[i], t.HomeY[i]) <= radiusMm * radiusMm)
        {
            return true;
        }

        int room = dungeon.RoomOf(t.HomeX[i], t.HomeY[i]);
        // A home outside every room is bounded by the radius alone.
        return room >= 0 && dungeon.RoomOf(x, y) == room;
    }

    /// <summary>A player still standing, inside the leash and outside the safe area.</summary>
    private static bool StandsInLeash(BrainTable t, IBodyView bodies, IHealthView health, IDungeonView dungeon, SafeArea safe, int i, int p, long tick) =>
        !health.IsDown(p, tick) && InLeash(t, dungeon, i, bodies.X[p], bodies.Y[p]) && !safe.Contains(bodies.X[p], bodies.Y[p]);

    /// <summary>The nearest player standing in the leash; ties take the lower index.</summary>
    private static int NearestInLeash(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, IDungeonView dungeon, int i, int x, int y)
    {
        var safe = ctx.Read<IZoneView>().Zone.Safe;
        var indices = bodies.PlayerIndices; // ascending: the tie rule is free
        int best = -1;
        long bestD = long.MaxValue;
        for (int k = 0; k < indices.Length; k++)
        {
            int p = indices[k];
            if (!StandsInLeash(t, bodies, health, dungeon, safe, i, p, ctx.Tick))
            {
                continue;
            }

            // The offsets are widened to long before squaring so they cannot overflow int.
            long ox = bodies.X[p] - x;
            long oy = bodies.Y[p] - y;
            long d = ox * ox + oy * oy;
            if (d < bestD || (d == bestD && p < best))
            {
                best = p;
                bestD = d;
            }
        }

        return best;
    }

    private static EntityId EntityOf(IBodyView bodies, int index) => index < 0 ? EntityId.None : bodies.EntityAt(index);

    /// <summary>The Charger's windup tell: three Embers behind its back (BrainD.md §3).</summary>
    private static void ShedEmbers(SystemContext ctx, BrainTable t, int i, EntityId self, AttackId shed)
    {
        for (int k = 0; k < 3; k++)
        {
            MonsterAttacks.Ember(t.FromX[i], t.FromY[i], t.Heading[i], k, out int ex, out int ey);
            var m = Hazards.Spawn(HazardKind.Embers, ex, ey, t.Strike(i), shed);
            ctx.Send(self, ref m);
        }
    }

    /// <summary>The tactical move pick (BrainD.md §5–§7, §11; ADR-083): under hold, the held pick while it
    /// stays eligible and no other move is forced; otherwise a fresh seeded draw. Returns <c>-1</c> for
    /// "nothing".</summary>
    private static int DecideMove(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, int i, int x, int y, long d2, byte want, long tick, int tokens)
    {
        var sp = t.Sp[i];
        var brain = sp.Brain;
        int held = t.Picked[i];
        if (tick < t.PickedUntil[i])
        {
            // A held "nothing" is returned until the hold ends, without any recheck.
            if (held == -1)
            {
                return held;
            }

            // The held pick is rechecked with sight assumed, so losing sight does not drop it.
            var heldView = ViewOf(ctx, t, bodies, health, i, x, y, d2, want, true, tokens);
            if (MovePick.Eligible(brain, sp, held, in heldView, true) && !OtherForced(brain, sp, held, in heldView))
            {
                return held;
            }
        }

        int target = (int)t.Target[i].Index; // bodies never repack: occupants stay where this tick found them
        bool inSight = !brain.NeedsSight || t.Paths.InSight(x, y, bodies.X[target], bodies.Y[target]);
        var view = ViewOf(ctx, t, bodies, health, i, x, y, d2, want, inSight, tokens);
        ulong seed = ctx.Rng.Draw(new EntityId((uint)i, t.Gen[i]), 0x8000_0100u);
        held = MovePick.Pick(brain, sp, in view, seed, out _);
        t.Picked[i] = (sbyte)held;
        // A "nothing" pick is held only 5 ticks before a fresh draw; a real pick is held
        // PickHoldTicks.
        t.PickedUntil[i] = tick + (held == -1 ? 5 : PickHoldTicks);
        return held;
    }

    /// <summary>The per-tick picture one decision reads: geometry, the standing tells and tokens.</summary>
    private static PickView ViewOf(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health,
        int i, int x, int y, long d2, byte want, bool inSight, int tokens)
    {
        var brain = t.Sp[i].Brain;
        bool blooms = ctx.Tick >= t.NextBloom[i];
        return new PickView(
            D2: d2,
            FacingGap: MonsterAttacks.HeadingGap(want, t.Heading[i]),
            InSight: inSight,
            History: t.History[i],
            ClockReady: blooms,
            AlliesHurt: blooms && brain.Blooms && BloomWanted(t, bodies, health, i),
            HealthPercent: health.MaxHp[i] > 0 ? (int)(health.Hp[i] * 100L / health.MaxHp[i]) : 100,
            Tokens: tokens,
            PlayersNear: brain.CrowdMm > 0 ? NearPlayers(ctx, bodies, health, i, x, y, brain.CrowdMm, -1, stackalloc int[5]) : 0);
    }

    /// <summary>Another roster slot's move outranks index order — forcing wins by role, not position.</summary>
    private static bool OtherForced(MonsterBrain brain, MonsterSpeciesDef sp, int k, in PickView view)
    {
        // When the held move is itself forced, no other slot outranks it.
        if (MovePick.Forced(brain.Moves[k], k, in view))
        {
            return false;
        }

        for (int j = 0; j < brain.Moves.Length; j++)
        {
            if (j != k && MovePick.Forced(brain.Moves[j], j, in view) && MovePick.Eligible(brain, sp, j, in view, true))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether a roster slot can start this tick: in reach and past its minimum, facing for a
    /// front move, within the wait range, a token move on screen, and in sight where it needs it.</summary>
    private static bool MoveStarts(BrainTable t, IBodyView bodies, int i, int k, int x, int y, long d2, byte want, long wait2)
    {
        var sp = t.Sp[i];
        var brain = sp.Brain;
        var move = brain.Moves[k];
        long reach = MovePick.ReachMm(sp, move);
        // && binds tighter than ||: a reach of 0 sets no upper bound, and a MinMm of 0 sets no
        // minimum.
        if (reach > 0 && d2 > reach * reach || move.MinMm > 0 && d2 < Range2(move.MinMm))
        {
            return false;
        }

        if (move.Front && MonsterAttacks.HeadingGap(want, t.Heading[i]) > 32)
        {
            return false;
        }

        // wait2 is a squared distance, like d2.
        if (d2 > wait2)
        {
            return false;
        }

        int target = (int)t.Target[i].Index;
        if (AttackTokens.Of(sp, move).Token != TokenClass.None
            && !AttackTokens.InView(x - bodies.X[target], y - bodies.Y[target])) // D1.1-14: a token can't start off-screen
        {
            return false;
        }

        return !move.Sight || t.Paths.InSight(x, y, bodies.X[target], bodies.Y[target]);
    }

    /// <summary>A started pick enters the move history and ends the hold.</summary>
    private static void PickStarted(BrainTable t, int i, int k)
    {
        t.History[i] = MoveHistory.Push(t.History[i], k);
        // Clearing the hold makes the next decision a fresh draw.
        t.Picked[i] = -1;
        t.PickedUntil[i] = 0;
    }

    /// <summary>The body's poise answers (BRAIN §16): hurts, perfect guards and direct poise messages.</summary>
    private static void PoiseReactions(SystemContext ctx, BrainTable t, IBodyView bodies)
    {
        long tick = ctx.Tick;
        int commitMs = ctx.Read<ITuningView>().Tuning.CommitWindowMs;
        IReadOnlyList<Envelope<HurtMessage>> hurts = ctx.Messages<HurtMessage>();
        for (int k = 0; k < hurts.Count; k++)
        {
            var b = hurts[k].Payload;
            if (b.Added)
            {
                continue; // An added pass of one swing takes no poise.
            }

            var monster = hurts[k].Entity;
            // A blow with no poise value of its own takes its damage as poise.
            long poiseTake = b.Poise > 0 ? b.Poise : b.Damage;
            // Only a direct hit from a present attacker can flinch; damage over time never does.
            TakePoise(t, bodies, new PoiseBlow(monster, poiseTake, !b.Attacker.IsNone && !b.Dot,
                b.Heavy, b.Counter, b.Attacker), tick, commitMs);
        }

        IReadOnlyList<Envelope<GuardedBlowMessage>> guarded = ctx.Messages<GuardedBlowMessage>();
        for (int k = 0; k < guarded.Count; k++)
        {
            if (guarded[k].Payload.Perfect)
            {
                // A perfect guard always takes a fixed 25 poise and never flinches the monster.
                TakePoise(t, bodies, new PoiseBlow(guarded[k].Entity, 25,
                    false, false, false, default), tick, commitMs);
            }
        }

        IReadOnlyList<Envelope<PoiseMessage>> direct = ctx.Messages<PoiseMessage>();
        for (int k = 0; k < direct.Count; k++)
        {
            // Direct poise counts as a Counter, so a committed windup gives it no protection.
            TakePoise(t, bodies, new PoiseBlow(direct[k].Entity, direct[k].Payload.Poise,
                false, false, true, default), tick, commitMs);
        }
    }

    private static void TakePoise(BrainTable t, IBodyView bodies, in PoiseBlow b, long tick, int commitMs)
    {
        if (!t.Has(b.Monster))
        {
            return; // Killed between send and receive: the message addresses a dead row.
        }

        int i = (int)b.Monster.Index;
        int max = t.PoiseMax(i);
        var state = t.StateCol[i];
        if (max <= 0 || state is MonsterState.Return or MonsterState.Dead || tick < t.PoiseCalmUntil[i])
        {
            return;
        }

        // A broken monster takes no further break (BA291).
        if (state == MonsterState.Recover && MonsterAttacks.IsBreak(t.ActionCol[i]))
        {
            return;
        }

        // Boss-script fixed phases hold.
        if (t.HoldsPhase(i, tick))
        {
            return;
        }

        // A quiet spell of 250 ticks since the last blow refills poise and resets the flinch run
        // before this blow is taken, so a blow after a long gap always starts from full poise.
        if (tick - t.PoiseBlowTick[i] >= 250)
        {
            t.PoiseCol[i] = max;
            t.FlinchRun[i] = 0;
        }

        var rank = t.Sp[i].Rank;
        bool committed = state == MonsterState.WindUp && MonsterAttacks.Committed(t.StateUntil[i], tick, commitMs);
        long take = WindUpTake(in b, state, rank, committed);
        // The blow tick is stamped even when the blow breaks the monster.
        t.PoiseBlowTick[i] = tick;
        long left = t.PoiseCol[i] - take;
        if (left <= 0)
        {
            if (rank >= MonsterRank.Boss)
            {
                // A boss holds its poise at one when the windup is committed or the blow neither
                // flinches nor counters.
                BossBreak(t, i, max, committed || (!b.Flinches && !b.Counter), tick);
            }
            else if (rank == MonsterRank.Elite && committed && !b.Counter)
            {
                // Poise stays at one, so the next blow reaches this branch again.
                t.PoiseCol[i] = 1; // A committed Elite takes no break from a non-Counter.
            }
            else
            {
                // Only a Mob hit by a Heavy blow is knocked; every other break is a plain stun.
                PoiseBreak(t, i, tick, rank == MonsterRank.Common && b.Heavy);
            }

            // A knocked monster faces whoever hit it.
            if (t.ActionCol[i] == (byte)AttackId.StunKnocked)
            {
                FaceHitter(t, bodies, i, b.Attacker);
            }
        }
        else
        {
            t.PoiseCol[i] = (int)left;
            // Bosses never flinch here; they only flinch through BossBreak.
            if (b.Flinches && rank < MonsterRank.Boss && Flinches(t, i, take, max, committed))
            {
                Flinch(t, i, tick);
            }
        }
    }

    /// <summary>A blow on an Elite or higher in windup doubles, unless the windup is committed and
    /// the blow is no Counter.</summary>
    private static long WindUpTake(in PoiseBlow b, MonsterState state, MonsterRank rank, bool committed) =>
        state == MonsterState.WindUp && rank >= MonsterRank.Elite && (!committed || b.Counter) ? b.Take * 2 : b.Take;

    /// <summary>A chase or uncommitted windup flinches from a large enough blow, up to a run cap.</summary>
    private static bool Flinches(BrainTable t, int i, long take, int max, bool committed) =>
        (t.StateCol[i] == MonsterState.Chase || (t.StateCol[i] == MonsterState.WindUp && !committed))
        && take * 100L >= (long)max * 20
        && t.FlinchRun[i] < 2;

    /// <summary>The flinch voice: a short recover, the series counted.</summary>
    private static void Flinch(BrainTable t, int i, long tick)
    {
        React(t, i, (byte)AttackId.StunFlinch, tick + 20);
        t.FlinchRun[i]++;
    }

    /// <summary>The break's voice: a plain stun, or a knock when <paramref name="knocked"/> (BRAIN §16.2).</summary>
    private static void PoiseBreak(BrainTable t, int i, long tick, bool knocked)
    {
        t.PoiseCol[i] = 0;
        React(t, i, knocked ? (byte)AttackId.StunKnocked : (byte)AttackId.StunRecover,
            tick + 100);
    }

    /// <summary>Aim the recover at whoever hit it; a despawned attacker keeps the old heading.</summary>
    private static void FaceHitter(BrainTable t, IBodyView bodies, int i, EntityId attacker)
    {
        int a = (int)attacker.Index;
        if (attacker.IsNone || a >= bodies.SlotCount || bodies.EntityAt(a) != attacker)
        {
            return;
        }

        int fx = bodies.X[a] - bodies.X[i], fy = bodies.Y[a] - bodies.Y[i];
        // A zero offset gives no direction, so the old heading stays.
        if (fx != 0 || fy != 0)
        {
            t.Heading[i] = Lunge.HeadingOf(fx, fy);
        }
    }

    /// <summary>A boss's break (BossAggro.md §7.2): in an unheld windup of a plain script move it
    /// flinches, refills its poise and calms for a while; otherwise its poise stays at one.</summary>
    private static void BossBreak(BrainTable t, int i, int max, bool holds, long tick)
    {
        if (t.StateCol[i] == MonsterState.WindUp && !holds && PlainScriptMove(t, i, (AttackId)t.ActionCol[i]))
        {
            React(t, i, (byte)AttackId.StunFlinch, tick + 20);
            t.PoiseCol[i] = max;
            // Poise is ignored until 170 ticks from now: the 20-tick flinch and then 150 more.
            t.PoiseCalmUntil[i] = tick + 20 + 150;
            return;
        }

        // Left at one, the next blow breaks again and comes back through this test.
        t.PoiseCol[i] = 1;
    }

    /// <summary>Whether the broken action is a plain script move: no phase move, no block
    /// (BossAggro.md §7.2).</summary>
    private static bool PlainScriptMove(BrainTable t, int i, AttackId action)
    {
        var sp = t.Sp[i];
        var script = sp.Script;
        if (script is null)
        {
            return false;
        }

        foreach (var move in script.Moves)
        {
            // The first roster match decides; without a script nothing counts as plain.
            if (sp.Move(move.RoleIndex).Id == action)
            {
                return move.Block is null && move.RoleIndex != script.PhaseMoveIndex;
            }
        }

        return false;
    }

    /// <summary>The generic reaction: recover in the given action until the given tick, standing still.</summary>
    private static void React(BrainTable t, int i, byte action, long until)
    {
        t.StateCol[i] = MonsterState.Recover;
        t.ActionCol[i] = action;
        t.StateUntil[i] = until;
        // A reaction also clears the lob and the wanted velocity, so the monster stands still.
        t.LobCol[i] = 0;
        t.WantVx[i] = 0;
        t.WantVy[i] = 0;
    }
}
