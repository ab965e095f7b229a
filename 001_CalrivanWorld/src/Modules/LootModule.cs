using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The loot module: who earns the drop, what they roll, where it sits, and who may pick it up (DESIGN-023). The drop is
/// decided from what was done in the world (§9.21). A player earns it by the damage dealt in the fight, the killing blow included,
/// or by the group guard. The need is a twentieth of the victim's maximum health, or of the old monster ceiling when it gives none.
/// Credit gathers in the scratch (DI-208). One read of the fights and the deaths then rolls the table, weighted, for each player who
/// earned it; a player who earned nothing rolls nothing, and the share counts the players who did (LC-447, LC-448). A roll that
/// lands awards its drawn count (LC-450) to the bag when the stack fits, else to the ground as a pile. A unique item is bound to
/// the party for a while (LC-443 to LC-449).</summary>
internal sealed class LootModule : IModule
{
    public const string Id = "loot";

    private readonly LootTable _t = new();
    private StatRulesDef _rules = StatRulesDef.Flat;

    public ModuleManifest Manifest { get; } = new ModuleManifest(Id, 1,
        new[] { "bodies", "combat", "descent", "dungeon", "inventory", "monsters", "party", "stats", "tuning" });

    public void Build(IModuleBuilder b)
    {
        b.DefType<LootTableDef>("loot_table", new DefParser<LootTableDef>(LootTableDef.Parse));
        _t.SetDefs(b.Defs);
        _rules = StatsModule.RulesFrom(b.Defs); // the kill formula that shares the fight's experience (DESIGN-035)
        b.Table(_t);
        b.View<ILootView, LootTable>(_t);
        b.View<ILootPartsSection, LootTable>(_t); // the roll books; the progress module reads piles for the place summary (DI-119, DESIGN-047)

        // Bonus rolls must be 0–3, or the place is rejected.
        b.Command<SetLootPlaceCommand>("hg.loot.place",
            (ctx, c) => c.BonusRolls is >= 0 and <= 3 ? CommandResult.Accept : CommandResult.Reject("dungeon.bad-tier"),
            (ctx, c) => { _t.PlaceHash = c.Place; _t.BonusRolls = c.BonusRolls; },
            (w, c) => { w.WriteUInt32(c.Place); w.WriteInt32(c.BonusRolls); },
            (ref SimReader r) => new SetLootPlaceCommand(r.ReadUInt32()) { BonusRolls = r.ReadInt32() });
        b.Command<LootPickUpCommand>("hg.loot.pickup",
            ValidatePickUp,
            ExecutePickUp,
            (w, c) => w.WriteUInt32(c.Pile),
            (ref SimReader r) => new LootPickUpCommand(r.ReadUInt32()));
        b.Command<GiveItemCommand>("hg.loot.give",
            ValidateGive,
            ExecuteGive,
            (w, c) => { w.WriteInt64(c.ItemId); w.WriteEntity(c.To); },
            (ref SimReader r) => new GiveItemCommand(r.ReadInt64(), r.ReadEntity()));
        b.Command<OpenChestCommand>("hg.loot.chest.open",
            ValidateOpenChest,
            ExecuteOpenChest,
            (w, c) => w.WriteUInt32(c.Chest),
            (ref SimReader r) => new OpenChestCommand(r.ReadUInt32()));
        b.Command<CloseChestCommand>("hg.loot.chest.close",
            ValidateCloseChest,
            ExecuteCloseChest,
            (w, c) => w.WriteUInt32(c.Chest),
            (ref SimReader r) => new CloseChestCommand(r.ReadUInt32()));

        b.System("parts", Phase.Simulate, ImportParts).Writes<LootTable>();
        b.System("credit", Phase.Resolve, Credit)
            .Reads<IBodyView>().Reads<IBrainView>().Reads<IDungeonView>().Reads<IPartyView>()
            .Reads<ITuningView>().Reads<IHealthView>().Reads<IInventoryView>().Reads<IDescentView>().Writes<LootTable>()
            .Before("descent/lives")     // the kill's experience is in the buffer that change reads
            .After("bodies/aftermath")   // the dying are gone before a whole camp returns
            .After("monsters/hold")      // the holds a death has released are settled before a per-group clear reads them
            .After("monsters/lands")     // the dens' land death counts settle before a camp's per-group clear counts them
            .After("monsters/tokens");   // the tokens' camp-lost marks are settled before a camp's per-group clear reads them
        b.System("publish", Phase.Publish, Publish).Writes<LootTable>();
        // Save section 5 has no migrations.
        b.SaveSection(5, w => _t.Write(w), (ref SimReader r, int v) => _t.Read(ref r, v), Array.Empty<SaveMigration>());
    }

