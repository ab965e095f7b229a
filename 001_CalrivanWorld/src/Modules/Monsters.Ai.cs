using System;
using System.Buffers.Binary;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

internal sealed partial class MonstersModule : IModule
{
    /// <summary>Lands a brain move: a healing move blooms; any other deals its strike, then sows a
    /// spore pool, sheds embers or rouses the camp as the move's landing says.</summary>
    private static void LandBrainMove(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, int i, EntityId self, in MonsterAttack attack)
    {
        // With no brain move found, the landing is None and only the plain strike happens.
        var landing = BrainMoveOf(t, i, attack.Id)?.Landing ?? BrainLanding.None;
        if ((landing & BrainLanding.Heal) != 0)
        {
            // A healing move returns here and deals no strike, pool, embers or rousing.
            Bloom(ctx, t, bodies, health, i, attack.RadiusMm);
            return;
        }
        // The strike is scaled by the monster's own strike value.
        int dmg = (int)IntMath.Max(1, (long)StrikeOf(t, i) * attack.DamagePercent / 100);
        // The long cast keeps the product from overflowing. Strike 40 at 25% gives 10. Strike 3 at
        // 20% gives 0, which is raised to 1, so a strike is never zero.
        var hit = LandStrike(t, i, bodies.X[i], bodies.Y[i], in attack, dmg, ctx.Tick);
        ctx.Send(self, hit);
        if ((landing & BrainLanding.SporePool) != 0) // a shower's spread is moving footing
        {
            // The pool sits at the landed strike's origin and takes its half-width.
            var sown = Hazards.Spawn(HazardKind.SporePool, hit.X0, hit.Y0, t.Strike(i), attack.Id, hit.HalfWidthMm);
            ctx.Send(self, sown);
        }
        if ((landing & BrainLanding.Embers) != 0) ShedEmbers(ctx, t, i, self, attack.Id);
        if ((landing & BrainLanding.RouseCamp) != 0) RouseCamp(t, bodies, i, ctx.Tick);
    }

    private static void EndRecover(
        BrainTable t, IBodyView bodies, int i, int x, int y, long tick)
    {
        // Poise breaks clear first — a backed-off body is still hittable.
        EndPoiseBreak(t, i, tick);
        var b = t.Sp[i].Brain;
        // BackOff: once recovered, the monster backs off for `BackOffTicks`, optionally only
        // while its target is still within `BackOffWithinMm`.
        if (b is not { BackOffTicks: > 0 } || t.Camp[i] == -2) return;
        if (b.BackOffWithinMm > 0)
        {
            int ti = (int)t.Target[i].Index;
            // A stale or out-of-range target cancels the back-off rather than using another body's
            // position.
            if (ti >= bodies.SlotCount || bodies.Generation[ti] != t.Target[i].Generation) return;
            long dx = bodies.X[ti] - x, dy = bodies.Y[ti] - y;
            if (dx * dx + dy * dy > Range2(b.BackOffWithinMm)) return; // target's left the spot
        }
        // Back-off runs from the recovery tick, not from when the move started.
        t.BackUntil[i] = tick + b.BackOffTicks;
    }

    /// <summary>A floor's step summons its Species to the slot's Live circle. The Species must be
    /// known, the count 1..8, a dungeon active, and the named slot present and Live; the spawn point
    /// must accept a monster body and its health.</summary>
    private CommandResult ValidateSummon(CommandReadContext ctx, SummonToSlotCommand c)
    {
        if (Species.Find(c.Species) == null) return CommandResult.Reject("monsters.unknown-species");
        if (c.Count is < 1 or > 8) return CommandResult.Reject("monsters.bad-count");
        var dungeon = ctx.View<IDungeonView>();
        if (!dungeon.Active) return CommandResult.Reject("dungeon.none");
        int s = dungeon.Data.SlotIndex(c.Slot);
        if (s < 0) return CommandResult.Reject("dungeon.no-such-object");
        if (dungeon.Slot(s) != EncounterSlotState.Live) return CommandResult.Reject("dungeon.bad-slot-step");
        var at = dungeon.Data.Slots[s];
        // The body is checked at the slot point first. Health is only checked if the body passes,
        // and the first rejection is returned.
        var bodies = ctx.Check(new AddBodyCommand(EntityId.None, BodyKind.Monster, at.X, at.Y));
        return bodies.Ok ? ctx.Check(new AddHealthCommand(EntityId.None, 100)) : bodies;
    }

