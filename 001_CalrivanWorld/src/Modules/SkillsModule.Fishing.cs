using System;
using System.Collections.Generic;
using System.Linq;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules
{
    /// <summary>
    /// Fishing, as a partial of the skills module.
    ///
    /// A cast is a line left in the water: the host draws the bite when it
    /// lands, takes one press for the hook and one per reel cycle, and
    /// judges each against the rewind clock exactly as a strike is judged.
    /// The reel itself is integer rows and mirrored <see cref="Rng"/>
    /// draws — fixed point, never a float — so the client replays the same
    /// session from the same seed and renders it ahead, while the host owns
    /// the one that becomes the catch.
    /// </summary>
    internal sealed partial class SkillsModule : IModule
    {
        /// <summary>How long a cast or a bite waits for the next press.</summary>
        private static int FishIdleTicks => PlayerActions.TicksOfMs(15000);

        // ---- content ----

        internal static void CheckFish(DefDb defs, IReadOnlyDictionary<string, ItemDef> items)
        {
            HgContent.CheckType<FishDef>(defs, Id, "fish", d => d.Hash);
            HgContent.CheckType<FishRodDef>(defs, Id, "fish rod", d => d.Hash);
            HgContent.CheckType<FishTreasureDef>(defs, Id, "fish treasure", d => d.Hash);
            HgContent.CheckType<FishBoardDef>(defs, Id, "fish board", d => d.Hash);
            IReadOnlyList<FishDef> fish = defs.All<FishDef>(Id);
            // The log keeps one entry per fish def.
            if (fish.Count > 32)
                throw new SimFormatException($"content: {fish.Count} fish, the log holds 32");
            foreach (FishDef f in fish)
                if (!items.ContainsKey(f.Item))
                    throw new SimFormatException($"content: fish '{f.Id}' gives unknown item '{f.Item}'");
            var rods = new SortedSet<string>(StringComparer.Ordinal);
            foreach (FishRodDef rod in defs.All<FishRodDef>(Id))
            {
                if (!items.ContainsKey(rod.Id))
                    throw new SimFormatException("content: fish rod '" + rod.Id + "' is not an item");
                rods.Add(rod.Id);
            }
            foreach (FishTreasureDef treasure in defs.All<FishTreasureDef>(Id))
            {
                foreach (FishTreasure entry in treasure.Entries)
                    if (entry.Item.Length > 0 && !items.ContainsKey(entry.Item))
                        throw new SimFormatException($"content: fish treasure '{treasure.Id}' gives unknown item '{entry.Item}'");
            }
            foreach (NodeKindDef kind in defs.All<NodeKindDef>(Id))
            {
                if (!kind.IsSpot) continue;
                if (!rods.Contains(kind.Tool))
                    throw new SimFormatException($"content: spot kind '{kind.Id}' needs '{kind.Tool}', which is not a fish rod");
                // A spot must always have a common, any-time fish its own level can catch.
                bool stocked = false;
                foreach (FishDef f in fish)
                    stocked |= f.LivesIn(kind.Water) && f.Level <= kind.Level && f.Time == FishTime.Any && !f.Legendary;
                if (!stocked)
                    throw new SimFormatException($"content: spot kind '{kind.Id}' has no fish of level {kind.Level} or lower in water '{kind.Water}'");
            }
        }

        private void BuildFishing(IModuleBuilder b)
        {
            b.DefType("fish", new DefParser<FishDef>(FishDef.Parse));
            b.DefType("fish_rod", new DefParser<FishRodDef>(FishRodDef.Parse));
            b.DefType("fish_treasure", new DefParser<FishTreasureDef>(FishTreasureDef.Parse));
            b.DefType("fish_board", new DefParser<FishBoardDef>(FishBoardDef.Parse));
            _f.SetDefs(b.Defs);
            b.Table(_f);
            b.View<IFishingView, FishTable>(_f);

            b.Command<FishCastCommand>("hg.fish-cast", ValidateCast, ExecuteCast,
                (w, c) => w.WriteInt32(c.Spot),
                (ref SimReader r) => new FishCastCommand(r.ReadInt32()));
            b.Command<FishPressCommand>("hg.fish-press", ValidatePress, ExecutePress,
                (w, c) => w.WriteInt64(c.ViewMs),
                (ref SimReader r) => new FishPressCommand { ViewMs = r.ReadInt64() });

            b.System("fish-watch", Phase.Integrate, WatchFishing)
                .Reads<IBodyView>()
                .Reads<IHealthView>()
                .Writes<FishTable>()
                .Writes<SkillsTable>()
                .After("skills/watch");

            BuildFishLog(b);
        }

        // ---- commands ----

        private CommandResult ValidateCast(CommandReadContext ctx, FishCastCommand c)
        {
            IBodyView ch = ctx.View<IBodyView>();
            if (!ch.TryGetPlayer(c.Player, out EntityId me))
                return CommandResult.Reject("body.not-joined");
            if (!_t.Spawned) return CommandResult.Reject("fishing.not-a-spot");
            if (_f.SpotKind(c.Spot) is not { IsSpot: true } spot)
                return CommandResult.Reject("fishing.not-a-spot");

            int i = (int)me.Index;
            if (_f.Casting(me) || (_t.HasRow(i, me.Generation) && _t.GNode[i] >= 0))
                return CommandResult.Reject("skills.busy");
            // The water's own three metres, not the two and a half of a
            // strike: a cast is made standing at the shore.
            ZoneNode node = ctx.View<IZoneView>().Zone.Nodes[c.Spot];
            if (!BodyRange.Within(ch, i, node.X, node.Y, 3000))
                return CommandResult.Reject("skills.out-of-range");
            if (ctx.View<IHealthView>().IsDown(i, ctx.Tick) || TargetedBy(ctx.View<IBrainView>(), me))
                return CommandResult.Reject("skills.busy");
            if (_t.Level(me, _t.SkillIndex(spot.SkillHash)) < spot.Level)
                return CommandResult.Reject("skills.level");
            if (BestRod(ctx.View<IInventoryView>(), ctx.View<ILoadoutView>(), me) == null)
                return CommandResult.Reject("skills.no-tool");
            if (_f.Tired(me, c.Spot, ctx.Tick))
                return CommandResult.Reject("fishing.tired");
            return CommandResult.Accept;
        }

        private void ExecuteCast(CommandContext ctx, FishCastCommand c)
        {
            IBodyView ch = ctx.View<IBodyView>();
            ch.TryGetPlayer(c.Player, out EntityId me);
            int i = (int)me.Index;
            int row = _f.Ensure(me);
            NodeKindDef spot = _f.SpotKind(c.Spot);
            int level = _t.Level(me, _t.SkillIndex(spot.SkillHash));

            FishDef fish = PickRare(ctx, c.Player, me, c.Spot, spot.Water, level)
                ?? PickFish(ctx, me, c.Spot, spot.Water, level);
            long now = Rewind.StateMs(ctx.Tick);
            var setup = new FishSetup(
                unchecked((uint)ctx.Rng.Draw(me, (uint)(c.Spot * 2))),
                now, fish.Behaviours, fish.Progress,
                FishLine.EaseMs(level - fish.Level),
                BestRod(ctx.View<IInventoryView>(), ctx.View<ILoadoutView>(), me).TensionPips);

            ref FishRow r = ref _f.Row(row);
            _f.EndCast(row);
            r.Phase = FishPhase.Bite;
            r.Spot = c.Spot;
            r.Fish = fish.Hash;
            r.Setup = setup;
            r.AttemptMs = now;
            r.X = ch.X[i];
            r.Y = ch.Y[i];
            r.UntilTick = ctx.Tick + FishIdleTicks;
            (r.TreasureDef, r.TreasureEntry) = PickTreasure(ctx, me, c.Spot, spot.Water);

            ctx.Issue(new SetWorkCommand(me, WorkKind.Fish, r.UntilTick));
            _t.Journal.Add(new FishCastEvent(c.Player, me, c.Spot, fish.Hash, setup));
        }

        /// <summary>The common bite: a weighted pick among the water's
        /// non-legendary fish at or below the level, night fish only at
        /// night.</summary>
        private FishDef PickFish(CommandContext ctx, EntityId me, int spot, string water, int level)
        {
            bool night = ctx.View<ITuningView>().Tuning.NightAt(ctx.Tick);
            FishDef[] defs = _f.Defs;
            Span<int> weights = stackalloc int[defs.Length];
            for (int i = 0; i < defs.Length; i++)
            {
                FishDef f = defs[i];
                weights[i] = !f.Legendary && f.LivesIn(water) && f.Level <= level
                    && (f.Time == FishTime.Any || night) ? f.Weight : 0;
            }
            return defs[CounterRng.PickWeighted(ctx.Rng.Draw(me, (uint)(spot * 2 + 1)), weights)];
        }

        /// <summary>
        /// One roll for the first legendary fish of the water that bites now,
        /// taken before the common draw. A miss raises that fish's pity and
        /// leaves the cast to the common draw.
        /// </summary>
        private FishDef? PickRare(CommandContext ctx, int player, EntityId me, int spot, string water, int level)
        {
            CombatTuning tuning = ctx.View<ITuningView>().Tuning;
            FishDef[] defs = _f.Defs;
            for (int f = 0; f < defs.Length; f++)
            {
                FishDef def = defs[f];
                if (!def.Legendary || !def.LivesIn(water) || def.Level > level || !def.BitesAt(tuning, ctx.Tick))
                    continue;
                ref FishLogEntry entry = ref _log.At(me, f);
                int chance = IntMath.Min(1000, (entry.Pity + 1) * def.RarePerMille);
                if ((ctx.Rng.Draw(me, (uint)(int.MinValue | spot)) % 1000UL) >= (ulong)chance)
                {
                    entry = entry with { Pity = IntMath.Min(entry.Pity + 1, 255) };
                    return null;
                }
                if (!entry.Seen) _t.Journal.Add(new FishLogEvent(player, me));
                entry = entry with { Seen = true };
                return def;
            }
            return null;
        }

        /// <summary>The loot behind the bigger fish. Its streams are disjoint
        /// from the reel's, so treasure never alters the reel.</summary>
        private (int Def, int Entry) PickTreasure(CommandContext ctx, EntityId me, int spot, string water)
        {
            int best = -1;
            foreach (EntityId id in _f.Rows)
            {
                int i = (int)id.Index;
                if (_f.Row(i).Phase == FishPhase.None || _f.Row(i).Spot != spot) continue;
                FishDef hooked = _f.DefOf(_f.Row(i).Fish);
                if (best < 0 || hooked.Level > _f.DefOf(_f.Row(best).Fish).Level) best = i;
            }
            int ti = _f.TreasureOf(water);
            FishTreasureDef? def = ti < 0 ? null : _f.Treasures[ti];
            if (def == null) return (-1, -1);
            uint hash = best < 0 ? 0u : _f.DefOf(_f.Row(best).Fish).Hash;
            // The fish is the only bar. A poor fish in a treasured water keeps
            // the water quiet, not a player frozen on a locked pond.
            if (hash == 0u || ctx.Rng.Below(me, hash ^ TreasureStream, 1000u) >= (uint)def.ChancePerMille)
                return (-1, -1);
            int total = 0;
            for (int e = 0; e < def.Entries.Count; e++) total += def.Entries[e].Weight;
            uint draw = unchecked((uint)ctx.Rng.Draw(me, hash ^ TreasureEntryStream)) % (uint)total;
            int pick = 0;
            while (draw >= (uint)def.Entries[pick].Weight)
            {
                draw -= (uint)def.Entries[pick].Weight;
                pick++;
            }
            return (ti, pick);
        }

        /// <summary>The carried or wielded rod with the most tension pips,
        /// or null when there is none.</summary>
        private FishRodDef BestRod(IInventoryView bag, ILoadoutView loadout, EntityId me)
        {
            FishRodDef? best = null;
            uint worn = loadout.WornAt(me, ItemSlot.MainHand).Def;
            foreach (FishRodDef r in _f.Rods)
            {
                if (best != null && r.TensionPips <= best.TensionPips) continue;
                bool carried = worn == r.Hash;
                for (int s = 0; s < 24 && !carried; s++)
                    carried = bag.At(me, s).Def == r.Hash;
                if (carried) best = r;
            }
            return best!;
        }

        private long FishJudged(IBodyView bodies, ITuningView tuning, long tick, FishPressCommand c, int i)
            => SwingMeter.JudgedMs(tuning.Tuning, Rewind.StateMs(tick), c.ViewMs, bodies.LagBoundMs[i], _f.Row(i).FloorMs);

        private CommandResult ValidatePress(CommandReadContext ctx, FishPressCommand c)
        {
            IBodyView bodies = ctx.View<IBodyView>();
            if (!bodies.TryGetPlayer(c.Player, out EntityId me))
                return CommandResult.Reject("body.not-joined");
            if (!_f.Casting(me)) return CommandResult.Reject("fishing.not-fishing");
            int i = (int)me.Index;
            FishRow r = _f.Row(i);
            // Only a reel press can come too soon or land the fish; a hook
            // press is judged when it runs.
            if (r.Phase != FishPhase.Reel) return CommandResult.Accept;
            long judged = FishJudged(bodies, ctx.View<ITuningView>(), ctx.Tick, c, i);
            ReelState sim = r.Reel;
            if (FishLine.Press(r.Setup, ref sim, judged) is null)
                return CommandResult.Reject("fishing.too-soon");
            if (!FishLine.Landed(r.Setup, sim) || FishLine.Snapped(r.Setup, sim))
                return CommandResult.Accept;
            FishDef def = _f.DefOf(r.Fish);
            int count = 1 + (sim.Clean ? 1 : 0);
            // Only the fish must fit: a find that will not is lost and the line still closes.
            return ctx.Check(new GrantItemCommand(me, def.ItemHash, (ushort)count, ItemSource.Gather, def.Hash));
        }

        private void ExecutePress(CommandContext ctx, FishPressCommand c)
        {
            IBodyView bodies = ctx.View<IBodyView>();
            bodies.TryGetPlayer(c.Player, out EntityId me);
            int i = (int)me.Index;
            long judged = FishJudged(bodies, ctx.View<ITuningView>(), ctx.Tick, c, i);
            ref FishRow r = ref _f.Row(i);
            r.FloorMs = judged;
            if (r.Phase == FishPhase.Bite) Hook(ctx, c.Player, me, ref r, judged);
            else Reel(ctx, c.Player, me, i, ref r, judged);
            if (r.Phase != FishPhase.None)
                ctx.Issue(new SetWorkCommand(me, r.Phase == FishPhase.Reel ? WorkKind.FishReel : WorkKind.Fish, r.UntilTick));
        }

        /// <summary>Press one: the strike. Early spooks the fish and the
        /// attempt stays open.</summary>
        private void Hook(CommandContext ctx, int player, EntityId me, ref FishRow row, long judged)
        {
            FishLine.Advance(row.Setup, ref row.Attempt, ref row.AttemptMs, judged);
            HookGrade grade = FishLine.HookOf(FishLine.BiteMs(row.Setup, row.Attempt, row.AttemptMs), judged);
            row.UntilTick = ctx.Tick + FishIdleTicks;
            if (grade == HookGrade.Early)
            {
                row.Attempt++;
                row.AttemptMs = judged;
                _t.Journal.Add(Result(player, me, FishOutcome.Spook, ReelGrade.Miss, in row, judged));
                return;
            }
            row.Phase = FishPhase.Reel;
            row.PerfectHook = grade == HookGrade.Perfect;
            row.Reel = FishLine.StartReel(row.Setup, judged, row.PerfectHook);
            row.UntilTick = ctx.Tick + ReelIdleTicks(in row);
            _t.Journal.Add(Result(player, me, row.PerfectHook ? FishOutcome.PerfectHook : FishOutcome.Hook, ReelGrade.Miss, in row, judged));
        }

        /// <summary>Press \u2265 2: one cycle of the reel.</summary>
        private void Reel(CommandContext ctx, int player, EntityId me, int i, ref FishRow row, long judged)
        {
            ReelGrade grade = FishLine.Press(row.Setup, ref row.Reel, judged)!.Value;
            row.UntilTick = ctx.Tick + ReelIdleTicks(in row);
            _t.Journal.Add(Result(player, me, FishOutcome.Reel, grade, in row, judged));
            if (FishLine.Snapped(row.Setup, in row.Reel))
            {
                // A snapped line goes back to waiting for a bite.
                _t.Journal.Add(Result(player, me, FishOutcome.Snap, grade, in row, judged));
                row.Phase = FishPhase.Bite;
                row.Attempt++;
                row.AttemptMs = judged;
                row.PerfectHook = false;
                row.Reel = default;
                row.UntilTick = ctx.Tick + FishIdleTicks;
                return;
            }
            if (FishLine.Landed(row.Setup, in row.Reel)) Catch(ctx, player, me, i, ref row, judged);
        }

        private static int ReelIdleTicks(in FishRow row) => PlayerActions.TicksOfMs(5 * row.Reel.CycleMs);

        private static FishResultEvent Result(int player, EntityId me, FishOutcome outcome, ReelGrade grade, in FishRow row, long judged)
            => new(player, me, outcome, grade, row.Reel.Progress, row.Reel.Tension, judged, row.Fish);

        /// <summary>The landed fish: the catch and any treasure granted, the
        /// log, the fishing xp with the company bonus, the streak, and the
        /// events; then the line is closed.</summary>
        private void Catch(CommandContext ctx, int player, EntityId me, int i, ref FishRow row, long judged)
        {
            FishDef def = _f.DefOf(row.Fish);
            bool clean = row.Reel.Clean;
            int sizeCm = FishLine.SizeCm(def.MinCm, def.MaxCm, FishLine.SizeStep(row.Setup, row.PerfectHook, clean));
            int count = 1 + (clean ? 1 : 0);
            // A catch takes only what will fit: a bag with one slot left still
            // closes the line, and the size survives for whatever was found.
            GrantGathered(ctx, me, def.ItemHash, count, def.Hash);
            FishFind extra = GrantTreasure(ctx, me, row, def.Hash);
            LogCatch(player, me, _f.IndexOf(def.Hash), sizeCm, clean);
            IBodyView bodies = ctx.View<IBodyView>();
            int skill = _t.SkillIndex(_f.SpotKind(row.Spot).SkillHash);
            int xp = clean ? SwingMeter.FlawlessXp(def.Xp) : def.Xp;
            if (skill >= 0) AddXp(player, me, _t.Ensure(me), skill, CompanyXp(bodies, i, xp));
            CountStreak(ref row, row.Spot, ctx.Tick);
            _t.Journal.Add(new FishResultEvent(player, me, FishOutcome.Catch, ReelGrade.Miss, row.Reel.Progress,
                row.Reel.Tension, judged, def.Hash, sizeCm, clean) { Find = extra });
            _t.Journal.Add(new FishCaughtEvent(player, me, row.Spot, def.Hash, sizeCm, clean, bodies.X[i], bodies.Y[i]));
            // A fish counts for fish quarry once, clean or not, and stays out
            // of the xp table: levelling a skill is never a quest's doing.
            ctx.Send(me, new QuestCreditMessage(QuestObjectiveKind.Fish, def.Hash, 1));
            _f.EndCast(i);
            ctx.Issue(new SetWorkCommand(me, WorkKind.None, 0));
        }

        private FishFind GrantTreasure(CommandContext ctx, EntityId me, in FishRow row, uint fish)
        {
            FishFind found = _f.FindOf(row);
            // An item that will not fit is lost and the line still closes:
            // the catch was already earned.
            if (found.Item != 0) GrantGathered(ctx, me, found.Item, found.Count, fish);
            else if (found.Coins > 0) ctx.Issue(new CoinsAddCommand(me, found.Coins, CoinReason.Fishing, fish));
            return found;
        }

        /// <summary>+5% xp for each other line in the water within 12 m of
        /// this one, capped at +15%.</summary>
        private int CompanyXp(IBodyView bodies, int i, int xp)
        {
            int share = 0;
            foreach (EntityId id in _f.Rows)
            {
                int j = (int)id.Index;
                if (j == i || j >= bodies.SlotCount || _f.Row(j).Phase == FishPhase.None
                    || !BodyRange.Within(bodies, i, j, 12_000)) continue;
                share += PerMille / 20;
            }
            return (int)(xp * (1000L + IntMath.Min(share, 150)) / PerMille);
        }

        /// <summary>Six catches on one spot within three minutes tire it for
        /// three minutes; another spot or a longer pause starts the count
        /// again.</summary>
        private static void CountStreak(ref FishRow row, int spot, long tick)
        {
            if (row.StreakSpot != spot || tick - row.StreakStartTick > PlayerActions.TicksOfMs(180_000))
            { row.StreakSpot = spot; row.StreakStartTick = tick; row.StreakCount = 1; }
            else row.StreakCount++;
            if (row.StreakCount < 6) return;
            row.TiredSpot = spot;
            row.TiredUntilTick = tick + PlayerActions.TicksOfMs(180_000);
            row.StreakSpot = -1;
            row.StreakCount = 0;
        }

        // ---- the fishing clock ----

        /// <summary>
        /// Ends lines whose caster went down, walked off, or let the line sit
        /// past its idle time.
        /// </summary>
        private static void WatchFishing(SystemContext ctx)
        {
            FishTable table = ctx.Write<FishTable>();
            SkillsTable skills = ctx.Write<SkillsTable>();
            IBodyView bodies = ctx.Read<IBodyView>();
            IHealthView health = ctx.Read<IHealthView>();
            long tick = ctx.Tick;
            // Rows of entities that have left go first.
            table.Rows.PruneDead(ctx.Entities);
            foreach (EntityId id in table.Rows)
            {
                int i = (int)id.Index;
                ref FishRow row = ref table.Row(i);
                if (row.Phase == FishPhase.None || i >= bodies.SlotCount) continue;
                if (bodies.Nudged(i, tick, out int nx, out int ny)) { row.X += nx; row.Y += ny; }
                FishStop stop = health.IsDown(i, tick) ? FishStop.Down
                    : !BodyRange.Within(bodies, i, row.X, row.Y, 300) ? FishStop.Moved
                    : tick >= row.UntilTick ? FishStop.Idle
                    : FishStop.None;
                if (stop == FishStop.None) continue;
                table.EndCast(i);
                skills.Journal.Add(new FishResultEvent(bodies.PlayerAt(i), id,
                    FishOutcome.Stop, ReelGrade.Miss, 0, 0, 0, 0, 0, false, stop));
            }
        }
    }
}
