using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// Combat is a kernel module: its damage messages route through the kernel
/// dispatcher, and its participants resolve ids via the body view (IBodyView).
internal sealed partial class CombatModule : IModule
{
    const int TargetConeCosPerMille = 866;
    const int ArrowColliderSlackMm = 300;
    const int ArrowProbeMm = 250;
    /// <summary>
    /// No slot index is negative, so this matches no monster.
    /// </summary>
    const int NonePierced = -1;

    public const string Id = "combat";

    /// The widest aim a cast command carries; parse rejects anything beyond this
    /// so a wild x/y can't overflow when the bolt is scaled.
    public const int MaxAimMm = 1_000_000;

    public const int ArrowSpawnMm = 400;

    static void Strikes(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells, CombatTuning tuning, long now)
    {
        long tick = ctx.Tick;
        int n = 0;
        for (int i = 0; i < t.Live.Count; i++)
        {
            LiveStrike live = t.Live[i];
            // A strike whose monster is gone or at zero health or below is not copied forward, so
            // it drops out without StrikeEnded.
            if (!t.Has(live.Monster) || !(t.HpCol[(int)live.Monster.Index] > 0))
            {
                continue;
            }

            StrikeTick(ctx, t, bodies, cells, tuning, live, now);
            if (live.LastTick > tick)
            {
                // Compacts Live in place; RemoveRange then trims the tail past n.
                t.Live[n++] = live;
            }
            else
            {
                StrikeEnded(ctx, t, bodies, live, now);
            }
        }

        t.Live.RemoveRange(n, t.Live.Count - n);
        // New strikes are ticked after the live list, so a strike arriving this tick is judged
        // once, not twice.
        IReadOnlyList<Envelope<MonsterStrikeMessage>> fresh = ctx.Messages<MonsterStrikeMessage>();
        for (int i = 0; i < fresh.Count; i++)
        {
            Envelope<MonsterStrikeMessage> envelope = fresh[i];
            MonsterStrikeMessage strike = envelope.Payload;
            // A strike lasting one tick, or one whose monster has an answered counter, is judged
            // once and ended at once. Otherwise it lives ActiveTicks - 1 more ticks at 20 ms each.
            // Example: ActiveTicks 4 gives LastTick tick+3 and EndMs now+60.
            int lifetime = strike.ActiveTicks > 1 && !t.Counters.AnyAnswered(envelope.Entity, now) ? strike.ActiveTicks - 1 : 0;
            // The shared OneTick instance is reused only because a one-tick strike ends in this
            // same call and is never stored in Live.
            LiveStrike live = lifetime > 0 ? new() : t.OneTick;
            live.Reset(envelope.Entity, in strike, now, tick + lifetime, now + lifetime * 20L);
            StrikeTick(ctx, t, bodies, cells, tuning, live, now);
            if (lifetime > 0)
            {
                t.Live.Add(live);
            }
            else
            {
                StrikeEnded(ctx, t, bodies, live, now);
            }
        }
    }