    /// <summary>Summons `Count` monsters of the Species into the slot's circle. A dead called monster
    /// of this Species and this slot is recalled first; otherwise a new one is created at the host's
    /// level offset and with its party. Finally the summoned-through counter advances to `Called`.</summary>
    private void ExecuteSummon(CommandContext ctx, SummonToSlotCommand c)
    {
        var dungeon = ctx.View<IDungeonView>();
        // This relies on validation having found the slot, so SlotIndex is not negative here.
        var at = dungeon.Data.Slots[dungeon.Data.SlotIndex(c.Slot)];
        var species = Species.Find(c.Species);
        var tuning = ctx.View<ITuningView>().Tuning;
        int host = _t.SlotMonster(c.Slot);
        // With no host monster in the slot, the level offset is 0.
        int level = host < 0 ? 0 : _t.LevelOffsetOf(host);
        var resolver = ctx.View<IZoneView>().Zone.Collision;
        var bodies = ctx.View<IBodyView>();
        int ti = (int)c.Target.Index;
        // Noticing only happens when the target is a current player body.
        bool watching = ti < bodies.SlotCount && bodies.Generation[ti] == c.Target.Generation && bodies.Kind[ti] == BodyKind.Player;

        var inRoom = _t.Sows.Called;
        // memberAt carries over between iterations, so each Called row is examined once across the
        // whole summon. A row recalled for one member is never picked again for the next.
        int memberAt = 0;
        for (int j = 0; j < c.Count; j++)
        {
            // a row of this Species and this slot whose Monster is Dead → revive it (RECALLED) ---
            int recalled = -1;
            while (memberAt < inRoom.Count && recalled < 0)
            {
                int i = (int)inRoom[memberAt].Index;
                // Has skips Called entries whose entity no longer belongs to the table.
                if (_t.Has(inRoom[memberAt]) && _t.StateCol[i] == MonsterState.Dead && _t.SlotCol[i] == c.Slot && _t.SpeciesCol[i] == species.Hash) recalled = i;
                memberAt++;
            }
            if (recalled >= 0)
            {
                var id = new EntityId((uint)recalled, _t.Gen[recalled]);
                SpotIn(ctx, id, at.X, at.Y, at.RadiusMm, out int rx, out int ry);
                resolver.Resolve(ref rx, ref ry);
                _t.Recall(recalled, rx, ry);
                if (watching) Notice(_t, bodies, recalled, rx, ry, c.Target, ctx.Tick);
                ctx.Send(id, new RespawnedMessage(rx, ry)); // same reset a spawner→Monster revive gets
            }
            else
            {
                var id = ctx.Entities.Create();
                SpotIn(ctx, id, at.X, at.Y, at.RadiusMm, out int x, out int y);
                resolver.Resolve(ref x, ref y);
                _t.Add(id, x, y, HoldAsideMm, species);
                recalled = (int)id.Index;
                // Summoned monsters get camp -3 rather than a camp from NewCamp.
                _t.SetCamp(recalled, -3);
                _t.SlotCol[recalled] = c.Slot;
                _t.SetLevelOffset(recalled, level, Rules);
                if (host >= 0) _t.CopyParty(recalled, host); // the same composition as its host
                // The new row joins Called, which is the same list being scanned. It is alive, so
                // later iterations pass over it, and a future summon can recall it once it dies.
                _t.Sows.Called.Add(id);
                if (watching) Notice(_t, bodies, recalled, x, y, c.Target, ctx.Tick);
                ctx.Issue(new AddBodyCommand(id, BodyKind.Monster, x, y));
                ctx.Issue(new AddHealthCommand(id, _t.MaxHpOf(recalled, tuning)));
            }
        }
        // SummonedThrough only moves forward; an equal or lower Called leaves it unchanged.
        if (c.Called > _t.Sows.SummonedThrough) _t.Sows.SummonedThrough = c.Called;
    }

    // Boss fights -------------------------------------------------------

