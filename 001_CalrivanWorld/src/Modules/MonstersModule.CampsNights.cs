using System;
using System.Linq;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Monster brains: noticing, pack and camp calls, windups and landed attacks, steering near home,
/// camp respawns, resets after a wipe and the night cycle. Every random draw is seeded per entity
/// and stream, so replay holds.
/// </summary>
internal sealed partial class MonstersModule : IModule
{
    private readonly BrainTable _t = new();

    public ModuleManifest Manifest { get; } = new(Id, 1, new[] { "bodies", "cells", "combat", "descent", "dungeon", "loadout", "stats", "tuning", "zone" });

    public MonsterSpecies Species { get; private set; } = MonsterSpecies.None;
    public StatRulesDef Rules { get; private set; } = StatRulesDef.Flat;

    /// <summary>
    /// Every point lies 4000 from the centre. 2828 × 2828 × 2 ≈ 16,000,000, which is 4000².
    /// </summary>
    private static readonly (int, int)[] AdminRing =
    {
        (4000, 0), (0, 4000), (-4000, 0), (0, -4000),
        (2828, 2828), (-2828, 2828), (-2828, -2828), (2828, -2828),
    };

    private static readonly int[] ScriptRowClocks = { 0, 1, 2, 4, 5 };

    private void WriteTable(SimWriter w) => _t.Write(w);
    private void ReadTable(ref SimReader r, int v) => _t.Read(ref r, v, Species);

    private readonly partial record struct PoiseBlow(EntityId Monster, long Take, bool Flinches, bool Heavy, bool Counter = false, EntityId Attacker = default);

    // ---- Encounters close when the room empties -----------------------------------------

    /// <summary>A member died: if its encounter slot has nothing live left, the slot is queued as
    /// cleared, together with who cleared it and the level it was on.</summary>
    private static void EncounterDeath(BrainTable t, int i, EntityId e)
    {
        uint slot = t.SlotCol[i];
        if (slot == 0) return;
        for (int j = 0; j < t.MonsterTotal; j++)
        {
            int q = t.Monsters[j];
            // The dying member itself is checked too. It must already be marked Dead, or it counts
            // as live and the slot is never queued. Only members whose Camp is -3 count.
            if (t.SlotCol[q] == slot && t.Camp[q] == -3 && t.StateCol[q] != MonsterState.Dead) return;
        }
        // The three lists stay the same length. TellClearedSlots pairs them by index.
        t.ClearedSlots.Add(slot); t.ClearedBy.Add(e); t.ClearedLevel.Add(t.LevelCol[i]);
    }

    private static void TellClearedSlots(SystemContext ctx, BrainTable t)
    {
        for (int i = 0; i < t.ClearedSlots.Count; i++)
        {
            var m = new EncounterClearedMessage(t.ClearedSlots[i]) { Level = t.ClearedLevel[i] };
            ctx.Send(t.ClearedBy[i], ref m);
        }
        // Clearing after sending reports each cleared slot only once.
        t.ClearedSlots.Clear(); t.ClearedBy.Clear(); t.ClearedLevel.Clear();
    }

    // ---- Named patrols call the pack ---------------------------------------------------

    /// <summary>A hunter with packmates in the same spawn slot noticed a player: every member of
    /// that slot still standing idle notices the same target. A pure function of brain state, so
    /// replay holds.</summary>
    private static void CallPack(BrainTable t, IBodyView bodies, int i, EntityId target, long tick)
    {
        uint slot = t.SlotCol[i];
        if (slot == 0) return;
        for (int j = 0; j < t.MonsterTotal; j++)
        {
            int m = t.Monsters[j];
            // The SlotCount guard keeps X and Y reads in range. The caller itself is skipped.
            if (m == i || t.SlotCol[m] != slot || t.StateCol[m] != MonsterState.Idle || m >= bodies.SlotCount) continue;
            Notice(t, bodies, m, bodies.X[m], bodies.Y[m], target, tick);
        }
    }