    static void StrikeTick(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells, CombatTuning tuning, LiveStrike live, long now)
    {
        MonsterStrikeMessage strike = live.Strike;
        // Frame index since landing at 20 ms per tick: 60 ms after LandMs reads frame 3.
        LiveArea area = StrikeWindow.At(in strike, (int)((now - live.LandMs) / 20L));
        ReadOnlySpan<BodyKind> kind = bodies.Kind;
        long jtick = ctx.Tick;
        foreach (int i in CellGrid.Near(cells, WorldUnits.CellOf(strike.X0 + (strike.X1 - strike.X0) / 2, strike.Y0 + (strike.Y1 - strike.Y0) / 2)))
        {
            if (i >= kind.Length || kind[i] != BodyKind.Player || i >= t.Slots || t.Gen[i] == 0)
            {
                continue;
            }

            if (t.IsDown(i, jtick) || t.HpCol[i] <= 0 || t.Revive.InGrace(i, jtick))
            {
                continue;
            }

            if (!area.Covers(bodies.X[i], bodies.Y[i]))
            {
                continue;
            }

            EntityId defender = bodies.EntityAt(i);
            if (live.Done.Contains(defender))
            {
                continue;
            }

            int playerSlot = bodies.PlayerAt(i);
            // A dodge journals once per defender and is not added to Done, so once the i-frames
            // lapse the same strike can still land on a later tick.
            if (Rewind.Covers(bodies.DodgeStartMs[i], tuning.IFrameMs, now))
            {
                if (live.Dodged.Contains(defender))
                {
                    continue;
                }

                live.Dodged.Add(defender);
                t.Journal.Add(new StrikeJudgedEvent(playerSlot, live.Monster, now, now, now, StrikeOutcome.Dodged, 0));
                continue;
            }

            // From here each defender is judged at most once per strike.
            live.Done.Add(defender);
            if (Guardable(strike.Shape, t.Attacks?.Of(strike.Attack)) && PerfectAt(t, tuning, i, t.GuardStart[i], now))
            {
                int damage = StrikeDamage(t, live.Monster, strike.Shape, strike.Damage, jtick);
                PerfectGuard(ctx, t, tuning, defender, live.Monster, damage, now);
                t.Journal.Add(new StrikeJudgedEvent(playerSlot, live.Monster, now, now, now, StrikeOutcome.Parried, 0));
                continue;
            }

            var pending = new PendingHit
            {
                Defender = defender,
                Monster = live.Monster,
                HitMs = now,
                EndMs = live.EndMs,
                NextMs = now,
                DueMs = now + Rewind.StrikeWaitMs(tuning, bodies.LagBoundMs[i]),
                LandMs = live.LandMs,
                WindowMs = live.LandMs,
                Strike = strike
            };
            // A zero wait judges at once; only an undecided judgment is queued.
            if (pending.DueMs <= now && JudgeRewound(ctx, t, bodies, tuning, ref pending, now))
            {
                continue;
            }

            t.AddPending(in pending);
        }
    }

    /// Judges the ticks the window has reached so far. Uses the lag the defender's
    /// latest dodge or guard input implied, else the widest rewind; if no frame is
    /// decided yet, moves the due time on. Returns the verdict once one frame decides.
    static StrikeOutcome? JudgedSoFar(HealthTable t, IBodyView bodies, CombatTuning tuning, ref PendingHit p, int i, long now, ref long h, out long lagAt)
    {
        lagAt = Rewind.MaxRewindMs(tuning, bodies.LagBoundMs[i]);
        long dodgeAt = bodies.DodgeStartMs[i];
        long guardAt = t.GuardStart[i];
        // Only a dodge or guard pressed within a second before h counts. Its lag is press time
        // minus judged time, and a dodge wins over a guard when both qualify.
        if (dodgeAt >= h - 1000 && dodgeAt <= now)
        {
            lagAt = dodgeAt - bodies.DodgeJudgedMs[i];
        }
        else if (guardAt >= h - 1000 && guardAt <= now)
        {
            lagAt = guardAt - t.GuardJudged[i];
        }

        // The gap between due and next frame is kept: frames are judged only up to now minus gap,
        // and an undecided pending moves DueMs along with NextMs. Example: NextMs 1000, DueMs
        // 1100, now 1200 judges frames up to 1100; if still undecided at NextMs 1120, DueMs
        // becomes 1220.
        long gap = p.DueMs - p.NextMs;
        StrikeOutcome? outcome = Judged(t, bodies, tuning, ref p, i, lagAt, now - gap, ref h);
        if (outcome == null)
        {
            p.DueMs = p.NextMs + gap;
        }

        return outcome;
    }

    static StrikeOutcome? Judged(HealthTable t, IBodyView bodies, CombatTuning tuning, ref PendingHit p, int i, long lagAt, long last, ref long h)
    {
        long until = p.EndMs < p.HitMs ? p.HitMs : p.EndMs;
        // Walks frames 20 ms apart from NextMs up to the earlier of last and until, and leaves
        // NextMs on the first frame not yet judged, so the next call resumes there. A deciding
        // frame returns before the increment, so NextMs stays on that frame. Dodged and Evaded
        // frames never decide; only Parried, Guarded or Hit end the loop early.
        for (long at = last < until ? last : until; p.NextMs <= at; p.NextMs += 20L)
        {
            StrikeOutcome outcome = JudgedAt(t, bodies, tuning, in p, i, p.NextMs, p.NextMs + lagAt);
            if (outcome == StrikeOutcome.Dodged)
            {
                p.SeenDodge = true;
                continue;
            }

            if (outcome == StrikeOutcome.Evaded)
            {
                continue;
            }

            h = p.NextMs;
            return outcome;
        }

        // Past the window with nothing decided: a strike that found the defender in i-frames on
        // any frame counts as Dodged, else Evaded. Null means frames remain to judge.
        return p.NextMs > until ? (p.SeenDodge ? StrikeOutcome.Dodged : StrikeOutcome.Evaded) : null;
    }

