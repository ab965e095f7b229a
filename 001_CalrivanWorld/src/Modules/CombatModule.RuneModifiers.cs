/*
 * Resolves rune modifier effects, support runes, revives, ground hazards, elemental chain casts
 * and corpse burns against the shared HealthTable, which holds the HP columns, RunMods, Burns and
 * Journal. RunTrigger picks a holder's effects that match the trigger and dispatches each to
 * Shockwave, AddPatch, Split or a heal. Shockwave, Split and patch pulses all deal damage through
 * AddedBlow. AddPatch only queues a patch, and PulsePatches, Burns and SurfaceEffects apply damage
 * on later ticks by tick-modulo beats. Chain picks the first bolt target at the judged (rewound)
 * time and hands it to LandCast, which uses NearestUnhit to hop from target to target.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class CombatModule : IModule
{
    // ----- rune modifiers -----

    private static void RunTrigger(SystemContext ctx, HealthTable t, EntityId holder, ModifierTrigger trigger, int x, int y, ItemSlot slot, int shot = 0, int first = -1)
    {
        // Holders with no RunMods row get nothing, and the method returns before reading any view.
        if (!t.RunMods.Rows.TryGet(holder, out var row)) return;
        var bodies = ctx.Read<IBodyView>();
        long now = Rewind.StateMs(ctx.Tick);
        // The ranged slot uses the ranged family and every other slot uses the main family. An
        // effect whose Family is 0 matches either.
        uint family = slot == ItemSlot.Ranged ? row.RangedFamily : row.MainFamily;
        for (int i = 0; i < row.Set.Count; i++)
        {
            // Taken by ref so the effect struct is not copied on each pass.
            ref RunEffect fx = ref row.Set.Effects[i];
            if (fx.Trigger != trigger || (fx.Family != 0 && fx.Family != family)) continue;
            // Effect strength as a per-mille of LightHit. For example, LightHit 40 with Value 250
            // gives 10.
            int amount = Share(row.LightHit, fx.Value);
            switch (fx.Block)
            {
                case ModifierBlock.Shockwave: Shockwave(ctx, t, bodies, holder, x, y, fx.ReachMm, amount, now); break;
                case ModifierBlock.Patch:     AddPatch(t, holder, fx, x, y, amount, ctx.Tick); break;
                // Split scales the triggering shot's damage instead of LightHit, and passes first
                // so the target already struck is skipped.
                case ModifierBlock.Split:     Split(ctx, t, bodies, holder, x, y, fx,
                                                    Share(shot, fx.Value), first, now); break;
                // Heals fx.Value per-mille of the holder's max HP. For example, max 800 with Value
                // 50 heals 40.
                case ModifierBlock.Heal:      t.HealStanding(holder, PerMilleOf(t.MaxHpCol[(int)holder.Index], fx.Value)); break;
                // Unhandled blocks skip the journal entry, so only the four handled blocks record
                // a ModifierFxEvent.
                default: continue;
            }
            t.Journal.Add(new ModifierFxEvent(bodies.PlayerAt((int)holder.Index), fx.Modifier, fx.Block, x, y, fx.ReachMm, fx.DurationTicks));
        }
    }

    /// <summary>
    /// Widened to long before multiplying so value * perMille cannot overflow int. The division
    /// truncates: 1999 at 500 gives 999.
    /// </summary>
    private static int PerMilleOf(int value, int perMille) => (int)((long)value * perMille / 1000);

    /// <summary>
    /// Returns zero when either input is non-positive. Otherwise the result is at least 1, so a
    /// small positive share never rounds away: 3 at 100 per-mille is 0.3, which becomes 1.
    /// </summary>
    private static int Share(int value, int perMille)
        => value <= 0 || perMille <= 0 ? 0 : IntMath.Max(1, PerMilleOf(value, perMille));

    private static void Shockwave(SystemContext ctx, HealthTable t, IBodyView bodies, EntityId holder, int x, int y, int reachMm, int damage, long now)
    {
        // Candidates come from cells near the origin, then exact squared distance filters them.
        // The reach is squared in long to avoid overflow.
        foreach (int i in CellGrid.Near(ctx.Read<ICellView>(), WorldUnits.CellOf(x, y)))
            if (LiveMonster(t, bodies.Kind, i) && IntGeometry.DistSq(x, y, bodies.X[i], bodies.Y[i]) <= (long)reachMm * reachMm)
                AddedBlow(ctx, t, bodies, holder, i, damage, DamageType.Physical, now);
    }

    /// <summary>Nearest targets within reach, nearest first, ties lowest slot (011).</summary>
    private static void Split(SystemContext ctx, HealthTable t, IBodyView bodies, EntityId holder, int x, int y, in RunEffect fx, int damage, int first, long now)
    {
        // At most four targets, whatever fx.Count says.
        Span<int> hit = stackalloc int[4];
        int count = 0;
        long reachSq = (long)fx.ReachMm * fx.ReachMm;
        var cells = ctx.Read<ICellView>();
        // Each pass is one selection step: it picks the nearest live monster within reach that is
        // not yet chosen and is not first. With distances slot 9:50, slot 2:100 and slot 5:100,
        // the order is 9, 2, 5.
        for (int n = 0; n < fx.Count && n < hit.Length; n++)
        {
            int best = -1; long bestD = long.MaxValue;
            foreach (int j in CellGrid.Near(cells, WorldUnits.CellOf(x, y)))
            {
                // hit[..count] is only the prefix filled so far, so unused zero entries never
                // exclude slot 0.
                if (j == first || !LiveMonster(t, bodies.Kind, j) || hit[..count].IndexOf(j) >= 0) continue;
                long dj = IntGeometry.DistSq(x, y, bodies.X[j], bodies.Y[j]);
                // Equal distance keeps the lower slot. The first candidate always enters because
                // bestD starts at long.MaxValue.
                if (dj <= reachSq && (dj < bestD || (dj == bestD && j < best))) { best = j; bestD = dj; }
            }
            // Stops early once nothing else is in reach.
            if (best < 0) break;
            hit[count++] = best;
        }
        // Each chosen target takes the same damage.
        for (int i = 0; i < count; i++)
            AddedBlow(ctx, t, bodies, holder, hit[i], damage, DamageType.Physical, now);
    }

    private static void AddPatch(HealthTable t, EntityId holder, in RunEffect fx, int x, int y, int damage, long tick)
    {
        // The list is capped at 32 patches. When it is full, the first (oldest) entry is removed
        // before adding.
        var patches = t.RunMods.Patches;
        if (patches.Count == 32) patches.RemoveAt(0);
        // The first pulse comes 10 ticks after placement, and the patch lasts until tick +
        // DurationTicks.
        patches.Add(new RunPatch
        {
            Owner = holder, Modifier = fx.Modifier, X = x, Y = y,
            ReachMm = fx.ReachMm, Damage = damage,
            UntilTick = tick + fx.DurationTicks, NextTick = tick + 10,
        });
    }

    /// <summary>
    /// Compacts in place: survivors are written forward at keep, and the tail is removed at the
    /// end.
    /// </summary>
    private static void PulsePatches(SystemContext ctx, HealthTable t, IBodyView bodies, long now)
    {
        var patches = t.RunMods.Patches;
        if (patches.Count == 0) return;
        var cells = ctx.Read<ICellView>();
        int keep = 0;
        for (int k = 0; k < patches.Count; k++)
        {
            // The local is written back at keep, so an advanced NextTick is kept.
            RunPatch p = patches[k];
            // Patches whose owner is gone or whose UntilTick has passed are dropped. A due pulse
            // at tick == UntilTick still fires.
            if (!ctx.Entities.IsAlive(p.Owner) || ctx.Tick > p.UntilTick) continue;
            if (ctx.Tick >= p.NextTick)
            {
                // NextTick moves by only 10 per pass. A patch lagging far behind pulses every tick
                // until it catches up.
                p.NextTick += 10;
                foreach (int i in CellGrid.Near(cells, WorldUnits.CellOf(p.X, p.Y)))
                    if (LiveMonster(t, bodies.Kind, i) && IntGeometry.DistSq(p.X, p.Y, bodies.X[i], bodies.Y[i]) <= (long)p.ReachMm * p.ReachMm)
                        AddedBlow(ctx, t, bodies, p.Owner, i, p.Damage, DamageType.Fire, now, burn: true);
            }
            patches[keep++] = p;
        }
        patches.RemoveRange(keep, patches.Count - keep);
    }

    /// <summary>One modifier-caused blow (011): it never triggers the holder's own modifiers.</summary>
    private static void AddedBlow(SystemContext ctx, HealthTable t, IBodyView bodies,
        EntityId holder, int i, int damage, DamageType type, long now, bool burn = false)
    {
        // Non-positive damage deals nothing and writes no journal entry.
        if (damage <= 0) return;
        // Typed adjusts damage for the type against slot i and reports the affinity for the
        // journal.
        int final = Typed(t, i, damage, type, out var affinity);
        EntityId target = bodies.EntityAt(i);
        MonsterBlow blow = t.DamageMonster(i, final, ctx.Tick);
        // Adds the dealt amount to the holder's RunMods tally.
        t.RunMods.CountAdded(holder, blow.Dealt);
        t.Journal.Add(new SwingHitEvent(bodies.PlayerAt((int)holder.Index), target, now, blow.Dealt, blow.Killed)
            { Affinity = affinity, Type = type, Immune = blow.Immune, Burn = burn });
        // Sent with no attack id and zero poise. added marks the blow as modifier-caused.
        SendBlow(ctx, target, holder, blow.Dealt, blow.Killed, AttackId.None, 0,
            hurt: true, paid: false, heavy: false, dot: false, counter: false, added: true);
    }

    // ----- supports -----

    private void Support(CommandContext ctx, RuneDef def, EntityId caster, int casterPlayer)
    {
        var bodies = ctx.View<IBodyView>();
        // The caster's slot index, used for range and target queries.
        int caster_ = (int)caster.Index;
        switch (def.Effect)
        {
            case RuneEffect.Lifeline:
            {
                // A negative result means no downed companion in reach, and nothing happens.
                int down = TalentTargets.NearestDowned(bodies, _t, caster_, def.ReachMm, ctx.Tick);
                if (down >= 0) Raise(ctx, bodies, down, def.HealPercent, casterPlayer);
                break;
            }
            case RuneEffect.Taunt:
                Taunt(ctx, bodies, def, caster);
                break;
            case RuneEffect.Bulwark:
            case RuneEffect.Unbroken:
            {
                // Bulwark and Unbroken cover the caster (018).
                SupportKind kind = def.Effect == RuneEffect.Bulwark ? SupportKind.Bulwark : SupportKind.Unbroken;
                // Unlike the default branch, this support carries the rune's reach.
                _t.AddSupport(new Support
                {
                    Target = caster,
                    Kind = kind,
                    Until = ctx.Tick + def.BuffTicks,
                    ReachMm = def.ReachMm,
                }, ctx.Tick);
                break;
            }
            default:
            {
                // Ward and LastLight go to the most hurt companion nearby.
                int hurt = TalentTargets.MostHurt(bodies, _t, caster_, def.ReachMm, ctx.Tick);
                // Any effect that reaches this branch and is not Ward becomes LastLight.
                SupportKind kind = def.Effect == RuneEffect.Ward ? SupportKind.Ward : SupportKind.LastLight;
                _t.AddSupport(new Support
                {
                    Target = bodies.EntityAt(hurt),
                    Kind = kind,
                    Until = ctx.Tick + def.BuffTicks,
                }, ctx.Tick);
                break;
            }
        }
    }

    /// <summary>
    /// Scans slots up to the smaller of the body and table slot counts. Every live monster within
    /// reach of the caster gets its own TauntMessage.
    /// </summary>
    private void Taunt(CommandContext ctx, IBodyView bodies, RuneDef def, EntityId caster)
    {
        int cx = (int)caster.Index;
        long reachSq = (long)def.ReachMm * def.ReachMm;
        for (int i = 0; i < bodies.SlotCount && i < _t.Slots; i++)
        {
            if (bodies.Kind[i] != BodyKind.Monster || _t.HpCol[i] <= 0) continue;
            long dx = bodies.X[i] - bodies.X[cx];
            long dy = bodies.Y[i] - bodies.Y[cx];
            // Compares squared distance against squared reach, so no square root is needed.
            if (dx * dx + dy * dy > reachSq) continue;
            var taunt = new TauntMessage(caster, def.Threat, def.Taunt);
            ctx.Send(bodies.EntityAt(i), ref taunt);
        }
    }

    /// <summary>
    /// Returns the possibly changed outcome and damage. Ward is checked before Bulwark, so a ward
    /// takes the hit before Bulwark can reduce it.
    /// </summary>
    private static (StrikeOutcome, int) Supported(HealthTable t, IBodyView bodies, CombatTuning tuning,
        in PendingHit p, int i, StrikeOutcome outcome, int damage, long tick)
    {
        // Zero damage or no active supports passes through unchanged and skips the lookups.
        if (damage <= 0 || t.SupportCount == 0) return (outcome, damage);
        // Ward eats a struck hit whole (013).
        if (t.TakeWard(p.Defender, tick)) return (StrikeOutcome.Warded, 0);
        // Bulwark chips a hit or a broken guard down to guard chip damage (018).
        if ((outcome == StrikeOutcome.Hit || outcome == StrikeOutcome.GuardBroken)
            && t.Bulwarked(bodies, i, p.X0, p.Y0, tick))
            return (StrikeOutcome.Bulwarked, damage * tuning.GuardChipPercent / 100);
        // Bulwark only reduces Hit and GuardBroken outcomes. For example, 200 damage with a
        // GuardChipPercent of 25 becomes 50.
        return (outcome, damage);
    }

    /// <summary>
    /// Brings slot i back from downed: HP becomes percent of max, at least 1. Max 500 at 30% gives
    /// 150, and max 50 at 1% gives 0, which rises to 1.
    /// </summary>
    private void Raise(CommandContext ctx, IBodyView bodies, int i, int percent, int raiser, int helpers = 1)
    {
        var cols = _t;
        int max = cols.MaxHpCol[i];
        cols.HpCol[i] = max * percent / 100 is int rise ? (rise < 1 ? 1 : rise) : 1;
        // Clears the rise timers and the reviving flag. Downed is decremented, so the slot is
        // expected to be downed on entry.
        cols.RiseAt[i] = 0;
        cols.AutoRiseAt[i] = 0;
        cols.Revive.Reviving[i] = false;
        cols.Downed--;
        cols.ClearHits(i);
        // Restores a fresh action set capped by the slot's current stamina cap.
        cols.SetActions(i, PlayerActions.Fresh(HealthTable.StaminaCap(ctx.View<IStatView>(), cols, i)));
        // Puts the guard timestamps far in the past while leaving headroom so later subtraction
        // cannot overflow long.
        cols.GuardStart[i] = cols.GuardJudged[i] = long.MinValue / 4;
        // Grace runs 101 ticks from now. SurfaceEffects skips fire burns on players during grace.
        cols.Revive.GraceUntil[i] = ctx.Tick + 1 + 100;
        cols.Revive.ReviveCount++;
        cols.Journal.Add(new PlayerRevivedEvent(bodies.PlayerAt(i), raiser, helpers, cols.HpCol[i]));
        var revived = new RevivedMessage(helpers) { Run = cols.RunDown.Rules.Active };
        ctx.Send(bodies.EntityAt(i), ref revived);
        // Sends the revive wear alongside the revived message.
        ctx.Send(bodies.EntityAt(i), new WearMessage(DurabilityRules.ReviveWear));
    }

    // ----- ground hazards (015) -----

    private static void SurfaceEffects(SystemContext ctx, HealthTable t, IBodyView bodies, CombatTuning tuning, long now)
    {
        ISurfaceView surfaces = ctx.Read<ISurfaceView>();
        long tick = ctx.Tick;
        // Nothing runs without surface chunks. Fire burns every 10 ticks and rot heals every 50,
        // so a tick like 50 does both.
        if (surfaces.ChunkCount == 0) return;
        bool burnBeat = tick % 10 == 0;
        bool heal = tick % 50 == 0;
        if (!burnBeat && !heal) return;
        IBrainView brain = ctx.Read<IBrainView>();
        var kinds = bodies.Kind;
        var xs = bodies.X; var ys = bodies.Y;
        // Bounded by the smaller of the table slots and the kind span.
        int n = IntMath.Min(t.Slots, kinds.Length);
        for (int i = 0; i < n; i++)
        {
            // Gen 0 marks an empty slot, and dead slots are skipped too.
            if (t.Gen[i] == 0 || t.HpCol[i] <= 0) continue;
            BodyKind kind = kinds[i];
            if (kind != BodyKind.Player && kind != BodyKind.Monster) continue;
            SurfaceType surface = surfaces.TypeAt(xs[i], ys[i]);
            if (surface == SurfaceType.Fire && burnBeat)
            {
                EntityId e = bodies.EntityAt(i);
                if (kind == BodyKind.Player)
                {
                    // Players are spared while down, in revive grace or in a door fade. The burn
                    // is scaled at a full 1000 per-mille.
                    if (!t.IsDown(i, tick) && !t.Revive.InGrace(i, tick) && !bodies.InDoorFade(i, tick)) BurnPlayer(ctx, t, bodies, tuning, i,
                        Surfaces.BurnDamage(t.MaxHpCol[i], surfaces.Wet(e, tick), 1000), now);
                }
                else
                {
                    // Rot-grown monsters take 1500 per-mille. Others convert a percent to
                    // per-mille, so 80% becomes 800.
                    int per = brain.RotGrown(i) ? 1500 : brain.FireDamagePercent(i) * 10;
                    int final = Surfaces.BurnDamage(t.MaxHpCol[i], surfaces.Wet(e, tick), per);
                    MonsterBlow blow = t.DamageMonster(i, final, tick);
                    // The burn has no attacker and is sent as damage over time.
                    SendBlow(ctx, e, EntityId.None, blow.Dealt, blow.Killed, AttackId.None, 0,
                        hurt: true, paid: false, heavy: false, dot: true, counter: false, added: false);
                }
            }
            else if (surface == SurfaceType.Rot && heal && kind == BodyKind.Monster
                && brain.RotGrown(i) && t.HpCol[i] < t.MaxHpCol[i])
            {
                // Heals 0.5% of max HP, at least 1. Max 1000 heals 5, and max 150 gives 0, which
                // rises to 1.
                t.Heal(i, (int)IntMath.Max(1, (long)t.MaxHpCol[i] * 5 / 1000));
            }
        }
    }

    /// <summary>
    /// Armour is applied first. The burn is then journaled and logged as a plain hit with no
    /// attack, and HP is reduced. Zero or less HP downs the player unless Spared.
    /// </summary>
    private static void BurnPlayer(SystemContext ctx, HealthTable t, IBodyView bodies, CombatTuning tuning, int i, int damage, long now)
    {
        EntityId e = bodies.EntityAt(i);
        int player = bodies.PlayerAt(i);
        damage = StatMath.AfterArmour(damage, ctx.Read<IStatView>().At(i, e.Generation).ArmourPerMille);
        if (damage <= 0) return;
        // All three time fields are now, since a burn has no wind-up or rewind.
        t.Journal.Add(new StrikeJudgedEvent(player, e, now, now, now, StrikeOutcome.Hit, damage));
        t.LogHit(i, new TakenHit(e, AttackId.None, damage, StrikeOutcome.Hit));
        t.HpCol[i] -= damage;
        // Spared lets a player stay at zero or below without being downed.
        if (t.HpCol[i] > 0 || t.Spared(e, ctx.Tick)) return;
        t.DownPlayer(i, ctx.Tick, tuning);
        t.Journal.Add(new PlayerDownEvent(player, e, t.RiseAt[i])
        {
            KillerKind = KillerKind.None,
            Attack = AttackId.None,
            AutoRiseAtTick = t.AutoRiseAt[i],
            Hits = t.LastHits(i),
        });
        // The died message and the death wear both go to the player's own entity.
        var died = t.PlayerDied(e);
        ctx.Send(e, ref died);
        ctx.Send(e, new WearMessage(DurabilityRules.DeathWear));
    }

    /// <summary>
    /// Weakens a striker's damage while the surface view reports it rot-weakened. Rot-grown
    /// strikers are exempt, and a missing surface view leaves damage untouched.
    /// </summary>
    private static int RotWeakenedDamage(HealthTable t, EntityId striker, int damage, long tick)
    {
        ISurfaceView surfaces = t.Surfaces?.Value;
        if (surfaces == null || !surfaces.RotWeakened(striker, tick)) return damage;
        int s = (int)striker.Index;
        IBrainView brain = t.Brain?.Value;
        if (brain != null && brain.RotGrown(s)) return damage;
        return Surfaces.Weakened(damage);
    }

    private static void BrandIgnites(CommandContext ctx, EntityId attacker, int x, int y, byte facing)
    {
        var dungeon = ctx.View<IDungeonView>();
        if (!dungeon.CarriesBrand(attacker)) return;
        IntGeometry.OctantVector(facing, out int dx, out int dy);
        // Scales the octant vector to length 1000, so diagonal steps reach as far as straight
        // ones.
        IntGeometry.ScaleTo(dx, dy, 1000, out int fx, out int fy);
        // Ignites only, a fixed step ahead along the facing.
        var ignite = Surfaces.Circle(SurfaceType.Fire, x + fx, y + fy, 0,
            SurfaceSource.Brand, 0) with { IgniteOnly = true };
        ctx.Send(attacker, ref ignite);
    }

    /// <summary>
    /// Registers the chops system in the Resolution phase, ordered after combat/resolve and
    /// combat/revive. HealthTable is its only declared write.
    /// </summary>
    private void BuildChops(IModuleBuilder b) => b
        .System("chops", Phase.Resolution, LandChops)
        .Reads<IBodyView>().Reads<ITalentView>().Reads<IStatView>().Reads<ILoadoutView>()
        .Reads<ICellView>().Reads<ITuningView>().Reads<IDungeonView>()
        .Reads<IBrainView>().Reads<ISurfaceView>().Reads<IZoneView>()
        .Writes<HealthTable>().After("combat/resolve").After("combat/revive");

    /// <summary>
    /// Stamps the press time and both rewinds, then captures the imbue at press time before
    /// queueing the chop.
    /// </summary>
    private void Pend(CommandContext ctx, PendingChop c, long now, long judged, long counterJudged)
    {
        c.PressMs = now;
        c.RewindMs = RewindOf(now, judged);
        c.CounterRewindMs = RewindOf(now, counterJudged);
        c.Imbue = _t.Imbues.At(c.Attacker, ctx.Tick);   // the press's element
        _t.AddChop(c);
    }

    private static bool Swept<TReach>(IBodyView bodies, int i, long judged, long now,
        MeleeSweep sweep, in TReach reach, out int mx, out int my) where TReach : struct, IReachTest
    {
        // Tests each sweep sample at the position rewound to that sample's time, and stops at the
        // first one the reach covers.
        for (int s = 0; s < sweep.Count; s++)
        {
            bodies.PositionAt(i, sweep.At(s, judged, now), out mx, out my);
            // A fresh copy per sample, so any state Reaches changes does not carry into the next
            // sample.
            var r = reach;
            if (r.Reaches(mx, my)) return true;
        }
        // On a miss the out positions are zeroed.
        mx = my = 0;
        return false;
    }

    /// <summary>Judged state-ms rewind (00005): milliseconds since judgment, clamped to the int range.</summary>
    private static int RewindOf(long now, long judged)
    {
        // Negative gaps clamp to 0 and gaps too large for int clamp to int.MaxValue. For example,
        // now 5000 and judged 4200 give 800.
        long r = now - judged;
        return r < 0 ? 0 : r > int.MaxValue ? int.MaxValue : (int)r;
    }

    /// <summary>One elemental cast resolving (003): the first target is the monster nearest along
    /// the held aim at its judged position, ties lowest slot.</summary>
    private static void Chain(SystemContext ctx, HealthTable t, IBodyView bodies, RuneDef def, in PendingRune p, long now)
    {
        ICellView cells = ctx.Read<ICellView>();
        int a = (int)p.Attacker.Index;
        // Positions for the bolt are read at this rewound time.
        long judged = now - p.RewindMs;                       // pre-move state (00005)
        // Counts every standing monster the lane covers now; the bolt lands on the nearest covered at judgment.
        int ax = bodies.X[a], ay = bodies.Y[a];
        p.Aim.Direction(bodies.Facing[a], out int dx, out int dy);
        int cell = CellGrid.CellOf(cells, a, ax, ay);
        var kindBolt = bodies.Kind;
        int landed = 0;
        int bolt = -1; long bestP = long.MaxValue;
        foreach (int i in CellGrid.Near(cells, cell))
        {
            // Guards both the kind span and the table bounds before indexing HpCol.
            if (i >= kindBolt.Length || kindBolt[i] != BodyKind.Monster || i >= t.Slots || t.HpCol[i] <= 0) continue;
            // landed uses current positions, while the bolt target below uses judged positions, so
            // the two can disagree.
            if (def.Covers(bodies.X[i], bodies.Y[i], ax, ay, dx, dy)) landed++;
            bodies.PositionAt(i, judged, out int jx, out int jy);
            if (!def.Covers(jx, jy, ax, ay, dx, dy)) continue;
            // The projection of the judged offset onto the aim, divided by 1000. The smallest
            // value wins, and ties go to the lower slot.
            long along = ((long)(jx - ax) * dx + (long)(jy - ay) * dy) / 1000;
            if (along < bestP || (along == bestP && i < bolt)) { bolt = i; bestP = along; }
        }
        // With no covered target, first is 0 and nothing lands. Otherwise the overcharged cast
        // damage goes to LandCast.
        int first = bolt < 0 ? 0 : LandCast(ctx, t, bodies, def, in p, bolt, ax, ay,
            Overcharged(ctx, t, def, in p, CastDamage(ctx, t, def, in p)), judged, now);
        // Traced once (003).
        t.Journal.Add(new AttackJudgedEvent(p.Player, now, judged, first, landed)
            { Attack = AttackCodes.For(ctx.Defs).Of(def.Id) });
    }

    private static int LandCast(SystemContext ctx, HealthTable t, IBodyView bodies, RuneDef def,
        in PendingRune p, int first, int fromX, int fromY, int damage, long judged, long now)
    {
        ICellView cells = ctx.Read<ICellView>();
        ISurfaceView surfaces = ctx.Read<ISurfaceView>();
        var kindSpan = bodies.Kind;
        // Extra jumps after the first target, and only for Chain runes.
        int chain = def.Effect == RuneEffect.Chain ? def.ChainJumps : 0;
        bool railConducted = false;
        Span<int> hit = stackalloc int[10];
        int hits = 0;
        int target = first;
        while (target >= 0)
        {
            bodies.PositionAt(target, judged, out int tx, out int ty);
            // The hit buffer holds at most 10 targets.
            hit[hits++] = target;
            // 012: lightning lands harder on a wet or conducting target.
            int per = damage;
            // Lightning deals 25% more to a wet or conducting target, so 80 becomes 100. The first
            // such boost on a Chain rune also adds one jump, once per cast.
            if (def.DamageType == DamageType.Lightning && (surfaces.Wet(bodies.EntityAt(target), ctx.Tick)
                || Conducts(t, p.Attacker, target, ctx.Tick)))
            {
                per = (int)((long)per * 1250 / 1000);
                if (!railConducted && def.Effect == RuneEffect.Chain) { chain++; railConducted = true; }
            }
            // The offset passed runs from the target back toward the previous source.
            Land(ctx, t, bodies, def, in p, target, fromX - tx, fromY - ty, per, now);
            // Flashpoint fires only on the first target and gets the undiminished damage.
            if (hits == 1) Flashpoint(ctx, t, bodies, def, in p, target, tx, ty, damage, judged, now);
            // With chain 2, hits 1, 2 and 3 land, and the loop stops after the third.
            if (hits > chain || hits == hit.Length) break;          // lane paid out / cap reached
            // Each jump keeps the larger of the rune's chain per-mille and the Conductor passive.
            // At 700, 100 becomes 70 and then 49. The lightning bonus is not compounded, because
            // per is computed from damage.
            damage = (int)((long)damage * IntMath.Max(def.ChainPerMille,
                t.Passive(p.Attacker, TalentEffect.Conductor)) / 1000);  // 003's chain step
            // Searches from the last target's judged position and excludes every slot already hit.
            // A result of -1 ends the loop.
            target = NearestUnhit(t, cells, bodies, kindSpan, tx, ty, def.ChainRangeMm, judged, hit[..hits]);
            fromX = tx; fromY = ty;
        }
        return hits;
    }

    private static int NearestUnhit(HealthTable t, ICellView cells, IBodyView bodies, System.ReadOnlySpan<BodyKind> kind,
        int x, int y, int range, long judged, System.ReadOnlySpan<int> hit)
    {
        int bestIndex = -1;
        // best starts at range² + 1, so any distance up to exactly range² is accepted.
        long range2 = (long)range * range + 1;
        long best = range2;
        foreach (int i in CellGrid.Near(cells, WorldUnits.CellOf(x, y)))
        {
            if (i >= kind.Length || kind[i] != BodyKind.Monster || i >= t.Slots || t.HpCol[i] <= 0) continue;
            if (hit.Contains(i)) continue;                  // once per lane (003)
            bodies.PositionAt(i, judged, out int mx, out int my);
            long dx = mx - x; long dy = my - y;
            long d = dx * dx + dy * dy;
            if (d < best || (d == best && i < bestIndex)) { best = d; bestIndex = i; }
        }
        return bestIndex;
    }

    // ----- corpse burns (011) -----

    private static void Burns(SystemContext ctx)
    {
        // Compacts Running in place: due entries take one step, entries not yet due are kept
        // unchanged, and entries for a dead or missing target are dropped.
        HealthTable t = ctx.Write<HealthTable>();
        if (t.Burns.Count == 0) return;
        long now = Rewind.StateMs(ctx.Tick);
        int keep = 0;
        for (int b = 0; b < t.Burns.Count; b++)
        {
            Burn burn = t.Burns.Running[b];
            int c = (int)burn.Target.Index;
            if (!t.Has(burn.Target) || t.HpCol[c] <= 0) continue;
            if (burn.Next > ctx.Tick) { t.Burns.Running[keep++] = burn; continue; }
            // Splits what is left evenly over the remaining steps, so the last step takes the
            // remainder. Left 10 over 3 steps deals 3, then 3, then 4.
            int portion = IntMath.Max(0, burn.Left / burn.Steps);
            burn.Left -= portion;
            burn.Steps--;
            // Steps are 25 ticks apart.
            burn.Next += 25;
            if (portion > 0)
            {
                MonsterBlow blow = t.DamageMonster(c, portion, ctx.Tick);
                t.Journal.Add(new SwingHitEvent(burn.Player, burn.Target, now, blow.Dealt, blow.Killed)
                { Attack = burn.Attack, Type = burn.Type, Burn = true, Immune = blow.Immune });
                SendBlow(ctx, burn.Target, burn.Attacker, blow.Dealt, blow.Killed, burn.Attack,
                    poise: 0, hurt: true, paid: burn.Paid, heavy: false, dot: true, counter: false, added: false);
                // A burn that kills its target is dropped.
                if (blow.Killed) continue;
            }
            if (burn.Steps > 0) t.Burns.Running[keep++] = burn;
        }
        // Entries beyond keep are left in the array but fall outside Count.
        t.Burns.Count = keep;
    }

    /// <summary>
    /// Registers three test commands, each with a validator, an executor, a writer and a reader.
    /// Each reader must read fields in the same order its writer writes them.
    /// </summary>
    private void BuildTestHooks(IModuleBuilder b)
    {
        b.Command<TestRevivingCommand>("hg.test-reviving",
            ValidateTestReviving, ExecuteTestReviving,
            static (w, c) => w.WriteBool(c.On), static (ref SimReader r) => new TestRevivingCommand(r.ReadBool()));
        b.Command<TestKillCommand>("hg.test-kill",
            ValidateTestKill, ExecuteTestKill,
            static (w, c) => w.WriteBool(c.All), static (ref SimReader r) => new TestKillCommand { All = r.ReadBool() });
        b.Command<TestBlowCommand>("hg.test-blow",
            ValidateTestBlow, ExecuteTestBlow,
            static (w, c) => { w.WriteInt32(c.Percent); w.WriteUInt32(c.Species); w.WriteBool(c.Heavy); },
            static (ref SimReader r) => new TestBlowCommand(r.ReadInt32()) { Species = r.ReadUInt32(), Heavy = r.ReadBool() });
    }
}