    // ---- Attacks start: pick the thing, time the turn, build the path -------------------

    private static long Range2(int mm) => (long)mm * mm;

    private static void WindUpTrash(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, int i, EntityId self)
    {
        // The scripted path takes over only when it reports handled. Otherwise the normal trash
        // logic runs.
        if (t.Sp[i].Script is not null && WindUpScripted(ctx, t, bodies, health, i, self)) return;
        long now = ctx.Tick;
        if (now < t.StateUntil[i])
        {
            int window = ctx.Read<ITuningView>().Tuning.CommitWindowMs;
            if (t.Beat[i] == 1) TrackSecondBeat(t, bodies, i, now, window);
            else if (t.Sp[i].MoveOf(t.ActionCol[i]) is { } live) Track(t, bodies, i, live, now, window);
            return;
        }
        var move = t.Sp[i].MoveOf(t.ActionCol[i]);
        // When no move exists for the stored action, the brain drops back to chase instead of
        // landing nothing.
        if (move is not { } m) { t.StateCol[i] = MonsterState.Chase; return; }
        LandBrainMove(ctx, t, bodies, health, i, self, m);
        LandedAttack(t, i);
        // A chained follow-up skips recovery. Only an unchained attack sets Recover.
        if (ChainFollowUp(ctx, t, bodies, i, m, now)) return;
        t.StateCol[i] = MonsterState.Recover;
        t.StateUntil[i] = now + m.RecoverTicks;
    }

    /// <summary>Unvaried telegraph: the attack's own windup ticks.</summary>
    private static void StartWindUp(BrainTable t, int i, int x, int y, byte heading, in MonsterAttack a, long tick) =>
        StartWindUp(t, i, x, y, heading, a, tick, a.TelegraphTicks);

    private static void StartWindUp(BrainTable t, int i, int x, int y, byte heading, in MonsterAttack a, long tick, int windUpTicks)
    {
        t.Heading[i] = heading;
        t.FromX[i] = x;
        t.FromY[i] = y;
        t.LobCol[i] = 0;
        t.ActionCol[i] = (byte)a.Id;
        t.Beat[i] = 0;
        t.StateCol[i] = MonsterState.WindUp;
        t.StateUntil[i] = tick + t.Telegraph(i, windUpTicks, tick);
        // Wanted velocity is zeroed, so the brain stands while telegraphing. Beat and LobCol
        // restart from 0 for the new attack.
        t.WantVx[i] = 0;
        t.WantVy[i] = 0;
    }

    // ---- Each brain picks its own heading --------------------------------------------

    private static int TurnSteps(long tick) => tick % 4 == 0 ? 2 : 1;

    // ---- After the think, and the bloom ------------------------------------------------

    /// <summary>After each think: a windup arms the give-up clock, fire-fearing brains steer off
    /// fire, walk-facing brains turn to their steer, and scripted chargers steer their charge.</summary>
    private static void AfterThink(BrainTable t, IDungeonView dungeon, int i, int x, int y, long tick)
    {
        t.ChillStep(i, tick);
        // Re-armed on every think spent in WindUp, so the give-up clock counts from the latest
        // windup think.
        if (t.StateCol[i] == MonsterState.WindUp) t.GiveUpAt[i] = tick + t.Sp[i].GiveUpTicks;
        if (t.Sp[i].Brain is { FearsFire: true }) FearFire(t, dungeon, i, x, y);
        // Idle or returning, a walk-facing brain looks where it steers.
        if (t.Sp[i].Brain is { FacesWalk: true } && t.StateCol[i] is MonsterState.Idle or MonsterState.Return
            && (t.WantVx[i] | t.WantVy[i]) != 0) t.Heading[i] = Lunge.HeadingOf(t.WantVx[i], t.WantVy[i]);
        // With no script, the lifted comparison is false and no charge runs.
        if (t.Sp[i].Script?.ChargeMove >= 0) ChargeAfterThink(t, i);
    }