    /// One frame: the declared i-frame window first, then a perfect guard, then
    /// whether the strike area covers the body at the lagged frame — guarded or hit.
    static StrikeOutcome JudgedAt(HealthTable t, IBodyView bodies, CombatTuning tuning, in PendingHit p, int i, long at, long frame)
    {
        // Order decides ties: i-frames beat a perfect guard, which beats the area test, so a dodge
        // within the window is never a parry or a hit.
        if (Rewind.Covers(bodies.DodgeJudgedMs[i], tuning.IFrameMs, at))
        {
            return StrikeOutcome.Dodged;
        }

        bool guardable = Guardable(p.Shape, t.Attacks?.Of(p.Attack));
        if (guardable && PerfectAt(t, tuning, i, t.GuardJudged[i], at))
        {
            return StrikeOutcome.Parried;
        }

        int x, y;
        // The body is placed at at plus the defender's lag, not at the judged frame itself.
        bodies.PositionAt(i, frame, out x, out y);
        if (!p.AreaAt(at).Covers(x, y))
        {
            return StrikeOutcome.Evaded;
        }

        return guardable && GuardUpAt(t, i, at) ? StrikeOutcome.Guarded : StrikeOutcome.Hit;
    }

    /// Bends a cast's aim toward its target when the target, where it stood at the
    /// judged tick, is a live monster within reach, inside the facing cone and with
    /// a clear path; otherwise the press's own aim stands.
    CastAim Targeted(CommandContext ctx, EntityId attacker, CastAim aim, EntityId target, int reachMm, long judged)
    {
        if (target.IsNone)
        {
            return aim;
        }

        IBodyView bodies = ctx.View<IBodyView>();
        int ti = (int)target.Index;
        int ai = (int)attacker.Index;
        // The generation check rejects a slot reused by another monster since the command was
        // aimed.
        if (target.Index >= (uint)bodies.SlotCount || !LiveMonster(_t, bodies.Kind, ti) || bodies.EntityAt(ti).Generation != target.Generation)
        {
            return aim;
        }

        bodies.PositionAt(ti, judged, out int mx, out int my);
        int ox = bodies.X[ai];
        int oy = bodies.Y[ai];
        long dx = mx - ox;
        long dy = my - oy;
        long dist = IntGeometry.ISqrt(dx * dx + dy * dy);
        IBrainView brain = _t.Brain?.Value;
        int radius = brain != null ? BodyBlock.RadiusOf(brain, ti) : ArrowSpawnMm;
        // Zero distance gives no direction; reach is measured to the monster's edge, not its
        // centre.
        if (dist == 0 || dist - radius > reachMm)
        {
            return aim;
        }

        aim.Direction(bodies.Facing[ai], out int fx, out int fy);
        IntGeometry.ScaleTo(fx, fy, 1000, out fx, out fy);
        // Facing is scaled to 1000, so this keeps targets whose angle's cosine is at least 0.866,
        // about 30 degrees either side.
        if (dx * fx + dy * fy < TargetConeCosPerMille * dist)
        {
            return aim;
        }

        ZoneCollision zone = ctx.View<IZoneView>().Zone.Collision;
        // The path check spans at least 1 mm.
        int span = dist - radius > 1 ? (int)(dist - radius) : 1;
        if (ArrowPath.Stop(zone, ox, oy, (int)dx, (int)dy, span, out _, out _, out _) != default)
        {
            return aim;
        }

        return CastAim.Toward((int)dx, (int)dy);
    }

    /// Flies every arrow one tick and keeps those still in flight.
    static void FlyArrows(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells, CombatTuning tuning, ZoneCollision zone, long now)
    {
        int n = 0;
        for (int i = 0; i < t.ArrowCount; i++)
        {
            Arrow a = t.ArrowsCol[i];
            if (FlyOne(ctx, t, bodies, cells, tuning, zone, ref a, now))
            {
                t.ArrowsCol[n++] = a;
            }
        }

        t.ArrowCount = n;
    }