    // ---------------------------------------------------------------- the drop

    private void Credit(SystemContext ctx)
    {
        var self = ctx.Write<LootTable>();
        var bodies = ctx.Read<IBodyView>();

        // The scratch bags and the unique-id count hold for one tick only. Every drop this tick
        // sees the ones before it.
        self.Scratch.Clear();
        self.IdsUsed = 0;
        var hurts = ctx.Messages<HurtMessage>(); // the dungeon's monsters credit nothing: their fights are abandoned below (DESIGN-035)
        bool dungeon = ctx.Read<IDescentView>().Active;
        for (int i = 0; i < hurts.Count; i++)
            if (IsPlayer(bodies, hurts[i].Payload.Attacker))
                self.Entry(hurts[i].Entity, hurts[i].Payload.Attacker).Damage += hurts[i].Payload.Damage;
        var guards = ctx.Messages<GuardedBlowMessage>();
        for (int i = 0; i < guards.Count; i++)
            if (IsPlayer(bodies, guards[i].Payload.Player))
                self.Entry(guards[i].Entity, guards[i].Payload.Player).Guarded = true;
        var resets = ctx.Messages<LeashResetMessage>();
        for (int i = 0; i < resets.Count; i++)
            self.EndFight(resets[i].Entity); // it kills nothing: its fight ends without a credit

        // the camp clear reads who died about now, a death-count comparison, not any one fallen monster: this tick's
        // deaths are gathered first and every monster's camp is cleared only once no member of it is among them
        var deaths = ctx.Messages<DiedMessage>();
        // DyingNow must hold the whole tick's monster deaths before the loop, because CampCredit
        // looks ahead at deaths not yet handled.
        self.DyingNow.Clear();
        for (int i = 0; i < deaths.Count; i++)
            if (deaths[i].Payload.Kind == BodyKind.Monster)
                self.DyingNow.Add((int)deaths[i].Entity.Index);

        int dying = 0;
        for (int i = 0; i < deaths.Count; i++)
        {
            var d = deaths[i];
            if (d.Payload.Kind != BodyKind.Monster) continue;
            // In a dungeon, a monster's fight still gathers damage but ends here with no credit,
            // drop or chest.
            if (dungeon)
            {
                self.EndFight(d.Entity); // nothing drops here
                continue;
            }
            if (IsPlayer(bodies, d.Payload.Killer))
                self.Entry(d.Entity, d.Payload.Killer).Damage += d.Payload.Damage; // the killing blow counts, finishing or not (LC-445)
            // The fight is read for experience, camp, drop and chest before EndFight removes it.
            // EndFight must stay last.
            KillCredit(ctx, self, bodies, d.Entity, _rules);
            CampCredit(ctx, self, bodies, d.Entity, dying++);
            Roll(ctx, self, bodies, d.Entity);
            SpawnChest(ctx, self, bodies, d.Entity);
            self.EndFight(d.Entity);
        }

        // This runs backwards so that RemoveAt does not skip the entry shifted into i.
        for (int i = self.Fights.Count - 1; i >= 0; i--) // a destroyed monster (not dead) abandons its fight, too
            if (!ctx.Entities.IsAlive(self.Fights[i].Monster)) self.Fights.RemoveAt(i);

        ExpirePiles(ctx, self);
        RollChests(ctx, self, bodies);
        CloseChests(ctx, self, bodies);
    }