    private static bool BloomWanted(BrainTable t, IBodyView bodies, IHealthView health, int i)
    {
        ReadOnlySpan<int> hp = health.Hp, max = health.MaxHp;
        for (int j = 0; j < t.MonsterTotal; j++)
        {
            int m = t.Monsters[j];
            if (t.StateCol[m] == MonsterState.Dead || m >= hp.Length || hp[m] <= 0 || m >= bodies.SlotCount) continue;
            long dx = bodies.X[m] - bodies.X[i], dy = bodies.Y[m] - bodies.Y[i];
            // Squared distance, so no square root is needed. 6000 mm is a 6 m radius.
            if (dx * dx + dy * dy > 6000L * 6000L) continue;
            // Compared in long to avoid overflow. At or below 70% counts: with max 1000, hp 700
            // qualifies and 701 does not. The caller itself is also checked.
            if (hp[m] * 100L <= max[m] * 70L) return true;
        }
        return false;
    }

    private static void Bloom(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, int i, int reach)
    {
        // Squared in long so large reaches cannot overflow int.
        long near2 = (long)reach * reach;
        ReadOnlySpan<int> hp = health.Hp;
        for (int j = 0; j < t.MonsterTotal; j++)
        {
            int m = t.Monsters[j];
            if (t.StateCol[m] == MonsterState.Dead || m >= hp.Length || hp[m] <= 0 || m >= bodies.SlotCount) continue;
            long dx = bodies.X[m] - bodies.X[i], dy = bodies.Y[m] - bodies.Y[i];
            if (dx * dx + dy * dy > near2) continue;
            // Brains that use hold get 5, and all others get 30. The caller heals itself too,
            // since it is in the list.
            var msg = new MonsterHealMessage(t.Sp[m].UsesHold ? 5 : 30);
            ctx.Send(new EntityId((uint)m, t.Gen[m]), ref msg);
        }
    }

    // ---- Trash reacts where guards do --------------------------------------------------

    private static void TrashReactions(SystemContext ctx, BrainTable t)
    {
        long tick = ctx.Tick;
        foreach (var g in ctx.Messages<GuardedBlowMessage>())
        {
            if (!g.Payload.Perfect || !t.Has(g.Entity)) continue;
            int i = (int)g.Entity.Index;
            t.PerfectGuarded(i, g.Payload.Player);
            // A perfect guard staggers a brain that staggers on guards.
            if (t.Sp[i].Brain is { GuardStaggers: true } && t.StateCol[i] != MonsterState.Dead)
            { t.StateCol[i] = MonsterState.Recover; t.ActionCol[i] = 8; t.StateUntil[i] = tick + 75; t.WantVx[i] = 0; t.WantVy[i] = 0; }
        }
        foreach (var h in ctx.Messages<HurtMessage>())
        {
            if (!t.Has(h.Entity) || h.Payload.Added) continue;
            int i = (int)h.Entity.Index;
            // A hit breaks a channelled windup into its recovery.
            if (t.StateCol[i] != MonsterState.WindUp || BrainMoveOf(t, i, (AttackId)t.ActionCol[i]) is not { Channel: true }) continue;
            t.StateCol[i] = MonsterState.Recover;
            t.StateUntil[i] = tick + t.Sp[i].Move(BrainMoveOf(t, i, (AttackId)t.ActionCol[i])!.Role).RecoverTicks;
        }
    }

    // ---- Between the moves: where the next windup wants to stand ------------------------