    /// Advances one arrow a tick and reports whether it still flies. A collider,
    /// the border or the range cap ends the flight; a monster's reach ends it at
    /// that monster unless the shot pierces.
    static bool FlyOne(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells, CombatTuning tuning, ZoneCollision zone, ref Arrow a, long now)
    {
        // len is the per-tick speed; leg caps it at the range left.
        int len = (int)IntGeometry.ISqrt((long)a.Vx * a.Vx + (long)a.Vy * a.Vy);
        int leg = len < a.LeftMm ? len : a.LeftMm;
        if (len <= 0 || leg <= 0)
        {
            return End(t, bodies, ref a, EntityId.None, now, ArrowEndReason.Range, SurfaceMaterial.Earth);
        }

        // Where the step starts, for Kindle.
        int ox = a.X, oy = a.Y;
        // Positions are clamped to 0..2,047,999 mm, so the step sx, sy may be shorter than leg at
        // the edge.
        int nx = IntMath.Clamp(a.X + (int)((long)a.Vx * leg / len), 0, 2_047_999);
        int ny = IntMath.Clamp(a.Y + (int)((long)a.Vy * leg / len), 0, 2_047_999);
        long sx = nx - a.X, sy = ny - a.Y;
        long len2 = sx * sx + sy * sy;
        IBrainView brain = ctx.Read<IBrainView>();
        int best = FirstOnPath(t, bodies, cells, brain, in a, sx, sy, len2, now, out long bestT);

        // The step is sampled every probe length, up to the first monster met; a
        // sample in a collider (padded by the slack) or off the zone ends the flight.
        int probes = (leg + ArrowProbeMm - 1) / ArrowProbeMm;
        for (int s = 1; s <= probes; s++)
        {
            // Both sides are the step fraction scaled to len2 times probes. A sample lying past
            // the first monster stops the probing, so a collider behind that monster never ends
            // the flight. Example: 3 probes with the monster halfway stops before sample 2.
            if (best >= 0 && s * len2 > bestT * probes)
            {
                break;
            }

            int x = a.X + (int)(sx * s / probes);
            int y = a.Y + (int)(sy * s / probes);
            bool inside = zone.Inside(x, y);
            SurfaceMaterial stone = SurfaceMaterial.Earth;
            if (inside && !zone.BlocksArrow(x, y, ArrowColliderSlackMm, out stone))
            {
                continue;
            }

            a.X = x;
            a.Y = y;
            Kindle(ctx, ref a, ox, oy);
            return End(t, bodies, ref a, EntityId.None, now, inside ? ArrowEndReason.Collider : ArrowEndReason.Border, stone);
        }

        if (best >= 0)
        {
            // A bolt also notes whether the monster's live position meets the step.
            bool unrewound = a.Kind != ProjectileKind.Arrow && Unrewound(bodies, brain, best, in a, sx, sy, len2);
            a.X += len2 == 0 ? 0 : (int)(sx * bestT / len2);
            a.Y += len2 == 0 ? 0 : (int)(sy * bestT / len2);
            Kindle(ctx, ref a, ox, oy);
            if (a.Kind == ProjectileKind.Arrow)
            {
                HitMonster(ctx, t, bodies, tuning, in a, best, now);
            }
            else
            {
                BoltHit(ctx, t, bodies, cells, tuning, ref a, best, unrewound, now);
            }

            // Pierce is checked after the damage lands; a pierced shot keeps the hit point as its
            // new position.
            if (PassThrough(ref a, best, bestT, len2, leg))
            {
                return true; // pierced: flies on
            }

            return End(t, bodies, ref a, bodies.EntityAt(best), now, ArrowEndReason.Monster, SurfaceMaterial.Earth);
        }

        a.X = nx;
        a.Y = ny;
        Kindle(ctx, ref a, ox, oy);
        a.LeftMm -= leg;
        return a.LeftMm > 0 ? true : End(t, bodies, ref a, EntityId.None, now, ArrowEndReason.Range, SurfaceMaterial.Earth);
    }