    /// <summary>A monster's last life won the camp (DESIGN-037, LC-451): credit the camp's quest objective — the hold objective when
    /// the monster stood at a hold site, else a camp clear — once, when no member of its camp remains, to the players who earned it
    /// on the camp's monsters and to their party members near them. A creature without a clear group credits nothing.</summary>
    private static void CampCredit(SystemContext ctx, LootTable t, IBodyView bodies, EntityId monster, int dyingAt)
    {
        var brains = ctx.Read<IBrainView>();
        int mi = (int)monster.Index;
        long group = brains.ClearGroupOf(mi);
        // A group of zero means the creature has no clear group.
        if (group == 0) return;

        int need = CreditNeed(ctx, mi);
        int x = bodies.X[mi], y = bodies.Y[mi];
        int pos = t.Find(monster, EntityId.None);
        if (pos < 0) pos = ~pos;
        for (; pos < t.Fights.Count && t.Fights[pos].Monster == monster; pos++)
        {
            var f = t.Fights[pos];
            // Earners are recorded on every camp member's death, so a player who earned on an
            // earlier member is still credited at the clear.
            if (Earned(in f, need, bodies)) t.AddHelper(group, t.Fights[pos].Player);
        }

        // This death's place in DyingNow matches dyingAt, because both count monster deaths in
        // message order and dungeon deaths never reach here. If a later death this tick shares the
        // group, that later death makes the clear instead, so the camp is credited only once.
        for (int i = dyingAt + 1; i < t.DyingNow.Count; i++)
            if (brains.ClearGroupOf(t.DyingNow[i]) == group) return;
        var live = brains.State;
        for (int i = 0; i < live.Length; i++)
            if (i != mi && live[i] != MonsterState.Dead && brains.ClearGroupOf(i) == group && !t.DyingNow.Contains(i)) return;

        uint hold = brains.HoldSiteOf(mi);
        var credit = hold != 0
            ? new QuestCreditMessage(QuestObjectiveKind.Hold, hold, 1)
            : new QuestCreditMessage(QuestObjectiveKind.CampClear, 0, 1);
        // There is no increment here, because RemoveAt shifts the next helper of the group into i.
        // The group's helpers are spent, so a later clear of the same group starts empty.
        for (int i = t.FirstHelper(group); i < t.CampHelpers.Count && t.CampHelpers[i].Group == group;)
        {
            var player = t.CampHelpers[i].Player;
            // A helper is checked again because their body may have gone since the kill that
            // recorded them.
            if (IsPlayer(bodies, player)) t.Credited.Add(player);
            t.CampHelpers.RemoveAt(i);
        }

        CreditWithParty(ctx, t, bodies, x, y, credit);
    }

    /// <summary>Put the chest a loot-chest champion leaves for the players who earned it (DESIGN-038, LC-455): the earners
    /// themselves, or every member of the first earner's party when that earner is in one.</summary>
    private static void SpawnChest(SystemContext ctx, LootTable t, IBodyView bodies, EntityId monster)
    {
        int mi = (int)monster.Index;
        var brains = ctx.Read<IBrainView>();
        // A monster past the species array has no table, so it leaves no chest.
        if (mi >= brains.Species.Length) return;
        uint boss = brains.Species[mi];
        if (t.ChestTableFor(boss) is null) return;
        int need = CreditNeed(ctx, mi);
        var party = ctx.Read<IPartyView>();
        var c = new LootTable.Chest();
        int pos = t.Find(monster, EntityId.None);
        if (pos < 0) pos = ~pos;
        uint partyId = 0;
        bool any = false;
        for (; pos < t.Fights.Count && t.Fights[pos].Monster == monster; pos++)
        {
            var f = t.Fights[pos];
            if (!Earned(in f, need, bodies)) continue;
            // The party is taken from the first earner only. When that earner has one, the list
            // below replaces every earner found here.
            if (!any) partyId = party.PartyOf((int)f.Player.Index, f.Player.Generation);
            any = true;
            if (partyId == 0) c.Eligible.Add(f.Player);
        }
        if (!any) return;
        if (partyId != 0) // a party's earners are all its members, absent ones included (LC-447)
        {
            c.Eligible.Clear();
            for (int s = 0; s < bodies.SlotCount; s++)
                if (bodies.Kind[s] == BodyKind.Player && bodies.Generation[s] != 0 && party.PartyOf(s, bodies.Generation[s]) == partyId)
                    c.Eligible.Add(new EntityId((uint)s, bodies.Generation[s]));
        }
        c.Info = new LootChest(t.NextChest++, boss, monster, bodies.X[mi], bodies.Y[mi], partyId, ctx.Tick);
        t.ChestList.Add(c);
        t.Journal.Add(new LootChestSpawnedEvent(c.Info.Id, boss, monster, c.Info.X, c.Info.Y));
    }