    /// <summary>A boss's phase move: when the monster holds a slot and its boss data names a summon
    /// for the move, a pack of Min..Max of that Species is queued for the slot; the boss then recovers.</summary>
    private static void LandPhaseMove(SystemContext ctx, BrainTable t, int i, EntityId self, in MonsterAttack move)
    {
        long tick = ctx.Tick;
        uint slot = t.SlotCol[i];
        // A slot of 0 means no slot is held, so nothing is summoned.
        BossSummon? summon = slot != 0 ? t.Sp[i].Boss?.Summon(t.Sp[i].Roles[t.Sp[i].Script.PhaseMoveIndex]) : null;
        if (summon != null)
        {
            // Min..Max is inclusive: with Min 2 and Max 4 the bound is 3, giving 2..4. The draw is
            // keyed by the boss and the tick.
            int count = summon.Min + (int)ctx.Rng.Below(self, (uint)tick, (uint)(summon.Max - summon.Min + 1));
            t.Sows.Summon(new MonsterSummon(tick, slot, summon.SpeciesHash, count, t.Target[i]));
        }
        // The boss recovers whether or not a summon was queued.
        t.StateCol[i] = MonsterState.Recover;
        t.StateUntil[i] = tick + move.RecoverTicks;
    }

    /// <summary>A boss's charge run ends: the charge clock restarts and the boss recovers. A pillar it
    /// reached that has taken fewer than two rams is rammed and the boss lands after it; otherwise the
    /// charge's follow-up move sets the recovery.</summary>
    internal static void EndRun(BrainTable t, int i, int row, long tick)
    {
        // `row` is the caller's single `Monster == self` search — the one caller already holds it.
        var rows = t.Sows;
        var script = t.Sp[i].Script; // non-null while boss-moves (detected by the caller)
        // The pillar is read before RunPillar is cleared below; reversing the two would always
        // take the follow-up path.
        int pillar = rows.RunPillar[row];
        RestartScriptClock(t, i, script.ChargeMove, tick);
        rows.RunPillar[row] = -1;
        t.StateCol[i] = MonsterState.Recover;
        // A pillar is rammed at most twice per row. The third time the boss reaches it, the
        // charge's follow-up move applies instead.
        if (pillar >= 0 && rows.Rams(row, pillar) < 2)
        {
            rows.Ram(row, pillar);
            t.ActionCol[i] = 7; // = LandAfterRamSlot
            // Landing after a ram takes a fixed 150 ticks instead of the follow-up move's
            // recovery.
            t.StateUntil[i] = tick + 150;
        }
        else
        {
            var land = t.Sp[i].Move(script.Moves[script.ChargeMove].ThenIndex);
            t.ActionCol[i] = (byte)land.Id;
            t.StateUntil[i] = tick + land.RecoverTicks;
        }
    }

    /// <summary>After thinking, a charging boss's lob column takes its row's broken-pillar mask.</summary>
    internal static void ChargeAfterThink(BrainTable t, int i)
    {
        t.LobCol[i] = t.Sows.BrokenMask(t.Sows.Row(new EntityId((uint)i, t.Gen[i])));
    }

    /// <summary>This step's perfect <see cref="GuardedBlowMessage"/>s: a recovering boss whose current
    /// action is a script move that opens to a guard is punished — its action becomes GuardPunish and
    /// its recovery restarts from the move's own recover time.</summary>
    private static void GuardOpenings(SystemContext ctx, BrainTable t)
    {
        var blows = ctx.Messages<GuardedBlowMessage>();
        for (int k = 0; k < blows.Count; k++)
        {
            var env = blows[k];
            // Only perfect blows on monsters in the table count.
            if (!env.Payload.Perfect || !t.Has(env.Entity)) continue;
            int i = (int)env.Entity.Index;
            if (t.Sp[i].Script is not { } script || t.StateCol[i] != MonsterState.Recover) continue;
            foreach (var tell in script.Moves)
            {
                var squeeze = t.Sp[i].Move(tell.RoleIndex);
                // The first script move whose role matches the current action decides the
                // punishment. Moves that don't open to a guard are passed over.
                if (!tell.GuardOpens || t.ActionCol[i] != (byte)squeeze.Id) continue;
                t.ActionCol[i] = 8; // = GuardPunish
                // Recovery restarts from this tick, replacing whatever time was left.
                t.StateUntil[i] = ctx.Tick + squeeze.RecoverTicks;
                break;
            }
        }
    }