    /// First monster on the segment from the arrow's tail to its tip, by where
    /// that monster WAS: now minus this shot's rewind, so a bow's lag decides
    /// the overlap.
    static int FirstOnPath(HealthTable t, IBodyView bodies, ICellView cells, IBrainView brain, in Arrow a, long sx, long sy, long len2, long now, out long bestT)
    {
        long then = now - a.RewindMs;
        int best = -1;
        bestT = long.MaxValue;
        ReadOnlySpan<BodyKind> kind = bodies.Kind;
        foreach (int i in CellGrid.Near(cells, WorldUnits.CellOf(a.X + (int)(sx / 2), a.Y + (int)(sy / 2))))
        {
            if (!Hittable(t, kind, i, a.Pierced))
            {
                continue;
            }

            bodies.PositionAt(i, then, out int mx, out int my);
            if (!Touches(in a, mx, my, sx, sy, len2, BodyBlock.RadiusOf(brain, i), out long tn))
            {
                continue;
            }

            // Equal distances go to the lower slot, so the pick doesn't depend on cell order.
            if (tn < bestT || (tn == bestT && i < best))
            {
                best = i;
                bestT = tn;
            }
        }

        return best;
    }

    /// Whether a monster at (mx, my) is reached by this tick's step, and how far
    /// along it. A bolt never meets a monster behind it.
    static bool Touches(in Arrow a, int mx, int my, long sx, long sy, long len2, int bodyMm, out long tn)
    {
        long ox = mx - a.X, oy = my - a.Y;
        // The dot product is negative when the monster lies behind the step's start.
        if (a.Kind != ProjectileKind.Arrow && ox * sx + oy * sy < 0)
        {
            tn = 0;
            return false;
        }

        return ProjectileHit.OnPath(ox, oy, sx, sy, len2, ProjectileHit.ReachMm(bodyMm, a.RadiusMm), out tn);
    }

    static bool Unrewound(IBodyView bodies, IBrainView brain, int i, in Arrow a, long sx, long sy, long len2)
    {
        return Touches(in a, bodies.X[i], bodies.Y[i], sx, sy, len2, BodyBlock.RadiusOf(brain, i), out _);
    }

    /// The flight is over: journals where and why it ended.
    static bool End(
        HealthTable t,
        IBodyView bodies,
        ref Arrow a,
        EntityId monster,
        long now,
        ArrowEndReason reason = ArrowEndReason.Range,
        SurfaceMaterial material = SurfaceMaterial.Earth)
    {
        t.Journal.Add(
            new ArrowEndedEvent(ShooterPlayer(bodies, a.Shooter), a.Id, monster, a.X, a.Y)
            {
                Reason = reason,
                Material = material,
                Vx = a.Vx,
                Vy = a.Vy,
                Attack = a.Attack
            });

        // A bolt also reports its judgment.
        if (a.Kind != ProjectileKind.Arrow)
        {
            BoltJudged(t, bodies, in a, now);
        }

        // Always false, so callers end a flight with return End(...).
        return false;
    }

    /// <summary>
    /// 0 when the shooter's slot now holds another entity; callers treat 0 as no player.
    /// </summary>
    static int ShooterPlayer(IBodyView bodies, EntityId shooter) => bodies.EntityAt((int)shooter.Index) == shooter ? bodies.PlayerAt((int)shooter.Index) : 0;