    /// <summary>Roll every chest opened since the last tick (LC-459): each of the chest table's rolls is drawn at full weight for the
    /// opener, and a rolled entry drops with the same rules as a kill drop (LC-460).</summary>
    private static void RollChests(SystemContext ctx, LootTable t, IBodyView bodies)
    {
        var party = ctx.Read<IPartyView>();
        foreach (var (chestId, opener) in t.PendingRolls)
        {
            var chest = t.ChestById(chestId);
            // A chest that is gone, or whose boss no longer has a chest table, rolls nothing. Its
            // pending roll is still cleared below.
            if (chest is null || t.ChestTableFor(chest.Info.Boss) is not { } table) continue;
            // An opener who is not a player gets no party, so nothing they roll is bound to one.
            uint partyId = IsPlayer(bodies, opener) ? party.PartyOf((int)opener.Index, opener.Generation) : 0;
            for (int r = 0, rolls = t.RollsOf(table); r < rolls; r++)
            {
                // This is the same tag layout as the kill roll, offset by 0x80000000 so that a
                // chest's draws on this monster's stream differ from its kill-drop draws.
                uint tag = 0x80000000u + (opener.Index * 8u + (uint)r) * 2;
                // A chest rolls at full weight, with a scale of 1000, not at the kill's share.
                int pick = (int)ctx.Rng.Below(chest.Info.Monster, tag, 1000);
                if (Pick(table, pick, 1000) is not { } entry) continue;
                // The quantity runs from MinQty to MaxQty inclusive. With min 2 and max 4,
                // Below(3) gives 0–2, so the quantity is 2–4.
                int qty = entry.MinQty + (int)ctx.Rng.Below(chest.Info.Monster, tag | 1, (uint)(entry.MaxQty - entry.MinQty + 1));
                Drop(ctx, t, opener, chest.Info.Monster, chest.Info.X, chest.Info.Y, entry.Item, (ushort)qty, chest.Info.Boss, partyId);
            }
        }
        t.PendingRolls.Clear();
    }

    /// <summary>Close the open chests whose dwell ran out, whose player is gone, or that the player no longer has in reach.</summary>
    private static void CloseChests(SystemContext ctx, LootTable t, IBodyView bodies)
    {
        for (int i = 0; i < t.Open.Count;)
        {
            var o = t.Open[i];
            // Staying open allows 6000 in reach, twice the 3000 needed to open. A player who steps
            // a little past the opening reach keeps the chest open.
            bool closeIt = ctx.Tick >= o.CloseTick || !IsPlayer(bodies, o.Player) ||
                t.ChestById(o.Chest) is not { } chest ||
                !BodyRange.Within(bodies, (int)o.Player.Index, chest.Info.X, chest.Info.Y, 6000);
            if (!closeIt) { i++; continue; }
            t.Open.RemoveAt(i);
            t.Journal.Add(new LootChestClosedEvent(o.Player, o.Chest));
        }
    }