    private static void Wait(SystemContext ctx, BrainTable t, IBodyView bodies, int i, int x, int y, long dx, long dy, int circle)
    {
        MonsterBrain brain = t.Sp[i].Brain;
        if (brain.Walk == BrainWalk.Rooted) return;
        if (brain.StandInReach && InFrontReach(t.Sp[i], dx * dx + dy * dy)) return;   // already on the spot
        // Far from its own slot around the target's facing, the brain circles toward it;
        // close to it, it keeps a slow orbit.
        int face = (int)t.Target[i].Index;
        byte toThem = Lunge.HeadingOf((int)-dx, (int)-dy);
        int slot = MonsterAttacks.SlotSteps[i % MonsterAttacks.SlotSteps.Length];
        // Byte arithmetic wraps modulo 256, so a facing times 32 plus the slot offset always lands
        // on the heading ring.
        byte facingSlot = (byte)(bodies.Facing[face] * 32 + slot);
        // Signed byte gives the shortest turn between the two headings, in -128..127. For example,
        // facingSlot 250 and toThem 10 give 240 as a byte, which reads as -16.
        int diff = unchecked((sbyte)(byte)(facingSlot - toThem));
        if (Obririx.Sim.Kernel.IntMath.Abs(diff) > RoomMaxPlayers)
            Circle(ctx, t, i, x, y, dx, dy, circle, diff > 0 ? 1 : -1, 12);
        else Circle(ctx, t, i, x, y, dx, dy, circle, 0, 2);
        // Runs after Circle because it reshapes the velocity Circle just chose.
        KeepHomeSide(ctx, t, i, x, y);
    }

    /// <summary>If the heading just chosen would pull the brain past its home leash, bend it
    /// across the tether instead: the rest of it slides along the leash's side. Geometry from brain
    /// state only, so the turn is deterministic.</summary>
    private static void KeepHomeSide(SystemContext ctx, BrainTable t, int i, int x, int y)
    {
        if (InLeash(t, ctx.Read<IDungeonView>(), i, x, y)) return;
        long rx = x - t.HomeX[i], ry = y - t.HomeY[i];
        int vx = t.WantVx[i], vy = t.WantVy[i];
        long inLeash = (long)vx * rx + (long)vy * ry;
        // A positive dot product means moving away from home. It also guarantees rx and ry are not
        // both zero, so leash2 below is never zero.
        if (inLeash <= 0) return;   // not reaching past the tether
        long leash2 = rx * rx + ry * ry;
        int speed = (int)EntityColumns.ISqrt((long)vx * vx + (long)vy * vy);
        // Removes the outward part of the wanted velocity. For example, v = (100, 0) with r = (10,
        // 0) gives inLeash 1000 and leash2 100, so b = (0, 0).
        int bx = (int)(vx - inLeash * rx / leash2), by = (int)(vy - inLeash * ry / leash2);
        // When less than half the speed survives the projection, the brain slides along the
        // tangent instead. With the example above, it becomes (0, ±10) scaled back to speed 100.
        if (2 * EntityColumns.ISqrt((long)bx * bx + (long)by * by) < speed)
        {
            // Held right at the tether: slide ALONG it, orbiting home the same way every time.
            int orbit = OrbitSign(t, i);
            int tx = (int)(-orbit * ry), ty = (int)(orbit * rx);   // tangent to the circle
            bx = tx; by = ty;
        }
        // Restores the original speed, so bending the heading never slows the brain.
        EntityColumns.ScaleTo(bx, by, speed, out int wx, out int wy);
        t.WantVx[i] = (short)wx; t.WantVy[i] = (short)wy;
    }

    /// <summary>Steps sideways across the line to the target at half chase speed, changing side
    /// every 20 ticks. Brains that turn in place never sidestep.</summary>
    private static void Sidestep(BrainTable t, int i, long dx, long dy, long tick)
    {
        if (t.Sp[i].Brain.TurnsInPlace) return;
        long dist = EntityColumns.ISqrt(dx * dx + dy * dy);
        if (dist == 0) return;
        // Half of chase speed. For example, 80 mm per tick becomes 40.
        long speed = t.Sp[i].ChaseSpeedMmPerTick * 50 / 100;
        // Adding the index staggers neighbours. For example, i = 3 at tick 40 gives (3 + 2) & 1 =
        // 1, so sign -1. At tick 60 it flips to +1.
        int sign = (((i + tick / 20) & 1) == 0 ? 1 : -1);
        // (dy, -dx) is perpendicular to the line to the target, scaled to speed / dist. The dist
        // check above prevents division by zero.
        t.WantVx[i] = (short)(sign * dy * speed / dist);
        t.WantVy[i] = (short)(-sign * dx * speed / dist);
    }