    /// The arrow meets the monster's block and deals its damage. The bow has no
    /// spell to name, so its hit is a SwingHit, the same row a blade's is. It rolls
    /// its own crit and takes the shooter's stats when a player shot it.
    static void HitMonster(SystemContext ctx, HealthTable t, IBodyView bodies, CombatTuning tuning, in Arrow a, int i, long now)
    {
        int player = ShooterPlayer(bodies, a.Shooter);
        EntityId monster = bodies.EntityAt(i);

        MonsterBlow blow = t.DamageMonster(
            i,
            Modified(
                ctx.Rng,
                t,
                i,
                a.Damage,
                now,
                tuning,
                a.Shooter,
                unchecked((uint)(0x80000000 | (a.Id << 16) ^ i)),
                player != 0 ? ctx.Read<IStatView>() : null,
                ArrowType(in a),
                a.X - a.Vx - bodies.X[i],
                a.Y - a.Vy - bodies.Y[i],
                a.Burning,
                out bool crit,
                out DamageAffinity affinity,
                0,
                null),
            ctx.Tick);
        int dealt = blow.Dealt;
        bool killed = blow.Killed;

        t.Journal.Add(
            new SwingHitEvent(player, monster, now, dealt, killed)
            {
                Attack = AttackId.PlayerArrow,
                Crit = crit,
                Affinity = affinity,
                Type = ArrowType(in a),
                Immune = blow.Immune
            });
        int poise = ShotPoise(ctx, t, tuning, in a, player, monster, dealt, killed, now);
        SendBlow(ctx, monster, a.Shooter, dealt, killed, AttackId.PlayerArrow, poise, player != 0, paid: false, heavy: false, dot: false, counter: poise > 0, added: false);
        // A player's shot also carries its imbue.
        if (player != 0)
        {
            // The imbue lands at the shot's rewound time, not now.
            t.Imbues.Hit(in a.Imbue, a.Shooter, player, monster, dealt, killed, false, now - a.RewindMs);
        }

        // A full draw that lands is the ranged slot's charged hit.
        if (a.Shot is ShotKind.Full or ShotKind.True)
            RunTrigger(ctx, t, a.Shooter, ModifierTrigger.ChargedHit, bodies.X[i], bodies.Y[i], ItemSlot.Ranged, a.Damage, i);
    }

    void BuildCharacters(IModuleBuilder b)
    {
        b.View<ICombatSection, HealthTable>(_t);
        b.System("import-character", Phase.Pre, ImportCharacters).Writes<HealthTable>();
    }

    /// Loads the saved health section of each character; a saved health of zero
    /// or less loads the character down.
    void ImportCharacters(SystemContext ctx)
    {
        IReadOnlyList<Envelope<CharacterSectionMessage>> sections = ctx.Messages<CharacterSectionMessage>();
        for (int i = 0; i < sections.Count; i++)
        {
            Envelope<CharacterSectionMessage> envelope = sections[i];
            // Only section 2 is read, and only for entities the table holds.
            if (envelope.Payload.Section != 2 || !_t.Has(envelope.Entity))
            {
                continue;
            }

            int slot = (int)envelope.Entity.Index;
            int hp = new SimReader(envelope.Payload.Bytes).ReadInt32();
            _t.HpCol[slot] = hp <= 0 ? _t.LoadedDownHp(_t.MaxHpCol[slot]) : hp;
            // Records the saved value as read, zero or below included, with generation and tick.
            _t.Loading.Add(new HealthTable.LoadedHealth(slot, envelope.Entity.Generation, hp, ctx.Tick));
        }
    }

    void BuildReactions(IModuleBuilder b)
    {
        b.DefType<ReactionDef>("reaction", ReactionDef.Parse);
        _t.Reactions = new ReactionBook(b.Defs.All<ReactionDef>(Id));
    }

    void Attune(in ActionState act, RuneDef def, EntityId caster, long tick)
    {
        MovesetDef moveset = act.Moveset;
        if (moveset is { AttuneTicks: > 0 } && StaffAttunement.Attunes(def.DamageType))
        {
            _t.Attunes.Set(caster, def.DamageType, tick + moveset.AttuneTicks, tick);
        }
    }

    static void BrokenBlooms(SystemContext ctx, HealthTable t)
    {
        IReadOnlyList<Envelope<BloomBrokenMessage>> broken = ctx.Messages<BloomBrokenMessage>();
        long then = Rewind.StateMs(ctx.Tick);
        for (int i = 0; i < broken.Count; i++)
        {
            EntityId monster = broken[i].Entity;
            if (t.Has(monster))
            {
                // Only extends the open window; a shorter break never cuts it.
                t.OpenUntil[(int)monster.Index] = IntMath.Max(t.OpenUntil[(int)monster.Index], then + broken[i].Payload.OpenMs);
            }
        }
    }

    static long PressJudged(CombatTuning tuning, bool bolt, long now, long viewMs, int lagBoundMs, long floorMs)
    {
        return bolt
            ? Rewind.ArrowJudgedMs(tuning, now, viewMs, lagBoundMs, floorMs)
            : Rewind.JudgedMs(tuning, now, viewMs, lagBoundMs, floorMs);
    }

