/*
 * Handles the combat module's downed-run rules, rune casting and run modifiers, all sharing one
 * HealthTable (`_t` in instance methods, `t` in systems). Each command is registered with a
 * validator, an executor and a writer/reader pair whose field orders must match. An accepted rune
 * cast queues a PendingRune that the "runes" system lands once its due tick arrives, re-queuing it
 * for each further pulse. Landing a rune works out its damage once, hits monsters covered at the
 * rewound position and records journal events. The run-modifier system copies modifier messages
 * into per-entity rows, refreshes their derived fields and fires roll triggers before
 * "combat/resolve".
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class CombatModule : IModule
{
    /// <summary>
    /// Records a party wipe only when every live player row has a nonzero RiseAt. Example: RiseAt
    /// values 120 and 150 pick the 150 row, and an AutoRiseAt of 200 is lowered to 150.
    /// </summary>
    static void CheckWipe(SystemContext ctx, HealthTable t, IBodyView bodies)
    {
        var kinds = bodies.Kind;
        // Bounds the loop by the shorter of the table and the Kind array, so indexing either stays
        // in range.
        var len = t.Slots < kinds.Length ? t.Slots : kinds.Length;
        var standing = 0;
        var freshestRow = -1;

        for (var i = 0; i < len; i++)
        {
            if (t.Gen[i] == 0 || kinds[i] != BodyKind.Player)
            {
                continue;
            }

            // Any live player row with RiseAt zero ends the check at once, with no wipe state
            // changed.
            if (t.RiseAt[i] == 0)
            {
                return;
            }

            standing++;

            if (freshestRow < 0 || t.RiseAt[i] > t.RiseAt[freshestRow])
            {
                freshestRow = i;
            }
        }

        // With no live player rows there is nothing to wipe.
        if (standing == 0)
        {
            return;
        }

        var wispAtMs = t.RiseAt[freshestRow];

        // Pulls every later automatic rise back to the latest RiseAt. Rows with AutoRiseAt zero
        // stay zero because zero is never greater.
        for (var i = 0; i < len; i++)
        {
            if (t.Gen[i] != 0 && kinds[i] == BodyKind.Player && t.AutoRiseAt[i] > wispAtMs)
            {
                t.AutoRiseAt[i] = wispAtMs;
            }
        }

        t.Revive.WipeTick = ctx.Tick;
        t.Revive.WipePending = true;
        t.Revive.WipeCount++;

        var hits = t.LastHits(freshestRow);
        // Falls back to the default attacker when the freshest row has no recorded hits.
        var lastHit = hits.Count > 0 ? hits[hits.Count - 1].Attacker : default;

        t.Journal.Add(new WipeEvent(
            bodies.PlayerAt(freshestRow),
            lastHit,
            wispAtMs,
            standing));
    }

    void BuildRunDowns(IModuleBuilder b)
    {
        b.FollowUpCommand<RunDownsCommand>(
            "hg.run-downs",
            ValidateRunDowns,
            (ctx, command) => _t.RunDown.Rules = command.Rules,
            static (w, c) =>
            {
                // The read order must match this write order.
                w.WriteInt32(c.Rules.BleedOutTicks);
                // The reader passes both ReadInt32 calls as constructor arguments, and C#
                // evaluates them left to right. So BleedOutTicks must be the first positional
                // parameter of the rules type.
                w.WriteInt32(c.Rules.StandPercent);
            },
            static (ref SimReader r) => new RunDownsCommand(new(r.ReadInt32(), r.ReadInt32())));

        b.Command<RestoreRunDownCommand>(
            "hg.run-restore-down",
            ValidateRestoreDown,
            ExecuteRestoreDown,
            static (w, c) =>
            {
                // The reader rebuilds the command in the same order: entity, bleed ticks, wisp
                // flag.
                w.WriteEntity(c.Entity);
                w.WriteInt32(c.BleedTicks);
                w.WriteBool(c.Wisp);
            },
            static (ref SimReader r) => new RestoreRunDownCommand(r.ReadEntity(), BleedTicks: r.ReadInt32(), Wisp: r.ReadBool()));
    }

    /// <summary>
    /// Accepts a restore only while run-down rules are active, for a living player body with a
    /// health row that is not already down. BleedTicks must lie in 0..BleedOutTicks. Example:
    /// BleedOutTicks 300 rejects 301.
    /// </summary>
    CommandResult ValidateRestoreDown(
        CommandReadContext ctx, RestoreRunDownCommand c)
    {
        var rules = _t.RunDown.Rules;

        if (!rules.Active)
        {
            return CommandResult.Reject("descent.bad-level");
        }

        // Preview contexts skip the liveness check, but the body-kind and table checks below still
        // run.
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity))
        {
            return CommandResult.Reject("body.no-entity");
        }

        if (!IsPlayerBody(ctx, c.Entity) || !_t.Has(c.Entity))
        {
            return CommandResult.Reject("body.no-entity");
        }

        if (_t.IsDown((int)c.Entity.Index, ctx.Tick))
        {
            return CommandResult.Reject("combat.down");
        }

        if (c.BleedTicks < 0 || c.BleedTicks > rules.BleedOutTicks)
        {
            return CommandResult.Reject("descent.bad-level");
        }

        return CommandResult.Accept;
    }

    static bool IsPlayerBody(CommandReadContext ctx, EntityId e)
    {
        var kinds = ctx.View<IBodyView>().Kind;
        // Comparing as unsigned 64-bit values returns false for any index at or past Kind's length
        // before the array is read.
        return (ulong)e.Index < (ulong)kinds.Length
            && kinds[(int)e.Index] == BodyKind.Player;
    }

    /// <summary>
    /// Relies on ValidateRestoreDown having accepted the entity, so the index is used without a
    /// bounds check.
    /// </summary>
    void ExecuteRestoreDown(CommandContext ctx, RestoreRunDownCommand c)
    {
        var i = (int)c.Entity.Index;

        _t.HpCol[i] = 0;
        _t.DrawingCol[i] = false;
        // The extra tick starts bleeding on the next tick. Example: tick 100 with BleedTicks 30
        // gives RiseAt 131.
        _t.RiseAt[i] = ctx.Tick + 1 + c.BleedTicks;
        // A wisp gets no automatic rise (zero). Otherwise the automatic rise matches RiseAt.
        _t.AutoRiseAt[i] = c.Wisp ? 0 : ctx.Tick + 1 + c.BleedTicks;
        _t.RunDown.Wisp[i] = c.Wisp;
        _t.Downed++;
    }

    /// <summary>
    /// Rules must be valid and can be set only while none are active, so a second set command is
    /// rejected.
    /// </summary>
    CommandResult ValidateRunDowns(CommandReadContext ctx, RunDownsCommand command)
        => !command.Rules.Valid ? CommandResult.Reject("descent.bad-downs")
            : _t.RunDown.Rules.Active ? CommandResult.Reject("descent.downs-set")
            : CommandResult.Accept;

    /// <summary>
    /// Wisp rows are rejected before SecondWindOpen is consulted.
    /// </summary>
    CommandResult ValidateSecondWind(CommandReadContext ctx, int i)
        => _t.RunDown.Wisp[i] ? CommandResult.Reject("combat.wisp")
            : RunDownRules.SecondWindOpen(
                    ctx.View<IBodyView>(), _t,
                    ctx.View<IDescentView>().SecondWinds, i, ctx.Tick)
                ? CommandResult.Accept : CommandResult.Reject("descent.no-second-wind");

    void ExecuteSecondWind(CommandContext ctx, IBodyView bodies, int i)
        => Raise(ctx, bodies, i, _t.RunDown.Rules.StandPercent, bodies.PlayerAt(i));

    /// <summary>
    /// Accepts when the spark count exceeds the number of distinct other targets already being
    /// channelled. Example: 2 sparks with 1 other target accepts, and with 2 it rejects.
    /// </summary>
    CommandResult ValidateRunRevive(CommandReadContext ctx, int reviver, EntityId target)
        => _t.RunDown.Wisp[(int)target.Index] ? CommandResult.Reject("combat.wisp")
            : ctx.View<IDescentView>().Sparks > OtherTargetsChannelled(reviver, target)
                ? CommandResult.Accept : CommandResult.Reject("descent.no-spark");

    /// <summary>
    /// Counts channelling rows other than the reviver whose target differs from this one. A target
    /// shared by several rows is counted only at its first row.
    /// </summary>
    int OtherTargetsChannelled(int reviver, EntityId target)
    {
        var r = _t.Revive;
        var n = 0;

        for (var r2 = 0; r2 < _t.Slots; r2++)
        {
            if (r.Channel[r2] && r2 != reviver && r.Target[r2] != target
                && !ChannelledBefore(r2, reviver))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// True if some lower row, other than the reviver, channels the same target as row r. Example:
    /// rows 0 and 2 both target A, so row 2 returns true and A counts once.
    /// </summary>
    bool ChannelledBefore(int r, int reviver)
    {
        var rv = _t.Revive;

        for (var o = 0; o < r; o++)
        {
            if (o != reviver && rv.Channel[o] && rv.Target[o] == rv.Target[r])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns the row into a wisp, which removes its automatic rise and stops any revive on it, then
    /// journals the bleed-out.
    /// </summary>
    static void BleedOut(HealthTable t, IBodyView bodies, int i)
    {
        t.RunDown.Wisp[i] = true;
        t.AutoRiseAt[i] = 0;
        t.Revive.Reviving[i] = false;
        t.Journal.Add(new PlayerBledOutEvent(bodies.PlayerAt(i)));
    }

    static void Shove(
        SystemContext ctx, IBodyView bodies, RuneDef def,
        in PendingRune p, EntityId monster, int dx, int dy)
    {
        // Negates the center-to-monster offset from Land, so the push points from the rune's
        // center toward the monster.
        var x = -dx;
        var y = -dy;

        // A monster exactly at the center has no offset, so the cast aim (or the caster's facing)
        // gives the direction.
        if (x == 0 && y == 0)
        {
            p.Aim.Direction(bodies.Facing[(int)p.Attacker.Index], out x, out y);
        }

        // Scales the direction to a length of ShoveMm in both axes before sending it.
        IntGeometry.ScaleTo(x, y, def.ShoveMm, out var mx, out var my);

        ctx.Send(monster, new ShoveMessage(mx, my));
    }

    void BuildRunes(IModuleBuilder b)
    {
        _t.Runes = new RuneBook(b.Defs.All<RuneDef>("runes"));

        b.FollowUpCommand<RuneStartCommand>(
            "hg.rune-start",
            ValidateRuneStart,
            ExecuteRuneStart,
            (w, c) =>
            {
                w.WriteEntity(c.Entity);
                w.WriteInt32(c.Caster);
                w.WriteUInt32(c.Rune);
                w.WriteInt64(c.ViewMs);
                w.WriteByte(c.Rank);
                c.Aim.Write(w);
                w.WriteInt32(c.AimMm);
            },
            static (ref SimReader r) => new RuneStartCommand(
                r.ReadEntity(), r.ReadInt32(), r.ReadUInt32(), r.ReadInt64())
                { Rank = r.ReadByte(), Aim = CastAim.Read(ref r), AimMm = r.ReadInt32() });

        // Runs after "combat/chops" in the Contacts phase. "mend" then follows this system, and
        // "burns" follows "combat/food".
        b.System("runes", Phase.Contacts, LandRunes)
            .Reads<IBodyView>().Reads<ITalentView>().Reads<IRuneView>()
            .Reads<IStatView>()
            .Reads<ILoadoutView>().Reads<ICellView>().Reads<ITuningView>()
            .Reads<IDungeonView>().Reads<IBrainView>()
            .Reads<ISurfaceView>().Reads<IZoneView>()
            .Writes<HealthTable>()
            .After("combat/chops");

        b.System("mend", Phase.Contacts, MendHeals)
            .Reads<IStatView>().Reads<ILoadoutView>()
            .Writes<HealthTable>().After("combat/runes");

        b.System("burns", Phase.Contacts, Burns)
            .Reads<IBrainView>()
            .Writes<HealthTable>().After("combat/food");
    }

    CommandResult ValidateRuneStart(
        CommandReadContext ctx, RuneStartCommand c)
    {
        if (!_t.Has(c.Entity))
        {
            return CommandResult.Reject("combat.no-health");
        }

        // A missing rune definition is rejected here, which is why ExecuteRuneStart can
        // dereference the lookup with `!`.
        return _t.Runes.Of(c.Rune) == null
            ? CommandResult.Reject("rune.none")
            : CommandResult.Accept;
    }

    void ExecuteRuneStart(CommandContext ctx, RuneStartCommand c)
    {
        var def = _t.Runes.Of(c.Rune)!;
        var i   = (int)c.Entity.Index;

        // Actions is a value copied out of the table. Every change below must be written back
        // through SetActions.
        var actions = _t.Actions(i, ctx.Tick);

        PlayerActions.LockRune(ref actions, ctx.Tick, def.CastTicks);

        // Sends a facing change only when the cast carries an explicit aim.
        if (c.Aim.IsSet)
        {
            ctx.Send(c.Entity, new FaceMessage(
                IntGeometry.Octant(c.Aim.X, c.Aim.Y)));
        }

        var bodies = ctx.View<IBodyView>();

        PlayerActions.StartDash(
            ref actions, ctx.Tick, def, c.Aim, c.AimMm, bodies.Facing[i]);

        // Gale starts only for ranked casts (Rank above zero).
        if (c.Rank > 0)
        {
            TalentPassives.StartGale(
                ref actions, ctx.Tick,
                _t.Passive(c.Entity, TalentEffect.Gale));
        }

        _t.SetActions(i, actions);

        // Support and imbue effects apply even to runes that never land.
        if (def.Supports)
        {
            Support(ctx, def, c.Entity, c.Caster);
        }

        if (def.Imbues)
        {
            Imbue(ctx, def, c);
        }

        if (!def.Lands)
        {
            return;
        }

        Attune(actions, def, c.Entity, ctx.Tick);

        var tuning  = ctx.View<ITuningView>().Tuning;
        var nowMs   = Rewind.StateMs(ctx.Tick);
        var pressMs = PressJudged(
            tuning, def.Effect == RuneEffect.Bolt, nowMs, c.ViewMs,
            bodies.LagBoundMs[i], _t.AttackFloor[i]);

        // Time between the judged press and now, clamped into 0..int.MaxValue when stored as
        // RewindMs so a press in the future or a huge gap cannot break the int field.
        var spent   = nowMs - pressMs;

        def.AimPoint(c.Aim, c.AimMm, bodies.X[i], bodies.Y[i],
            bodies.Facing[i], out var aimX, out var aimY);

        // Moving the floor to this press time gives it to the next PressJudged call for this row.
        _t.AttackFloor[i] = pressMs;
        _t.AddRune(new PendingRune
        {
            Attacker  = c.Entity,
            Player    = c.Caster,
            Rune      = c.Rune,
            DueTick   = ctx.Tick + def.WindUpTicks,
            PressMs   = pressMs,
            RewindMs  = spent < 0 ? 0
                : spent > int.MaxValue ? int.MaxValue : (int)spent,
            Rank      = c.Rank,
            Aim       = c.Aim,
            TargetX   = aimX,
            TargetY   = aimY,
            Imbue     = c.Rank == 0 ? _t.Imbues.At(c.Entity, ctx.Tick) : ImbueCharge.None,
        });
    }

    static void LandRunes(SystemContext ctx)
    {
        var t = ctx.Write<HealthTable>();

        if (t.RuneCount == 0)
        {
            return;
        }

        var bodies = ctx.Read<IBodyView>();
        var nowMs  = Rewind.StateMs(ctx.Tick);

        // Compacts the queue in place: entries still pending or needing more pulses are copied
        // down to `keep`, and the rest drop out when RuneCount is reset.
        var keep = 0;

        for (var i = 0; i < t.RuneCount; i++)
        {
            var p = t.RuneStrikes[i];

            if (p.DueTick > ctx.Tick)
            {
                t.RuneStrikes[keep++] = p; continue;
            }

            var def = t.Runes.Of(p.Rune);
            var ai  = (int)p.Attacker.Index;

            // The cast still lands only if its definition exists and the player's current body is
            // the attacker, with a health row and HP above zero.
            var alive =
                def != null
                && bodies.TryGetPlayer(p.Player, out var ally)
                && ally == p.Attacker
                && t.Has(ally)
                && t.HpCol[ai] > 0;

            // Before the first pulse, a dodge or guard started at or after the press time also
            // cancels the rune, which is journalled as a dropped attack.
            if (!alive || (p.Landed == 0
                && (bodies.DodgeStartMs[ai] >= p.PressMs
                    || t.GuardStart[ai] >= p.PressMs)))
            {
                t.Journal.Add(new AttackJudgedEvent(
                    p.Player, nowMs, nowMs - p.RewindMs, 0, 0)
                {
                    Attack  = def == null ? AttackId.None : AttackCodes.For(ctx.Defs).Of(def.Id),
                    Dropped = true,
                });

                continue;
            }

            // Any effect other than Strike or Bolt is handled as a chain.
            if (def.Effect == RuneEffect.Strike)
            {
                Strike(ctx, t, bodies, def, p, nowMs);
            }
            else if (def.Effect == RuneEffect.Bolt)
            {
                LaunchRuneBolt(ctx, t, bodies, def, p, nowMs);
            }
            else
            {
                Chain(ctx, t, bodies, def, p, nowMs);
            }

            // Re-queues for the next pulse. Example: with Pulses 3, pulses 0 and 1 re-queue and
            // the entry drops after pulse 2.
            if (p.Landed + 1 < def.Pulses)
            {
                t.RuneStrikes[keep++] = p with
                {
                    DueTick = ctx.Tick + def.PulseTicks,
                    Landed  = (byte)(p.Landed + 1),
                };
            }
        }

        t.RuneCount = keep;
    }

    static void Strike(
        SystemContext ctx, HealthTable t, IBodyView bodies,
        RuneDef def, in PendingRune p, long now)
    {
        var grid  = ctx.Read<ICellView>();
        var i     = (int)p.Attacker.Index;
        // Hits are judged against monster positions at the rewound time, the press time rather
        // than now.
        var rewMs = now - p.RewindMs;

        var cx = def.AtAim ? p.TargetX : bodies.X[i];
        var cy = def.AtAim ? p.TargetY : bodies.Y[i];

        p.Aim.Direction(bodies.Facing[i], out var dx, out var dy);

        var cell = def.AtAim
            ? WorldUnits.CellOf(cx, cy)
            : CellGrid.CellOf(grid, i, cx, cy);

        var kinds  = bodies.Kind;
        // Damage is computed once and shared by every monster this strike reaches.
        var damage = Overcharged(ctx, t, def, p, CastDamage(ctx, t, def, p));
        var hit    = 0;
        var thawn  = 0;

        foreach (var m in CellGrid.Near(grid, cell))
        {
            if (m >= kinds.Length || kinds[m] != BodyKind.Monster
                || m >= t.Slots || t.HpCol[m] <= 0)
            {
                continue;
            }

            // `thawn` counts monsters covered at their current position. Only those covered at the
            // rewound position below take damage and count in `hit`.
            if (def.Covers(bodies.X[m], bodies.Y[m], cx, cy, dx, dy))
            {
                thawn++;
            }

            bodies.PositionAt(m, rewMs, out var mx, out var my);

            if (!def.Covers(mx, my, cx, cy, dx, dy))
            {
                continue;
            }

            hit++;

            // Passes the offset from monster to center, which Shove later negates.
            Land(ctx, t, bodies, def, p, m, cx - mx, cy - my, damage, now);
        }

        Hearthfire(ctx, t, bodies, def, p);

        GroundWire(ctx, t, bodies, def, p, damage, rewMs, now);

        t.Journal.Add(new AttackJudgedEvent(
                p.Player, now, rewMs, hit, thawn)
        {
            Attack = AttackCodes.For(ctx.Defs).Of(def.Id),
        });
    }

    static int CastDamage(
        SystemContext ctx, HealthTable t, RuneDef def, in PendingRune p)
    {
        // Non-positive base damage skips all scaling.
        if (def.Damage <= 0)
        {
            return 0;
        }

        var scaling = ctx.Read<IStatView>();

        // Ranked casts scale by the rune itself and then by rank. Unranked casts scale by the slot
        // of the caster's equipped weapon.
        if (p.Rank > 0)
        {
            return RankUp(
                t.CastScaled(def.Damage, p.Rune, p.Attacker, scaling, ctx.Tick),
                def, p.Rank);
        }

        var loadouts  = ctx.Read<ILoadoutView>();
        var specialty = loadouts.At((int)p.Attacker.Index, p.Attacker.Generation);
        var slot      = RuneRules.WeaponSlot(specialty.Weapon);

        return t.Scaled(def.Damage, p.Attacker, slot, loadouts, scaling, ctx.Tick);
    }

    /// <summary>
    /// Adds RankDamagePerMille for each rank above 1, with the multiply done in long. Example: 100
    /// damage, rank 3, 150 per mille gives 100 × 1300 / 1000 = 130.
    /// </summary>
    static int RankUp(int damage, RuneDef def, int rank)
        => rank <= 1 ? damage
            : (int)((long)damage * (1000 + (rank - 1) * def.RankDamagePerMille) / 1000);

    static void Land(
        SystemContext ctx, HealthTable t, IBodyView bodies, RuneDef def,
        in PendingRune p, int i, int dx, int dy, int damage, long now,
        bool splash = false)
    {
        var tuning  = ctx.Read<ITuningView>().Tuning;
        var monster = bodies.EntityAt(i);

        var crit       = false;
        var affinity   = DamageAffinity.Normal;

        // Damage at or below zero goes to DamageMonster unchanged. Positive damage passes through
        // Thawed, then Charged, then Modified, which also reports crit and affinity.
        var blow = t.DamageMonster(
            i,
            damage <= 0
                ? damage
                : Modified(
                    ctx.Rng, t, i,
                    Charged(t, p.Attacker, Thawed(t, i, p.Attacker, damage, ctx.Tick), ctx.Tick),
                    now, tuning, p.Attacker,
                    (uint)(0x4000_0000 | i),
                    ctx.Read<IStatView>(),
                    def.DamageType, dx, dy,
                    def.Fire || ctx.Read<IDungeonView>().CarriesBrand(p.Attacker),
                    out crit, out affinity),
            ctx.Tick);

        var dealt  = blow.Dealt;
        var killed = blow.Killed;

        var attack = AttackCodes.For(ctx.Defs).Of(def.Id);

        t.Journal.Add(new SwingHitEvent(p.Player, monster, now, dealt, killed)
        {
            Attack   = attack,
            Crit     = crit,
            Type     = def.DamageType,
            Affinity = affinity,
            Immune   = blow.Immune,
        });

        SendBlow(ctx, monster, p.Attacker, dealt, killed,
            attack, def.Poise, true, false, false, false, false, false);

        // Splash hits and kills skip shove, chill, burn and taunt.
        if (!killed && !splash)
        {
            var brain = t.Brain?.Value;

            // Without a brain reference, KeepsHold counts as false, so the shove still happens.
            if (def.ShoveMm > 0 && !(brain?.KeepsHold(i) ?? false))
            {
                Shove(ctx, bodies, def, p, monster, dx, dy);
            }

            // Frost on a wet monster chills at 250 per mille, and any other hit at 0.
            var chillPerMille = def.DamageType == DamageType.Frost
                                && ctx.Read<ISurfaceView>().Wet(monster, ctx.Tick)
                ? 250 : 0;

            HoldAndChill(ctx, t, def, p.Attacker, monster, chillPerMille);

            if (def.BurnDamage > 0)
            {
                t.Burns.Add(p,
                    def, attack, monster,
                    Typed(t, i, def.BurnDamage, def.DamageType, out _), now,
                    t.Passive(p.Attacker, TalentEffect.Smoulder));
            }

            if (def.Taunt || def.Threat > 0)
            {
                ctx.Send(monster, new TauntMessage(p.Attacker, def.Threat, def.Taunt));
            }
        }

        // Imbue effects trigger only on direct hits, using the rewound time.
        if (!splash)
        {
            t.Imbues.Hit(
                p.Imbue,
                p.Attacker, p.Player, monster,
                dealt, killed, def.BurnDamage > 0,
                now - p.RewindMs);
        }
    }

    static void MendHeals(SystemContext ctx)
    {
        var heals  = ctx.Messages<RuneHealMessage>();
        var breath = ctx.Messages<TalentStaminaMessage>();

        // Returns before taking write access to the table when neither message type arrived.
        if (heals.Count == 0 && breath.Count == 0)
        {
            return;
        }

        var t = ctx.Write<HealthTable>();

        // Heals are applied before stamina refunds within the same tick.
        for (var i = 0; i < heals.Count; i++)
        {
            t.HealStanding(heals[i].Entity, heals[i].Payload.Amount);
        }

        for (var i = 0; i < breath.Count; i++)
        {
            SecondBreath(ctx, t, breath[i].Entity, breath[i].Payload.Amount);
        }
    }

    void BuildRunModifiers(IModuleBuilder b)
    {
        _t.RunMods.Book = new RunModifierBook(b.Defs.All<RunModifierDef>("descent"));

        // Scheduled before "combat/resolve" so refreshed rows and triggers are ready for that
        // system.
        b.System("run-modifiers", Phase.Contacts, RunModifiers)
            .Reads<IBodyView>().Reads<ICellView>()
            .Reads<ILoadoutView>().Reads<IStatView>().Reads<ISurfaceView>()
            .Reads<ITuningView>().Reads<IBrainView>()
            .Writes<HealthTable>()
            .Before("combat/resolve");
    }

    void RunModifiers(SystemContext ctx)
    {
        var t   = ctx.Write<HealthTable>();
        var mod = t.RunMods;

        // Each message overwrites four fields of the sender's row, creating the row if needed.
        // Messages from dead entities are ignored.
        foreach (var sent in ctx.Messages<RunModifiersMessage>())
        {
            if (!ctx.Entities.IsAlive(sent.Entity))
            {
                continue;
            }

            ref var row = ref mod.Rows.Ensure(sent.Entity);

            var message = sent.Payload;
            (
                row.Slots,
                row.AuraHealth,
                row.DamageCap,
                row.HealthCap
            ) = (
                message.Slots,
                message.AuraHealth,
                message.DamageCap,
                message.HealthCap
            );
        }

        if (mod.Rows.Count == 0 && mod.Patches.Count == 0)
        {
            return;
        }

        // Rows of dead entities are pruned before the refresh loop reads them.
        mod.Rows.PruneDead(ctx.Entities);

        var bodies  = ctx.Read<IBodyView>();
        var loadout = ctx.Read<ILoadoutView>();
        var tuning  = ctx.Read<ITuningView>().Tuning;
        var nowMs   = Rewind.StateMs(ctx.Tick);

        foreach (var holder in mod.Rows)
        {
            ref var h = ref mod.Rows.Get(holder);

            // Entities without a health row get a LightHit of zero.
            h.LightHit = t.Has(holder)
                ? t.LightHit(holder, tuning, loadout, ctx.Read<IStatView>(), ctx.Tick)
                : 0;

            h.MainFamily  = FamilyIn(t, loadout, holder, ItemSlot.MainHand);
            h.RangedFamily = FamilyIn(t, loadout, holder, ItemSlot.Ranged);
            // Set is resolved after the families are refreshed.
            h.Set         = mod.Resolve(h);

            var i = (int)holder.Index;

            // Fires the roll trigger only when the dodge began exactly at this tick's state time
            // and the holder is not down.
            if (i < bodies.Kind.Length
                && bodies.DodgeStartMs[i] == nowMs
                && !t.IsDown(i, ctx.Tick))
            {
                RunTrigger(
                    ctx, t, holder, ModifierTrigger.Roll,
                    bodies.X[i], bodies.Y[i], ItemSlot.MainHand);
            }
        }

        PulsePatches(ctx, t, bodies, nowMs);
    }

    /// <summary>
    /// Returns zero for an empty slot or for a weapon with no scaling entry. Otherwise returns the
    /// weapon family's hash.
    /// </summary>
    static uint FamilyIn(
        HealthTable t, ILoadoutView loadouts, EntityId e, ItemSlot slot)
    {
        var stack = loadouts.WornAt(e, slot);

        return stack.IsEmpty || !t.Weapons.TryGetValue(stack.Def, out var scaling)
            ? 0 : (uint)scaling.Family.Hash;
    }

    static void KillTrigger(
        SystemContext ctx, HealthTable t,
        EntityId holder, EntityId monster, AttackId attack)
    {
        var bodies = ctx.Read<IBodyView>();
        var i = (int)monster.Index;

        // A monster index outside the body arrays fires no trigger.
        if (i >= bodies.Kind.Length)
        {
            return;
        }

        RunTrigger(
            ctx, t, holder, ModifierTrigger.Kill,
            bodies.X[i], bodies.Y[i],
            attack == AttackId.PlayerArrow ? ItemSlot.Ranged : ItemSlot.MainHand);
    }
}