    /// <summary>A camp member with a target pulls the camp's idle members onto the same target.
    /// A pure function of brain state, so replay holds.</summary>
    private static void RouseCamp(BrainTable t, IBodyView bodies, int i, long tick)
    {
        int camp = t.Camp[i];
        EntityId target = t.Target[i];
        // A negative camp means the brain belongs to no camp.
        if (camp < 0 || target.IsNone) return;
        ReadOnlySpan<int> members = t.CampMembers(camp);
        for (int j = 0; j < members.Length; j++)
        {
            int m = members[j];
            // The SlotCount guard keeps X and Y reads in range. Only Idle members are pulled in,
            // so busy ones keep their own target.
            if (m == i || t.StateCol[m] != MonsterState.Idle || m >= bodies.SlotCount) continue;
            Notice(t, bodies, m, bodies.X[m], bodies.Y[m], target, tick);
        }
    }

    // ---- Nights ------------------------------------------------------------------------

    /// <summary>The enemy's strike this beat: its level's, scaled by the night row on a night variant.</summary>
    private static int StrikeOf(BrainTable t, int i)
    {
        int baked = t.Strike(i);
        // Bit 0 of NightBits marks the night variant. Without it, or without a night row, the
        // baked value stands.
        if ((t.NightBits[i] & 1) == 0 || t.Sp[i].Night is not { } n) return baked;
        // Per-mille scaling in long, floored at 1. For example, 40 at 750 gives 30, and 1 at 500
        // gives 0, which becomes 1.
        return (int)IntMath.Max(1, (long)baked * n.DamagePerMille / 1000);
    }

    /// <summary>The enemy's max health now: its level's, scaled by the night row on a night variant.</summary>
    private static int MaxHpNow(BrainTable t, int i, CombatTuning tuning)
    {
        int baked = t.MaxHpOf(i, tuning);
        if ((t.NightBits[i] & 1) == 0 || t.Sp[i].Night is not { } n) return baked;
        // Same scaling as StrikeOf. For example, 2000 at 1500 per mille gives 3000.
        return (int)IntMath.Max(1, (long)baked * n.HealthPerMille / 1000);
    }

    /// <summary>The open world's passes: due camp respawns, the night pass, then group max health.</summary>
    private static void OpenWorldPasses(SystemContext ctx, BrainTable t, IBodyView bodies, ICellView cells, long tick)
    {
        // Respawns run first because they zero CampDue. A night-only member revived by the night
        // pass needs its camp's CampDue at 0. Group max health is sent last, after the night pass
        // may have flipped night bits.
        RespawnDueCamps(ctx, t, bodies, cells, tick);
        NightPass(ctx, t, bodies, cells, tick);
        SendGroupMaxHp(ctx, t, ctx.Read<ITuningView>().Tuning);
    }

    /// <summary>A camp whose respawn time has come brings its dead members back home, unless a
    /// player is near and its deadline has not passed. Night-only members are left out.</summary>
    private static void RespawnDueCamps(SystemContext ctx, BrainTable t, IBodyView bodies, ICellView cells, long tick)
    {
        for (int c = 0; c < t.CampTotal; c++)
        {
            // A CampDue of 0 means no respawn is pending.
            if (t.CampDue[c] == 0 || tick < t.CampDue[c]) continue;
            // A player nearby holds the respawn back until the deadline.
            if (tick < t.CampDeadline[c] && PlayerNearCamp(t, bodies, cells, c)) continue;
            // Cleared before reviving, so the respawn fires once.
            t.CampDue[c] = 0;
            ReadOnlySpan<int> members = t.CampMembers(c);
            for (int k = 0; k < members.Length; k++)
            {
                int mi = members[k];
                if (t.StateCol[mi] != MonsterState.Dead || t.NightOnly(mi)) continue;   // night-only ones answer to the night
                t.StateCol[mi] = MonsterState.Idle; t.StateUntil[mi] = tick;
                var r = new RespawnedMessage(t.HomeX[mi], t.HomeY[mi]);
                ctx.Send(new EntityId((uint)mi, t.Gen[mi]), ref r);
            }
        }
    }