    /// <summary>After a wipe: every boss row's phase and timed script clocks are zeroed, and every
    /// row's run pillar is cleared.</summary>
    private static void ResetChargesAfterWipe(BrainTable t)
    {
        var rows = t.Sows;
        for (int row = 0; row < rows.Count; row++)
        {
            int i = (int)rows.Monster[row].Index;
            var bs = t.Bosses.Of(i);
            if (bs != null)
            {
                bs.Phase = 0;
                var script = t.Sp[i].Script;
                for (int k = 0; k < script.Moves.Length; k++)
                {
                    int c = script.TimedClock(k);
                    // A TimedClock of 0 means the move has no timed clock. Other values are
                    // 1-based indexes into ScriptRowClocks.
                    if (c > 0) bs.Clock[ScriptRowClocks[c - 1]] = 0;
                }
            }
            // Run pillars are cleared for every row, not only for rows with boss data.
            rows.RunPillar[row] = -1;
        }
    }

    public void Build(IModuleBuilder b)
    {
        b.DefType("species", MonsterSpeciesDef.Parse);
        b.DefType("attack", AttackDef.Parse);
        Species = MonsterSpecies.From(b.Defs);
        Rules = StatsModule.RulesFrom(b.Defs);
        b.Table(_t);                                       // save order: table first
        b.View<IBrainView, BrainTable>(_t);
        _talents = b.ViewLater<ITalentView>();
        b.Command<PopulateCommand>("hg.populate", ValidatePopulate, ExecutePopulate,
            (w, c) => w.WriteInt32(c.Count), (ref SimReader r) => new PopulateCommand(r.ReadInt32()));
        b.Command<SpawnMonsterCommand>("hg.spawn-monster", ValidateSpawn, ExecuteSpawn,
            (w, c) => { w.WriteInt32(c.X); w.WriteInt32(c.Y); },
            (ref SimReader r) => new SpawnMonsterCommand(r.ReadInt32(), r.ReadInt32()));
        b.Command<SpawnCampCommand>("hg.spawn-camp", ValidateCamp, ExecuteCamp,
            (w, c) =>
            {
                w.WriteInt32(c.X); w.WriteInt32(c.Y); w.WriteInt32(c.RadiusMm); w.WriteInt32(c.Count);
                w.WriteInt32(c.LeashMm); w.WriteUInt32(c.Species); w.WriteInt32(c.Level);
            },
            (ref SimReader r) => new SpawnCampCommand(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(),
                r.ReadInt32()) { Species = r.ReadUInt32(), Level = r.ReadInt32() });
        b.Command<SpawnNightMembersCommand>("hg.spawn-night-members", ValidateNightMembers, ExecuteNightMembers,
            (w, c) => w.WriteInt32(c.Camp), (ref SimReader r) => new SpawnNightMembersCommand(r.ReadInt32()));
        b.Command<SpawnHoldPoolCommand>("hg.spawn-hold-pool", ValidateHoldPool, ExecuteHoldPool,
            (w, c) => { w.WriteUInt32(c.Site); w.WriteInt32(c.X); w.WriteInt32(c.Y); w.WriteUInt32(c.Species); w.WriteInt32(c.Count); },
            (ref SimReader r) => new SpawnHoldPoolCommand(r.ReadUInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadUInt32(), r.ReadInt32()));
        b.Command<TestWolfCommand>("hg.test-wolf", ValidateTestWolf, ExecuteTestWolf,
            (w, c) => { w.WriteByte((byte)c.Op); w.WriteInt32(c.Dx); w.WriteInt32(c.Dy); w.WriteUInt32(c.Species); },
            (ref SimReader r) => new TestWolfCommand((TestWolfOp)r.ReadByte(), r.ReadInt32(), r.ReadInt32()) { Species = r.ReadUInt32() });
        BuildAdmin(b);
        b.Command<SpawnEncounterCommand>("hg.spawn-encounter", ValidateEncounter, ExecuteEncounter,
            (w, c) =>
            {
                w.WriteUInt32(c.Slot); w.WriteUInt32(c.Species); w.WriteInt32(c.Count); w.WriteInt32(c.LeashMm);
                w.WriteInt32(c.LevelOffset); w.WriteInt32(c.HealthPerMille); w.WriteInt32(c.DamagePerMille);
                w.WriteBool(c.Hunt); w.WriteInt32(c.ExtraPatterns);
            },
            (ref SimReader r) => new SpawnEncounterCommand(r.ReadUInt32(), r.ReadUInt32(), r.ReadInt32(), r.ReadInt32())
            {
                LevelOffset = r.ReadInt32(), HealthPerMille = r.ReadInt32(), DamagePerMille = r.ReadInt32(),
                Hunt = r.ReadBool(), ExtraPatterns = r.ReadInt32(),
            });
        b.Command<SetCopyScaleCommand>("hg.copy-scale", ValidateCopyScale, ExecuteCopyScale,
            (w, c) => { w.WriteInt32(c.HealthPerMille); w.WriteInt32(c.DamagePerMille); },
            (ref SimReader r) => new SetCopyScaleCommand(r.ReadInt32(), r.ReadInt32()));
        // A floor's step: monsters summoned into the slot's Live circle.
        b.Command<SummonToSlotCommand>("hg.summon-to-slot", ValidateSummon, ExecuteSummon,
            (w, c) => { w.WriteUInt32(c.Slot); w.WriteUInt32(c.Species); w.WriteInt32(c.Count); w.WriteEntity(c.Target); w.WriteInt64(c.Called); },
            (ref SimReader r) => new SummonToSlotCommand(r.ReadUInt32(), r.ReadUInt32(), r.ReadInt32(), r.ReadEntity()) { Called = r.ReadInt64() });
        b.System("cleared", Phase.Spawn, ExecuteCleared)
            .Writes<BrainTable>();
        // A simulation reset leaves no living monster under the old plans.
        b.System("wipe", Phase.Spawn, ResetAfterWipe)
            .Reads<IHealthView>().Writes<BrainTable>().After("monsters/cleared");
        b.System("think", Phase.Spawn, Think)
            .Reads<IBodyView>().Reads<ICellView>().Reads<IHealthView>()
            .Reads<ITuningView>().Reads<IDungeonView>().Reads<IZoneView>().Reads<IStairsView>()
            .Writes<BrainTable>().After("monsters/wipe");
        b.System("defence", Phase.Spawn, Defence)
            .Reads<IBodyView>().Writes<BrainTable>().After("monsters/wipe").Before("monsters/think");
        b.System("room-fights", Phase.Spawn, RoomFights)
            .Reads<IBodyView>().Reads<IDungeonView>().Writes<BrainTable>().After("monsters/think").Before("bodies/integrate");
        b.System("deaths", Phase.Aftermath, Deaths)
            .Writes<BrainTable>();
        b.System("aggro", Phase.Aftermath, Aggro)
            .Reads<IBodyView>().Reads<ITuningView>().Writes<BrainTable>().After("monsters/deaths").After("bodies/aftermath");
        b.System("hold", Phase.Aftermath, Hold)
            .Reads<IBodyView>().Reads<ITalentView>().Reads<IHealthView>().Reads<IStatView>().Reads<ILoadoutView>()
            .Reads<ITuningView>().Reads<IDungeonView>().Writes<BrainTable>().After("monsters/aggro").After("loadout/rise").After("stats/gear");
        b.System("room-breaks", Phase.Aftermath, RoomBreaks)
            .Reads<IDungeonView>().Writes<BrainTable>()
            .After("monsters/aggro").After("dungeon/floor").Before("monsters/hold");
        b.System("lands", Phase.Aftermath, ExecuteLands)
            .Writes<BrainTable>().After("monsters/hold");
        b.System("tokens", Phase.Aftermath, SettleTokens)
            .Reads<IBodyView>().Writes<BrainTable>().After("monsters/lands").After("bodies/aftermath");
        b.SaveSection(30, WriteTable, ReadTable);
    }