    static void LaunchRuneBolt(SystemContext ctx, HealthTable t, IBodyView bodies, RuneDef def, in PendingRune p, long now)
    {
        int i = (int)p.Attacker.Index;
        p.Aim.Direction(bodies.Facing[i], out int fx, out int fy);
        Launch(
            ctx,
            t,
            bodies,
            ctx.Read<ITuningView>().Tuning,
            new Arrow
            {
                Kind = ProjectileKind.RuneBolt,
                Attack = AttackCodes.For(ctx.Defs).Of(def.Id),
                Shooter = p.Attacker,
                X = bodies.X[i],
                Y = bodies.Y[i],
                LeftMm = def.ReachMm,
                RadiusMm = def.BoltMm,
                Damage = Overcharged(ctx, t, def, in p, CastDamage(ctx, t, def, in p)),
                RewindMs = p.RewindMs,
                Imbue = p.Imbue,
                Bolt = new BoltLoad { Rune = p.Rune, Rank = p.Rank, Type = def.DamageType }
            },
            fx,
            fy,
            def.BoltSpeedMps,
            p.Player,
            now);
    }

    static void Launch(SystemContext ctx, HealthTable t, IBodyView bodies, CombatTuning tuning, Arrow b, int fx, int fy, int speedMps, int player, long now)
    {
        int step = BoltFlight.MmPerTick(speedMps);
        IntGeometry.ScaleTo(fx, fy, step, out int vx, out int vy);
        // Velocity is stored as short, so the per-tick step must stay within 32,767 mm.
        b.Vx = (short)vx;
        b.Vy = (short)vy;
        b.Id = t.NextArrowId++;
        b.BornTick = ctx.Tick;
        b.Pierced = NonePierced;
        t.Journal.Add(new ArrowReleasedEvent(player, b.Id, 0, b.Damage, step, b.LeftMm) { Attack = b.Attack });

        // The first step flies on the launch tick; only a projectile still in flight is kept.
        if (FlyOne(ctx, t, bodies, ctx.Read<ICellView>(), tuning, ctx.Read<IZoneView>().Zone.Collision, ref b, now))
        {
            t.AddArrow(in b);
        }
    }

    static void BoltHit(SystemContext ctx, HealthTable t, IBodyView bodies, ICellView cells, CombatTuning tuning, ref Arrow b, int i, bool plain, long now)
    {
        // Counts hits where the monster's live position also met the step.
        if (plain)
        {
            b.Bolt.Plain++;
        }

        if (b.Kind == ProjectileKind.StaffBolt)
        {
            StaffBoltHit(ctx, t, bodies, cells, tuning, ref b, i, now);
        }
        else
        {
            RuneBoltHit(ctx, t, bodies, ref b, i, now);
        }
    }

    // Lands the chop on the body at i; a move that counters may counterspell first.
    // Returns whether it did.
    static bool StaffBoltOn(ref ChopLanding l, int i, int mx, int my)
    {
        // The && keeps Counterspell from running unless the move counters.
        bool countered = l.Move.Counter.Counters && Counterspell(l.Ctx, l.T, l.Tuning, in l.Move, in l.C, l.Bodies.EntityAt(i), l.Now);
        ChopHit(ref l, i, mx, my, countered, ReactionOn(in l, i));
        return countered;
    }

    static void RuneBoltHit(SystemContext ctx, HealthTable t, IBodyView bodies, ref Arrow b, int i, long now)
    {
        RuneDef def = t.Runes.Of(b.Bolt.Rune);
        // An unknown rune lands nothing and adds no hit.
        if (def == null)
        {
            return;
        }

        var p = new PendingRune
        {
            Attacker = b.Shooter,
            Player = ShooterPlayer(bodies, b.Shooter),
            Rune = b.Bolt.Rune,
            Rank = b.Bolt.Rank,
            RewindMs = b.RewindMs,
            Imbue = b.Imbue
        };
        b.Bolt.Hits += LandCast(ctx, t, bodies, def, in p, i, b.X - b.Vx, b.Y - b.Vy, b.Damage, now - b.RewindMs, now);
    }