    /// <summary>Every 25 ticks outside a dungeon: decides day or night, flips the night-variant bit
    /// of idle or dead open-world monsters with a night row and resends their max health, then puts
    /// night-only members away by day and brings them back at night, unless a player is near their home.</summary>
    private static void NightPass(SystemContext ctx, BrainTable t, IBodyView bodies, ICellView cells, long tick)
    {
        // Runs only on ticks divisible by 25. For example, ticks 0, 25 and 50 run it, and tick 26
        // does not.
        if (tick % 25 != 0 || ctx.Read<IDungeonView>().Active) return;       // the dungeon stays the night it found
        CombatTuning tuning = ctx.Read<ITuningView>().Tuning;
        // A forced mode overrides the tuning clock.
        bool night = t.Force switch { NightMode.Day => false, NightMode.Night => true, _ => tuning.NightAt(tick) };
        // The wanted list is rebuilt before members are touched this pass.
        WantNightMembers(t, night);
        for (int k = 0; k < t.MonsterTotal; k++)
        {
            int i = t.Monsters[k];
            if (t.Sp[i].Night is null || t.Camp[i] is (-3 or -2)) continue;
            MonsterState state = t.StateCol[i];
            bool flagged = (t.NightBits[i] & 1) != 0;
            // Only idle or dead monsters flip, so a monster mid-fight keeps its current strength
            // until it idles or dies.
            if (flagged != night && state is MonsterState.Idle or MonsterState.Dead)
            {
                // XOR toggles bit 0 only. Bit 1, set on extra night members, is left alone.
                t.NightBits[i] ^= 1;
                var mx = new MonsterMaxHpMessage(MaxHpNow(t, i, tuning));
                ctx.Send(new EntityId((uint)i, t.Gen[i]), ref mx);
            }
            // A player within 12 m of home freezes a night-only member as it is, both by day and
            // by night.
            if (!t.NightOnly(i) || PlayerNearHome(t, bodies, cells, i)) continue;
            EntityId entity = new((uint)i, t.Gen[i]);
            if (!night && state == MonsterState.Idle)
            { t.StateCol[i] = MonsterState.Dead; t.Target[i] = EntityId.None; t.WantVx[i] = t.WantVy[i] = 0; t.Speed[i] = 0; t.ClearSpacing(i); }
            else if (night && state == MonsterState.Dead && t.Camp[i] >= 0 && t.CampDue[t.Camp[i]] == 0)
            {
                t.StateCol[i] = MonsterState.Idle; t.StateUntil[i] = tick; t.ActionCol[i] = 0; t.LobCol[i] = 0;
                var r = new RespawnedMessage(t.HomeX[i], t.HomeY[i]);
                ctx.Send(entity, ref r);
            }
        }
    }

    /// <summary>True when any player stands within 12 m of this hunter's home.</summary>
    private static bool PlayerNearHome(BrainTable t, IBodyView bodies, ICellView cells, int i)
    {
        int hx = t.HomeX[i], hy = t.HomeY[i];
        ReadOnlySpan<BodyKind> kinds = bodies.Kind;
        // Cell lookup gives candidates. The exact 12 m check follows.
        foreach (int p in CellGrid.NearPlayers(cells, WorldUnits.CellOf(hx, hy)))
        {
            // Skips indices outside the kind column and bodies that are not players.
            if (p >= kinds.Length || kinds[p] != BodyKind.Player) continue;
            long dx = bodies.X[p] - hx, dy = bodies.Y[p] - hy;
            if (dx * dx + dy * dy <= 12000L * 12000L) return true;
        }
        return false;
    }