    private CommandResult ValidatePopulate(CommandReadContext ctx, PopulateCommand c)
    {
        if (!Species.Loaded) return CommandResult.Reject("monsters.no-species");
        // The body check below uses a single fixed probe point, not the spots the monsters will
        // take.
        if (c.Count is < 1 or > 200_000) return CommandResult.Reject("monsters.bad-count");
        var bodies = ctx.Check(new AddBodyCommand(EntityId.None, BodyKind.Monster, 1_024_000, 1_024_000));
        return bodies.Ok ? ctx.Check(new AddHealthCommand(EntityId.None, 100)) : bodies;
    }
    private CommandResult ValidateSpawn(CommandReadContext ctx, SpawnMonsterCommand c)
    {
        if (!Species.Loaded) return CommandResult.Reject("monsters.no-species");
        // A lone spawn is refused inside the safe zone; there is no map-bounds check here beyond
        // the body check.
        if (ctx.View<IZoneView>().Zone.Safe.Contains(c.X, c.Y)) return CommandResult.Reject("monsters.bad-camp");
        var bodies = ctx.Check(new AddBodyCommand(EntityId.None, BodyKind.Monster, c.X, c.Y));
        return bodies.Ok ? ctx.Check(new AddHealthCommand(EntityId.None, 100)) : bodies;
    }
    private CommandResult ValidateCamp(CommandReadContext ctx, SpawnCampCommand c)
    {
        if (!Species.Loaded) return CommandResult.Reject("monsters.no-species");
        // Species 0 is allowed and means the default species.
        if (c.Species != 0 && Species.Find(c.Species) == null) return CommandResult.Reject("monsters.unknown-species");
        if (c.Count is < 1 or > MaxCampCount) return CommandResult.Reject("monsters.bad-count");
        if (c.Level is < 0 or > 50) return CommandResult.Reject("monsters.bad-camp");
        if (c.RadiusMm < 0 || c.LeashMm < 1 || c.RadiusMm > 64_000 || c.LeashMm > 64_000) return CommandResult.Reject("monsters.bad-camp");
        // The whole disc must lie inside the map. With X 5_000 and radius 6_000, the left edge is
        // -1_000, so the request is rejected.
        if (c.X - c.RadiusMm < 0 || c.Y - c.RadiusMm < 0
            || c.X + c.RadiusMm >= 2_048_000 || c.Y + c.RadiusMm >= 2_048_000)
            return CommandResult.Reject("body.out-of-map");
        // The safe zone is tested against radius plus leash, so even a leashed chase cannot reach
        // it.
        if (ctx.View<IZoneView>().Zone.Safe.TouchesCircle(c.X, c.Y, c.RadiusMm + c.LeashMm))
            return CommandResult.Reject("monsters.bad-camp");
        var bodies = ctx.Check(new AddBodyCommand(EntityId.None, BodyKind.Monster, c.X, c.Y));
        return bodies.Ok ? ctx.Check(new AddHealthCommand(EntityId.None, 100)) : bodies;
    }
    private void ExecuteCamp(CommandContext ctx, SpawnCampCommand c)
    {
        // The square is taken in long because a radius of 64_000 gives 4_096_000_000, which
        // overflows int.
        long radius2 = (long)c.RadiusMm * c.RadiusMm;
        int camp = _t.NewCamp();
        var species = c.Species == 0 ? Species.Default : Species.Find(c.Species);
        var tuning = ctx.View<ITuningView>().Tuning;
        for (int k = 0; k < c.Count; k++)
        {
            var id = ctx.Entities.Create();
            int dx = c.X, dy = c.Y;
            // Each try makes two draws keyed tries and tries+1, so tries steps by 2. That allows
            // at most 16 candidates; if all fall outside the disc, the monster stays at the camp
            // centre.
            uint tries = 0;
            // rejection-sampled uniform disc
            while (c.RadiusMm > 0 && tries < 32)
            {
                // The offset covers -R..R, which is 2R+1 values. With R = 64_000 the bound is
                // 128_001.
                int px = (int)ctx.Rng.Below(id, tries, (uint)(2 * c.RadiusMm + 1)) - c.RadiusMm;
                int py = (int)ctx.Rng.Below(id, tries + 1, (uint)(2 * c.RadiusMm + 1)) - c.RadiusMm;
                if ((long)px * px + (long)py * py > radius2) { tries += 2; continue; }
                dx = c.X + px;
                dy = c.Y + py;
                break;
            }
            // Collision is resolved after sampling, so the final spot may lie outside the sampled
            // disc.
            ctx.View<IZoneView>().Zone.Collision.Resolve(ref dx, ref dy);
            _t.Add(id, dx, dy, c.LeashMm, species);
            _t.SetCamp((int)id.Index, camp);
            _t.SetLevel((int)id.Index, c.Level, Rules);
            ctx.Issue(new AddBodyCommand(id, BodyKind.Monster, dx, dy));
            ctx.Issue(new AddHealthCommand(id, _t.MaxHpOf((int)id.Index, tuning)));
        }
    }
    private void ExecuteSpawn(CommandContext ctx, SpawnMonsterCommand c)
    {
        var id = ctx.Entities.Create();
        // A lone spawn always uses the default species and its leash radius.
        _t.Add(id, c.X, c.Y, Species.Default.LeashRadiusMm, Species.Default);
        ctx.Issue(new AddBodyCommand(id, BodyKind.Monster, c.X, c.Y));
        // Health comes from the tuning's MonsterMaxHp, not from the per-level MaxHpOf used by
        // camps and summons.
        ctx.Issue(new AddHealthCommand(id, ctx.View<ITuningView>().Tuning.MonsterMaxHp));
    }
}