    /// <summary>A player opens a chest in reach that they are eligible for and have not claimed yet (LC-457).</summary>
    private CommandResult ValidateOpenChest(CommandReadContext ctx, OpenChestCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var player)) return CommandResult.Reject("body.not-joined");
        if (_t.ChestById(c.Chest) is not { } chest) return CommandResult.Reject("loot.no-chest");
        if (!chest.Eligible.Contains(player)) return CommandResult.Reject("loot.not-eligible");
        // The claim is keyed by the boss, not by the chest. A player opens one chest per boss, and
        // a pending roll bars a second open before it is rolled.
        if (_t.Claimed(chest.Info.Boss, player) || _t.PendingRolls.Contains((c.Chest, player))) return CommandResult.Reject("loot.chest-locked");
        if (!BodyRange.Within(bodies, (int)player.Index, chest.Info.X, chest.Info.Y, 3000)) return CommandResult.Reject("loot.out-of-range");
        return CommandResult.Accept;
    }

    private void ExecuteOpenChest(CommandContext ctx, OpenChestCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var player);
        var chest = _t.ChestById(c.Chest)!;
        _t.Claim(chest.Info.Boss, player);
        _t.PendingRolls.Add((c.Chest, player));
        // The chest stays open for at most 3000 ticks.
        _t.AddOpen(c.Chest, player, ctx.Tick + 3000);
        _t.Journal.Add(new LootChestOpenedEvent(player, c.Chest, chest.Info.Boss));
    }

    private CommandResult ValidateCloseChest(CommandReadContext ctx, CloseChestCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var player)) return CommandResult.Reject("body.not-joined");
        return _t.IsOpen(c.Chest, player) ? CommandResult.Accept : CommandResult.Reject("loot.no-chest");
    }

    private void ExecuteCloseChest(CommandContext ctx, CloseChestCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var player);
        _t.Open.RemoveAt(_t.OpenIndex(c.Chest, player));
        _t.Journal.Add(new LootChestClosedEvent(player, c.Chest));
    }

    /// <summary>The loot tables' content check: every table names a known monster, is the only drop or chest table for that monster
    /// in its place, and names catalogue items that fit their stacks (LC-458).</summary>
    internal static void CheckDefs(DefDb defs)
    {
        var species = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var m in defs.All<MonsterSpeciesDef>("monsters")) species.Add(m.Id);
        var items = new SortedDictionary<string, ItemDef>(StringComparer.Ordinal);
        foreach (var i in defs.All<ItemDef>("loadout")) items[i.Id] = i;
        var seen = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var t in defs.All<LootTableDef>(Id))
        {
            HgContent.CheckNamespace(defs.ProvenanceOf<LootTableDef>(Id, t.Id), t.Id);
            if (!species.Contains(t.Monster))
                throw new SimFormatException($"content: loot table '{t.Id}' names unknown monster '{t.Monster}'");
            // The key is monster, place and chest mark. A null place concatenates as empty, so an
            // open-world drop table for M keys "M@" and a chest table in P keys "M@P#chest". A
            // drop and a chest table may coexist.
            if (!seen.Add(t.Monster + "@" + t.Place + (t.Chest ? "#chest" : "")))
                throw new SimFormatException($"content: loot table '{t.Id}' is a second {(t.Chest ? "chest" : "drop")} table for '{t.Monster}' in '{t.Place ?? "the open world"}'");
            foreach (var e in t.Entries)
            {
                if (!items.TryGetValue(e.ItemId, out var item))
                    throw new SimFormatException($"content: loot table '{t.Id}' names unknown item '{e.ItemId}'");
                // A drop's count goes into one stack, so no entry may exceed that stack's maximum.
                if (e.MaxQty > item.StackMax)
                    throw new SimFormatException($"content: loot table '{t.Id}': {e.ItemId} max_qty over its stack max {item.StackMax}");
            }
        }
    }

    private static bool IsPlayer(IBodyView bodies, EntityId e)
    {
        int s = (int)e.Index;
        return !e.IsNone && s < bodies.SlotCount && bodies.Generation[s] == e.Generation && bodies.Kind[s] == BodyKind.Player;
    }

    /// <summary>The damage a fight must reach to earn: a twentieth of the victim's maximum health (DESIGN-033, LC-416),
    /// or of the old monster ceiling when the victim gives none (LC-417).</summary>
    private static int CreditNeed(SystemContext ctx, int mi)
    {
        var maxes = ctx.Read<IHealthView>().MaxHp;
        int max = mi < maxes.Length && maxes[mi] > 0 ? maxes[mi] : ctx.Read<ITuningView>().Tuning.MonsterMaxHp;
        // A twentieth is taken as 50 per mille. A maximum of 2400 needs 2400 * 50 / 1000 = 120
        // damage, and a maximum of 19 needs 0, so any damage at all earns. The long cast keeps the
        // product from overflowing int before the division.
        return (int)((long)max * 50 / 1000);
    }

    /// <summary>The plain kill's credit (DESIGN-033, LC-413): the kill objective to the earners and their party members near them,
    /// then the species' experience to each earner. A dungeon's monster pays as a dungeon kill (LC-445).</summary>
    private static void KillCredit(SystemContext ctx, LootTable t, IBodyView bodies, EntityId monster, StatRulesDef rules)
    {
        int mi = (int)monster.Index;
        var brains = ctx.Read<IBrainView>();
        if (mi >= brains.Species.Length) return;
        int need = CreditNeed(ctx, mi);
        int x = bodies.X[mi], y = bodies.Y[mi];
        int pos = t.Find(monster, EntityId.None);
        if (pos < 0) pos = ~pos;
        int start = pos;
        for (; pos < t.Fights.Count && t.Fights[pos].Monster == monster; pos++)
        {
            var f = t.Fights[pos];
            if (Earned(in f, need, bodies)) t.Credited.Add(t.Fights[pos].Player);
        }
        CreditWithParty(ctx, t, bodies, x, y, new QuestCreditMessage(QuestObjectiveKind.Kill, brains.Species[mi], 1));
        var def = brains.SpeciesDefOf(mi);
        int reward = def is null ? 0 : rules.KillPerMille(def);
        if (reward <= 0) return;
        var credit = new XpEarnedMessage(
            ctx.Read<IDungeonView>().Active ? XpSource.DungeonKill : XpSource.WildKill,
            brains.Level[mi], reward);
        for (pos = start; pos < t.Fights.Count && t.Fights[pos].Monster == monster; pos++)
        {
            var f = t.Fights[pos];
            if (Earned(in f, need, bodies)) ctx.Send(t.Fights[pos].Player, ref credit);
        }
    }

    private static void Roll(SystemContext ctx, LootTable t, IBodyView bodies, EntityId monster)
    {
        int mi = (int)monster.Index;
        var brains = ctx.Read<IBrainView>();
        if (mi >= brains.Species.Length) return;
        var table = t.TableFor(brains.Species[mi]);
        if (table is null) return;
        int need = CreditNeed(ctx, mi);
        int credited = 0;
        int pos = t.Find(monster, EntityId.None);
        if (pos < 0) pos = ~pos;
        int start = pos;
        for (; pos < t.Fights.Count && t.Fights[pos].Monster == monster; pos++)
        {
            var f = t.Fights[pos];
            if (Earned(in f, need, bodies)) credited++;
        }
        if (credited == 0) return;
        int scale = LootRules.NormaliseFor(credited); // the weights shared among the earners (LC-447)
        var party = ctx.Read<IPartyView>();
        int x = bodies.X[mi], y = bodies.Y[mi];
        for (pos = start; pos < t.Fights.Count && t.Fights[pos].Monster == monster; pos++)
        {
            var f = t.Fights[pos];
            if (!Earned(in f, need, bodies)) continue;
            uint partyId = party.PartyOf((int)f.Player.Index, f.Player.Generation);
            // DropShare is filled only for a roller in a party, and it is cleared after each
            // earner. A roller with no party shares nothing.
            if (partyId != 0) ShareDropsOf(ctx, t, bodies, f.Player, x, y);
            uint dropped = 0;
            for (int r = 0, rolls = t.RollsOf(table); r < rolls; r++)
            {
                // The even tag draws the pick and tag | 1 draws the quantity, so the two draws
                // never share a key. For player index 5 and roll 2, the tags are (40 + 2) * 2 = 84
                // and 85.
                uint tag = (f.Player.Index * 8u + (uint)r) * 2;
                int pick = (int)ctx.Rng.Below(monster, tag, 1000);
                if (Pick(table, pick, scale) is not { } entry) continue;
                int qty = entry.MinQty + (int)ctx.Rng.Below(monster, tag | 1, (uint)(entry.MaxQty - entry.MinQty + 1));
                Drop(ctx, t, f.Player, monster, x, y, entry.Item, (ushort)qty, brains.Species[mi], partyId);
                int hunted = t.PartIndex(entry.Item);
                // Part indices are used as bits of a uint, one per hunted entry this kill dropped.
                if (hunted >= 0) dropped |= 1u << hunted;
            }
            Pity(ctx, t, f.Player, monster, x, y, table, scale, dropped, brains.Species[mi], partyId);
            t.DropShare.Clear();
        }
    }

    /// <summary>A fight earns the drop by damage that reaches the need, or by the group guard, and only for a player (LC-447, LC-448).</summary>
    private static bool Earned(in LootTable.Contribution f, int need, IBodyView bodies) =>
         (f.Guarded || f.Damage >= need) && IsPlayer(bodies, f.Player);

    /// <summary>The entry a drawn pick falls in, every weight scaled by the share (LC-450); null if it falls past the weights.</summary>
    internal static LootEntry? Pick(LootTableDef table, int pick, int scale)
    {
        int at = 0;
        foreach (var e in table.Entries)
        {
            // Each weight is scaled by the share with integer division, so small weights can round
            // to zero. With weights 300 and 200 and a scale of 500, the bands are 0–149 and
            // 150–249. A pick of 250–999 falls past them and rolls nothing.
            at += e.WeightPerMille * scale / 1000;
            if (pick < at) return e;
        }
        return null;
    }

    private static void Drop(SystemContext ctx, LootTable t, EntityId owner, EntityId monster, int x, int y, uint def, ushort count, uint species, uint partyId)
    {
        var bags = ctx.Read<IInventoryView>();
        var d = bags.Def(def);
        if (d is null) return;
        // Only a unique item dropped to a player in a party gets a hand-over window, 360000 ticks
        // long. Otherwise both the party and the end tick stay zero.
        long until = d.IsUnique && partyId != 0 ? ctx.Tick + 360000 : 0;
        uint party = until != 0 ? partyId : 0;
        t.Journal.Add(new LootDroppedEvent(owner, monster, def, count));
        var bag = ScratchBag(t, bags, owner);
        // A unique stack also needs an id left. IdsUsed counts this tick's unique drops against
        // the inventory's remaining ids, and when none is left the drop becomes a pile.
        if ((!d.IsUnique || t.IdsUsed < bags.IdsLeft) && InventoryTable.FitsIn(bag, d, count))
        {
            InventoryTable.AddTo(bag, d, count);
            if (d.IsUnique) t.IdsUsed++;
            var message = new LootDropMessage(def, count, species, party, until);
            ctx.Send(owner, ref message);
            ShareDrop(ctx, t, def, count);
        }
        else
        {
            // A pile lasts 15000 ticks.
            var pile = new LootPile(t.NextPile++, owner, x, y, def, count, species, party, until, ctx.Tick + 15000);
            t.PileList.Add(pile); // the list keeps the pile's place, so the tick's deaths land in a stable order
            t.Journal.Add(new LootPiledEvent(pile.Owner, pile.Id, pile.Def, pile.Count, pile.X, pile.Y));
        }
    }

    private static ItemStack[] ScratchBag(LootTable t, IInventoryView bags, EntityId player) // one read of the bag per tick and player (DI-208)
    {
        foreach (var (p, bag) in t.Scratch) if (p == player) return bag;
        var copy = new ItemStack[24];
        for (int i = 0; i < copy.Length; i++) copy[i] = bags.At(player, i);
        t.Scratch.Add((player, copy));
        return copy;
    }

    private static void ExpirePiles(SystemContext ctx, LootTable t)
    {
        for (int i = 0; i < t.PileList.Count;)
        {
            var pile = t.PileList[i];
            // A pile is also dropped as soon as its owner is no longer alive.
            if (ctx.Tick < pile.ExpiresTick && ctx.Entities.IsAlive(pile.Owner)) { i++; continue; }
            t.Journal.Add(new LootPileExpiredEvent(pile.Owner, pile.Id, pile.Def, pile.Count));
            t.PileList.RemoveAt(i);
        }
    }


    // ---------------------------------------------------------------- pick up

    private CommandResult ValidatePickUp(CommandReadContext ctx, LootPickUpCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var player)) return CommandResult.Reject("body.not-joined");
        int s = _t.PileIndex(c.Pile);
        if (s < 0) return CommandResult.Reject("loot.already-claimed");
        var pile = _t.PileList[s];
        if (pile.Owner != player) return CommandResult.Reject("loot.not-yours");
        long dx = bodies.X[(int)player.Index] - pile.X, dy = bodies.Y[(int)player.Index] - pile.Y;
        // Comparing squares avoids a square root. The long keeps the square from overflowing.
        if (dx * dx + dy * dy > 3000L * 3000) return CommandResult.Reject("loot.out-of-range"); // 3 m, squared in mm
        return ctx.Check(PileGrant(in pile)); // the grant to self the pile spent, decided with the same rules as any grant to self
    }

    private void ExecutePickUp(CommandContext ctx, LootPickUpCommand c)
    {
        int s = _t.PileIndex(c.Pile);
        var pile = _t.PileList[s];
        // The pile is removed before the grant is issued, and the validation already checked that
        // grant. A second pick-up of the same pile finds no index.
        _t.PileList.RemoveAt(s); // the pile is spent the moment it is picked up
        ctx.Issue(PileGrant(in pile));
    }

    private static GrantItemCommand PileGrant(in LootPile p) => new(p.Owner, p.Def, p.Count, ItemSource.Loot, p.SourceDef)
    { TradeParty = p.TradeParty, TradeUntilTick = p.TradeUntilTick }; // a kill drop's hand-over window travels to its stack (DESIGN-034)

    // ---------------------------------------------------------------- hand over

    /// <summary>The from-a-kill hand-over (DESIGN-034, LC-434): a unique stack the player holds, tagged to their own party and still
    /// inside its window, given to another player of that party.</summary>
    private static CommandResult ValidateGive(CommandReadContext ctx, GiveItemCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var player)) return CommandResult.Reject("body.not-joined");
        int slot = BagSlotOf(ctx.View<IInventoryView>(), player, c.ItemId, out var item);
        // An item id of zero is treated as stale, even if a stack matched it.
        if (slot < 0 || c.ItemId == 0) return CommandResult.Reject("inventory.stale-item");
        if ((item.Flags & ItemStates.HandedOver) != 0) return CommandResult.Reject("loot.already-claimed");
        if (!item.TradeOpen(ctx.Tick)) return CommandResult.Reject("loot.window-closed");
        if (!IsPlayer(bodies, c.To) || c.To == player) return CommandResult.Reject("party.no-target");
        var party = ctx.View<IPartyView>();
        if (party.PartyOf((int)player.Index, player.Generation) != item.TradeParty ||
            party.PartyOf((int)c.To.Index, c.To.Generation) != item.TradeParty) return CommandResult.Reject("loot.not-eligible");
        return ctx.Check(new TransferItemCommand(player, (byte)slot, c.ItemId, c.To)); // the move's own checks answer for the rest
    }

    private static void ExecuteGive(CommandContext ctx, GiveItemCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var player);
        // The slot is found again at execution, from the bag as it stands then.
        int slot = BagSlotOf(ctx.View<IInventoryView>(), player, c.ItemId, out _);
        ctx.Issue(new TransferItemCommand(player, (byte)slot, c.ItemId, c.To));
    }

    private static int BagSlotOf(IInventoryView bags, EntityId e, long itemId, out ItemStack item)
    {
        // This scans the same 24 slots that the scratch bag copies.
        for (int s = 0; s < 24; s++)
        {
            item = bags.At(e, s);
            if (item.IsUnique && item.ItemId == itemId) return s;
        }
        item = ItemStack.Empty;
        return -1;
    }

    private static void Publish(SystemContext ctx)
    {
        var self = ctx.Write<LootTable>();
        for (int i = 0; i < self.Journal.Count; i++) ctx.Publish(self.Journal[i]);
        self.Journal.Clear();
    }

    /// <summary>The character shell's section for this module: a character brings its parts book in (DESIGN-036).</summary>
    private static void ImportParts(SystemContext ctx)
    {
        var self = ctx.Write<LootTable>();
        var msgs = ctx.Messages<CharacterSectionMessage>();
        for (int i = 0; i < msgs.Count; i++)
        {
            var m = msgs[i];
            if (m.Payload.Section != 19 || !ctx.Entities.IsAlive(m.Entity)) continue; // 19: the parts section
            self.ImportParts(m.Entity, m.Payload.Version, m.Payload.Bytes);
        }
        // Part rows of entities that are no longer alive are pruned every tick, whether or not a
        // section arrived.
        self.PartRows.PruneDead(ctx.Entities);
    }

    /// <summary>A milestone plan's guarantee (DESIGN-036): every milestone entry of a monster's table that a player's kill did not
    /// roll counts up a miss, and once the misses reach the guarantee it drops — same place, same weight rule, the drop's normal
    /// rules. An entry is judged once per kill however many rolls drew it (LC-449), so the misses are what no roll in the kill
    /// gave.</summary>
    private static void Pity(SystemContext ctx, LootTable t, EntityId player, EntityId monster, int x, int y,
        LootTableDef table, int scale, uint dropped, uint species, uint partyId)
    {
        uint judged = 0;
        int rolls = t.RollsOf(table);
        foreach (var e in table.Entries)
        {
            int i = t.PartIndex(e.Item);
            if (i < 0 || (judged & 1u << i) != 0) continue;
            judged |= 1u << i;
            ref var mark = ref t.MarkRef(player, i);
            if (!mark.Hunted) t.Journal.Add(new PartHuntedEvent(player, e.Item));
            mark.Hunted = true;
            if (((int)dropped & 1 << i) != 0) { mark.Misses = 0; continue; }
            // A guarantee of zero means the entry never guarantees, and its misses are left
            // unchanged.
            int guarantee = PartRules.GuaranteeAfter(e.WeightPerMille * scale / 1000, rolls);
            if (guarantee == 0) continue;
            // The count saturates at ushort.MaxValue rather than wrapping to zero.
            if (mark.Misses < ushort.MaxValue) mark.Misses++;
            if (mark.Misses < guarantee) continue;
            mark.Misses = 0;
            // A guaranteed drop gives the entry's minimum quantity, not a rolled one.
            Drop(ctx, t, player, monster, x, y, e.Item, (ushort)e.MinQty, species, partyId);
        }
    }

    /// <summary>Credit a kill-shaped quest objective to the credited players and to their party members near them (QU-110).</summary>
    private static void CreditWithParty(SystemContext ctx, LootTable t, IBodyView bodies, int x, int y, QuestCreditMessage credit)
    {
        var party = ctx.Read<IPartyView>();
        PartyCredit.AddPartyNear(bodies, party, t.Credited, x, y);
        foreach (var player in t.Credited) ctx.Send(player, ref credit);
        // Credited is shared by the kill and the camp credit. It must be empty before the next
        // credit gathers.
        t.Credited.Clear();
    }

    /// <summary>The roller's near party members, to share with the drop a roll lands (LC-448).</summary>
    private static void ShareDropsOf(SystemContext ctx, LootTable t, IBodyView bodies, EntityId player, int x, int y)
    {
        t.DropShare.Clear();
        t.DropShare.Add(player);
        PartyCredit.AddPartyNear(bodies, ctx.Read<IPartyView>(), t.DropShare, x, y);
        t.DropShare.RemoveAt(0); // the roller is credited separately, with the rest
    }

    private static void ShareDrop(SystemContext ctx, LootTable t, uint def, ushort count)
    {
        // the roller's near party members (LC-448): an item a helper delivers counts the same as one they take home
        if (t.DropShare.Count == 0) return;
        var credit = new QuestCreditMessage(QuestObjectiveKind.Gather, def, count);
        foreach (var player in t.DropShare) ctx.Send(player, ref credit);
    }
}