    // ---- Groups' extra members: wanted by night, held back by day ----------------------

    /// <summary>Checks a night-members command: the camp must exist, not have its night members
    /// yet and belong to a species with extra night members, and a body and health must be addable.</summary>
    private Obririx.Sim.Kernel.CommandResult ValidateNightMembers(Obririx.Sim.Kernel.CommandReadContext ctx, SpawnNightMembersCommand c)
    {
        // CampNightMade set means this camp already has its night members, so a second command is
        // rejected.
        if (c.Camp < 0 || c.Camp >= _t.CampTotal || _t.CampNightMade[c.Camp] != 0) return Obririx.Sim.Kernel.CommandResult.Reject("monsters.bad-camp");
        ReadOnlySpan<int> members = _t.CampMembers(c.Camp);
        if (members.Length == 0 || _t.Sp[members[0]].Night is not { Extra: > 0 }) return Obririx.Sim.Kernel.CommandResult.Reject("monsters.bad-camp");
        int first = members[0];
        var vote = ctx.Check(new AddBodyCommand(Obririx.Sim.Kernel.EntityId.None, BodyKind.Monster, _t.HomeX[first], _t.HomeY[first]));
        // The body check runs first. Its failure is returned before health is checked.
        return vote.Ok ? ctx.Check(new AddHealthCommand(Obririx.Sim.Kernel.EntityId.None, 100)) : vote;
    }

    /// <summary>Posts the evening's members beside their camp, on the leader's own terms and
    /// their own spacing, all dead until the night says come.</summary>
    private void ExecuteNightMembers(Obririx.Sim.Kernel.CommandContext ctx, SpawnNightMembersCommand c)
    {
        // Marked first, so neither WantNightMembers nor validation asks for this camp again.
        _t.CampNightMade[c.Camp] = 1;
        // Copied, so members added below do not change the leaders cycled through.
        int[] members = _t.CampMembers(c.Camp).ToArray();
        MonsterSpeciesDef def = _t.Sp[members[0]];
        int leaderLevel = _t.LevelCol[members[0]];
        // Health is the first member's max at its level, without night scaling.
        int hp = _t.MaxHpOf(members[0], ctx.View<ITuningView>().Tuning);
        ZoneCollision col = ctx.View<IZoneView>().Zone.Collision;
        for (int k = 0; k < def.Night.Extra; k++)
        {
            // Leaders are taken round-robin over the existing members.
            int leader = members[k % members.Length];
            EntityId entity = ctx.Entities.Create();
            // Each extra member stands one more spacing east of its leader's home. For example, k
            // = 0 is one spacing away and k = 2 is three.
            int x = _t.HomeX[leader] + HoldSpacingMm * (k + 1), y = _t.HomeY[leader];
            col.Resolve(ref x, ref y);   // never in a wall
            _t.Add(entity, x, y, _t.Leash[leader], def);
            int i = (int)entity.Index;
            _t.SetCamp(i, c.Camp);
            _t.SetLevel(i, leaderLevel, Rules);
            // Dead until the night pass brings it back.
            _t.StateCol[i] = MonsterState.Dead;
            // Bit 1 set and bit 0 clear: a night-only member that is not yet the night variant.
            _t.NightBits[i] = 2;
            ctx.Issue(new AddBodyCommand(entity, BodyKind.Monster, x, y));
            ctx.Issue(new AddHealthCommand(entity, hp));
        }
    }

    /// <summary>What the night wants spawned, fixed before the pass acts, so a body that arrives
    /// this very tick already knows.</summary>
    private static void WantNightMembers(BrainTable t, bool night)
    {
        t.NightWanted.Clear();
        // By day the list stays empty.
        if (!night) return;
        for (int c = 0; c < t.CampTotal; c++)
        {
            if (t.CampNightMade[c] != 0) continue;
            ReadOnlySpan<int> members = t.CampMembers(c);
            if (members.Length > 0 && t.Sp[members[0]].Night is { Extra: > 0 }) t.NightWanted.Add(c);
        }
    }