    /// Journals a bolt's judgment at the press's rewound time, with the hits it landed.
    static void BoltJudged(HealthTable t, IBodyView bodies, in Arrow b, long now)
    {
        t.Journal.Add(new AttackJudgedEvent(ShooterPlayer(bodies, b.Shooter), now, now - b.RewindMs, b.Bolt.Hits, b.Bolt.Plain)
        {
            ComboHit = b.Kind == ProjectileKind.StaffBolt ? b.Bolt.Hit : 0, Attack = b.Attack
        });
    }

    /// Sets a bow shot's kind and its pierce. One chokepoint for both bow sources,
    /// so a launch is never missing them.
    static Arrow Shot(CombatTuning tuning, ShotKind kind, long now, long viewMs, int lagBoundMs, Arrow a)
    {
        a.Shot = kind;
        // Only a true shot pierces, and only once.
        a.Pierce = kind == ShotKind.True ? (byte)1 : (byte)0;
        a.Pierced = NonePierced;
        a.CounterRewindMs = BowShots.Spoils(kind) ? (int)(now - Rewind.CounterJudgedMs(tuning, now, viewMs, lagBoundMs, long.MinValue / 4)) : 0;
        return a;
    }

    static bool Hittable(HealthTable t, ReadOnlySpan<BodyKind> kind, int i, int pierced)
    {
        // Bounds are checked before indexing; the monster already pierced is skipped.
        return i < kind.Length && kind[i] == BodyKind.Monster && i < t.Slots && t.HpCol[i] > 0 && i != pierced;
    }

    /// Whether the shot survives the monster it struck. Each pierce is spent on one
    /// monster, which is skipped from then on; the range left shrinks by the part
    /// of the step taken.
    static bool PassThrough(ref Arrow a, int best, long bestT, long len2, int travel)
    {
        if (a.Pierce == 0)
        {
            return false;
        }

        a.Pierce--;
        a.Pierced = best;
        // Range left shrinks by the travelled part of the step. Example: a 600 mm leg with the
        // monster halfway takes 300 mm.
        a.LeftMm -= len2 == 0 ? 0 : (int)(travel * bestT / len2);
        return a.LeftMm > 0;
    }

    /// A player's shot: a true shot that still pierces gains focus; a spoiling shot
    /// that meets an answered counter holds the monster's rune briefly and returns
    /// the poise it splashes.
    static int ShotPoise(SystemContext ctx, HealthTable t, CombatTuning tuning, in Arrow a, int player, EntityId monster, int dealt, bool killed, long now)
    {
        if (player == 0)
        {
            return 0;
        }

        // HitMonster calls this before PassThrough, so Pierce is still 1 when a true shot first
        // strikes.
        if (a.Shot == ShotKind.True && a.Pierce == 1)
        {
            var focus = new FocusGainMessage(a.Shooter, 8);
            ctx.Send(a.Shooter, ref focus);
        }

        if (killed || !BowShots.Spoils(a.Shot))
        {
            return 0;
        }

        // -1 means no answered counter was found at the shot's counter-rewound time.
        if (Counter(t, tuning, player, a.Shooter, monster, now - a.CounterRewindMs) == -1)
        {
            return 0;
        }

        var hold = new RuneHoldMessage(40, 0);
        ctx.Send(monster, ref hold);
        // Splash poise is twice the damage dealt: 35 dealt gives 70.
        return dealt * 200 / 100;
    }

    static bool HeldCharge(HealthTable t, in PendingChop c, long tick)
    {
        // The fourth hit and later never hold a charge.
        if (c.Hit >= 3 || !t.Has(c.Attacker))
        {
            return false;
        }

        ActionState act = t.Actions((int)c.Attacker.Index, tick);
        return StaffCharge.Charging(in act);
    }

    /// A strike is over: every defender that dodged it and was never struck is cleaned up.
    static void StrikeEnded(SystemContext ctx, HealthTable t, IBodyView bodies, LiveStrike live, long now)
    {
        for (int i = 0; i < live.Dodged.Count; i++)
        {
            EntityId defender = live.Dodged[i];
            // Dodged defenders later struck are left alone; only those never struck are cleaned
            // up.
            if (!live.Done.Contains(defender))
            {
                CleanDodged(ctx, t, bodies, defender, live.Monster, live.Strike.Shape, now);
            }
        }
    }
}