    // ---- Per-individual variety: controlled randomness, pinned by the replay contract ----

    /// <summary>The windup a call actually spends: the declared rhythm, then the seeded draws. A
    /// string roll under its chance adds the string's slow ticks and reports it.</summary>
    private static int VariedWindUp(SystemContext ctx, BrainTable t, int i, int role, int telegraph, bool big, out bool slow)
    {
        slow = false;
        var rhythm = t.Sp[i].WindUp;
        // With no rhythm, the declared telegraph is used unchanged and slow stays false.
        if (rhythm is null) return telegraph;
        var entity = new EntityId((uint)i, t.Gen[i]);
        int drawn = rhythm.Jittered(telegraph, big, ctx.Rng.Draw(entity, JitterStream));
        if (rhythm.StringOf(role) is not { } s
            || ctx.Rng.Below(entity, StringStream, 100) >= (uint)s.ChancePercent) return drawn;
        slow = true;
        return drawn + s.SlowTicks;
    }

    /// <summary>Finds the rhythm's string whose move is this attack and draws how many ticks after
    /// it the fast beat comes. False when the rhythm has no such string.</summary>
    private static bool FastBeat(SystemContext ctx, BrainTable t, int i, in MonsterAttack attack, out WindUpString fast, out int afterTicks)
    {
        fast = default;
        afterTicks = 0;
        var rhythm = t.Sp[i].WindUp;
        if (rhythm is null) return false;
        // The first string whose move matches wins.
        for (int s = 0; s < rhythm.Strings.Count; s++)
        {
            if (t.Sp[i].Move(rhythm.Strings[s].Role).Id != attack.Id) continue;
            fast = rhythm.Strings[s];
            afterTicks = rhythm.FastAfter(fast, ctx.Rng.Draw(new EntityId((uint)i, t.Gen[i]), FastStream));
            return true;
        }
        return false;
    }

    /// <summary>StartWindUp with the call's jittered, stringed telegraph filled in.</summary>
    private static void StartVaried(SystemContext ctx, BrainTable t, int i, int x, int y, byte heading, int role, in MonsterAttack move)
    {
        int windUp = VariedWindUp(ctx, t, i, role, move.TelegraphTicks, move.Big, out bool slow);
        StartWindUp(t, i, x, y, heading, move, ctx.Tick, windUp);
        // Must come after StartWindUp, which resets Beat to 0.
        if (slow) t.Beat[i] = 2;
    }

    private void ResetAfterWipe(SystemContext ctx)
    {
        long wipe = ctx.Read<IHealthView>().LastWipeTick;
        // LastWipeTick of 0 means no wipe was recorded. Matching tick - 1 makes the reset run only
        // on the tick after the wipe.
        if (wipe == 0 || wipe != ctx.Tick - 1) return;   // reset once, not every tick of the wipe
        BrainTable t = ctx.Write<BrainTable>();
        for (int i = 0; i < t.MonsterTotal; i++)
        {
            int m = t.Monsters[i];
            // Dead monsters stay dead. Camp respawns bring them back.
            if (t.StateCol[m] == MonsterState.Dead) continue;
            t.StateCol[m] = MonsterState.Idle;
            t.StateUntil[m] = ctx.Tick;
            t.Target[m] = EntityId.None;
            t.ActionCol[m] = 0;
            t.LobCol[m] = 0;
            t.NextBloom[m] = 0;
            t.Speed[m] = 0;
            t.ClearSpacing(m);
            var r = new RespawnedMessage(t.HomeX[m], t.HomeY[m]);
            ctx.Send(new EntityId((uint)m, t.Gen[m]), ref r);
        }
        ResetChargesAfterWipe(t);
    }
}
