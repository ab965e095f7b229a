/*
 * Runs the quest journal inside the simulation: load-time content checks, player and host commands
 * that start, advance, abandon and finish quests, and four systems that feed and publish it. All
 * per-character state lives in one QuestTable, indexed by entity slot, and both the commands and
 * the systems write to it. Every change appends an event to the table's Journal, and the publish
 * system sends and clears that journal after credit has run. Each validator only reads and rejects
 * with a code; the matching execute repeats the lookups and then changes the table, so it relies
 * on its validator having passed. Finishing is split the same way: CheckFinish dry-runs the bag
 * takes and rewards with ctx.Check, then Finish issues them.
 */
using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The quest journal (#227): authored quests and notice-board requests. A player
/// accepts a quest at its giver or at a board, world events credit its objectives,
/// and the turn-in takes the deliveries and pays the rewards. It registers the
/// quest, quest_template and notice_board def types.
/// </summary>
internal sealed class QuestsModule() : IModule
{
    /// <summary>
    /// Module id; it is also the def-store key CheckDefs reads quest, template and board defs from.
    /// </summary>
    public const string Id = "quests";
    /// <summary>
    /// The hold system runs only on ticks divisible by this, e.g. ticks 0, 25 and 50.
    /// </summary>
    private const int HoldCheckTicks = 25;
    /// <summary>
    /// A holder whose squared distance is at most this value squared (10000² = 100,000,000) gets
    /// the pool's order, or marks a pool-less site as wanted.
    /// </summary>
    private const int HoldStartMm = 10000;
    /// <summary>
    /// Release radius: an ordered pool is only released once the nearest holder is beyond this
    /// value squared (900,000,000) or gone, so between the two radii the current order stands.
    /// </summary>
    private const int HoldLeaveMm = 30000;

    /// <summary>
    /// Version 1 manifest listing the modules this one depends on, whose views and messages the
    /// code below reads.
    /// </summary>
    public ModuleManifest Manifest { get; } = new("quests", 1,
        ["bodies", "combat", "descent", "dungeon", "inventory", "npcs", "tuning", "wallet"]);

    /// <summary>
    /// The single table every command and system here works on; Build registers it as a table and
    /// as both views.
    /// </summary>
    readonly QuestTable _t = new();

    /// <summary>
    /// Throws when a non-null id is missing from the known set. Keys are "kind id", so a null id,
    /// meaning nothing is named, passes.
    /// </summary>
    private static void CheckRef(QuestDef q, string kind, string? id, ref KnownIds a)
    {
        if (id != null && !a.Known.Contains(kind + " " + id))
            throw new SimFormatException($"content: quest '{q.Id}' names unknown {kind} '{id}'");
    }

    /// <summary>Content checks: counts within bounds, board requests in their own
    /// pack with unique hashes, and every id a quest or dialogue names resolves.</summary>
    internal static void CheckDefs(DefDb defs)
    {
        // Hash checks for the quest and village types run before any counting or
        // cross-referencing.
        HgContent.CheckType<QuestDef>(defs, Id, "quest", d => d.Hash);
        HgContent.CheckType<VillageDef>(defs, "villages", "village", d => d.Hash);
        var known = new KnownIds();
        var quests = defs.All<QuestDef>(Id);
        // Only authored quests are counted here; the same cap of 128 is checked again once board
        // requests are added.
        if (quests.Count > 128) throw new SimFormatException($"content: more than {128} quests");
        if (defs.All<VillageDef>("villages").Count > 8)
            throw new SimFormatException($"content: more than {8} villages");
        // Each id that can be referenced goes in as "kind id" with ordinal comparison, so an npc
        // and an item with the same id stay distinct.
        known.Known = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var n in defs.All<NpcDef>("npcs")) known.Known.Add("npc " + n.Id);
        foreach (var s in defs.All<MonsterSpeciesDef>("monsters")) known.Known.Add("species " + s.Id);
        foreach (var it in defs.All<ItemDef>("loadout")) known.Known.Add("item " + it.Id);
        foreach (var v in defs.All<VillageDef>("villages")) known.Known.Add("village " + v.Id);
        foreach (var q in quests) known.Known.Add("quest " + q.Id);
        foreach (var f in defs.All<FishDef>("skills")) known.Known.Add("fish " + f.Id);
        HgContent.CheckType<QuestTemplateDef>(defs, Id, "quest template", d => d.Hash);
        HgContent.CheckType<NoticeBoardDef>(defs, Id, "notice board", d => d.Hash);

        // Starts with the authored quests; each board request is appended below so that the
        // reference checks cover both.
        var all = new List<QuestDef>(quests);
        // Hash-to-id map seeded with the authored quests, so TryAdd rejects a request whose hash
        // matches an authored quest or an earlier request.
        var ids = new SortedDictionary<uint, string>();
        foreach (var q in quests) ids[q.Hash] = q.Id;
        foreach (var board in defs.All<NoticeBoardDef>(Id))
        {
            foreach (var req in board.Requests)
            {
                // A request must be in the same content namespace as the board that lists it.
                if (ContentId.Namespace(req.Quest.Id) != ContentId.Namespace(board.Id))
                    throw new SimFormatException(
                        $"content: notice board '{board.Id}' request '{req.Quest.Id}' is not in pack '{ContentId.Namespace(board.Id)}'");
                if (!ids.TryAdd(req.Quest.Hash, req.Quest.Id))
                    throw new SimFormatException(
                        $"content: notice board '{board.Id}' request '{req.Quest.Id}' and quest '{ids[req.Quest.Hash]}' have the same id hash");
                all.Add(req.Quest);
            }
        }
        // Example: 120 authored quests plus 9 board requests makes 129 and fails.
        if (all.Count > 128) throw new SimFormatException($"content: more than {128} quests and board requests");

        foreach (var q in all)
        {
            // Giver and turn-in npc may be null, and a null passes CheckRef.
            CheckRef(q, "npc", q.Giver, ref known);
            CheckRef(q, "npc", q.TurnIn, ref known);
            foreach (var id in q.Requires) CheckRef(q, "quest", id, ref known);
            foreach (var id in q.Excludes) CheckRef(q, "quest", id, ref known);
            foreach (var r in q.Items) CheckRef(q, "item", r.Item, ref known);
            foreach (var step in q.Steps)
            {
                foreach (var o in step.Objectives)
                {
                    // Hold names its monster through Species; the switch below maps Hold to "none"
                    // with a null id, so its Target is never checked.
                    if (o.Kind == QuestObjectiveKind.Hold) CheckRef(q, "species", o.Species, ref known);
                    var kind = o.Kind switch
                    {
                        QuestObjectiveKind.Talk => "npc",
                        QuestObjectiveKind.Kill => "species",
                        QuestObjectiveKind.Gather or QuestObjectiveKind.Deliver
                            or QuestObjectiveKind.Craft => "item",
                        QuestObjectiveKind.Kindle or QuestObjectiveKind.VillageLit => "village",
                        QuestObjectiveKind.Fish => "fish",
                        _ => "none"
                    };
                    // Only these kinds must name a target. Fish may leave it empty, and then null
                    // is passed and nothing is checked; every other kind, such as Interact, also
                    // passes null.
                    var named = o.Kind is QuestObjectiveKind.Talk or QuestObjectiveKind.Kill
                            or QuestObjectiveKind.Gather or QuestObjectiveKind.Deliver
                            or QuestObjectiveKind.Kindle or QuestObjectiveKind.VillageLit
                            or QuestObjectiveKind.Craft
                        || (o.Kind == QuestObjectiveKind.Fish && o.Target.Length > 0);
                    CheckRef(q, kind, named ? o.Target : null, ref known);
                }
            }
        }

        // Dialogue may only name authored quests: board requests are not put in this set.
        var questHashes = new SortedSet<uint>();
        foreach (var q in quests) questHashes.Add(q.Hash);
        var villageHashes = new SortedSet<uint>();
        foreach (var v in defs.All<VillageDef>("villages")) villageHashes.Add(v.Hash);
        // Each when-condition on a node, line or choice, and each accept or turn-in action, must
        // resolve. For actions, the A field is read as a quest hash.
        foreach (var dlg in defs.All<DialogueDef>("npcs"))
        {
            foreach (var node in dlg.Nodes)
            {
                CheckWhen(dlg, node.When, questHashes, villageHashes);
                foreach (var line in node.Lines) CheckWhen(dlg, line.When, questHashes, villageHashes);
                foreach (var choice in node.Choices)
                {
                    CheckWhen(dlg, choice.When, questHashes, villageHashes);
                    foreach (var act in choice.Actions)
                    {
                        if ((act.Kind is DialogueActionKind.QuestAccept or DialogueActionKind.QuestTurnIn)
                            && !questHashes.Contains((uint)act.A))
                            throw new SimFormatException(
                                $"content: dialogue '{dlg.Id}' node {node.Id} names an unknown quest");
                    }
                }
            }
        }
    }

    public void Build(IModuleBuilder b)
    {
        b.DefType<QuestDef>("quest", QuestDef.Parse);
        b.DefType<QuestTemplateDef>("quest_template", QuestTemplateDef.Parse);
        b.DefType<NoticeBoardDef>("notice_board", NoticeBoardDef.Parse);
        _t.SetDefs(b.Defs);
        b.Table(_t);
        b.View<IQuestView, QuestTable>(_t);
        b.View<IQuestsSection, QuestTable>(_t);
        // Each command's reader reads its fields in the same order its writer writes them;
        // changing one side alone breaks decoding.
        b.Command<QuestAcceptCommand>("hg.quest-accept", ValidateAccept, ExecuteAccept,
            (w, c) => { w.WriteEntity(c.Npc); w.WriteUInt32(c.Quest); },
            (ref SimReader r) => new QuestAcceptCommand(r.ReadEntity(), r.ReadUInt32()));
        b.Command<QuestTurnInCommand>("hg.quest-turn-in", ValidateTurnIn, ExecuteTurnIn,
            (w, c) => { w.WriteEntity(c.Npc); w.WriteUInt32(c.Quest); },
            (ref SimReader r) => new QuestTurnInCommand(r.ReadEntity(), r.ReadUInt32()));
        b.Command<QuestAbandonCommand>("hg.quest-abandon", ValidateAbandon, ExecuteAbandon,
            (w, c) => w.WriteUInt32(c.Quest),
            (ref SimReader r) => new QuestAbandonCommand(r.ReadUInt32()));
        b.Command<QuestInteractCommand>("hg.quest-interact", ValidateInteract, ExecuteInteract,
            (w, c) => { w.WriteUInt32(c.Quest); w.WriteInt32(c.Objective); },
            (ref SimReader r) => new QuestInteractCommand(r.ReadUInt32(), r.ReadInt32()));
        b.Command<QuestGrantCommand>("hg.quest-grant", ValidateGrant, ExecuteGrant,
            (w, c) => { w.WriteEntity(c.Character); w.WriteUInt32(c.Quest); },
            (ref SimReader r) => new QuestGrantCommand(r.ReadEntity(), r.ReadUInt32()));
        // Registered as a follow-up command. Unlike the other verbs, its validator has no player
        // or host check.
        b.FollowUpCommand<QuestFoundCommand>("hg.quest-found", ValidateFound, ExecuteFound,
            (w, c) => { w.WriteEntity(c.Character); w.WriteUInt32(c.Quest); },
            (ref SimReader r) => new QuestFoundCommand(r.ReadEntity(), r.ReadUInt32()));
        b.Command<BoardAcceptCommand>("hg.board-accept", ValidateBoardAccept, ExecuteBoardAccept,
            (w, c) => { w.WriteUInt32(c.Board); w.WriteUInt32(c.Quest); },
            (ref SimReader r) => new BoardAcceptCommand(r.ReadUInt32(), r.ReadUInt32()));
        b.Command<BoardTurnInCommand>("hg.board-turn-in", ValidateBoardTurnIn, ExecuteBoardTurnIn,
            (w, c) => { w.WriteUInt32(c.Board); w.WriteUInt32(c.Quest); },
            (ref SimReader r) => new BoardTurnInCommand(r.ReadUInt32(), r.ReadUInt32()));
        // Only player 0, the host, may set the clock, and only to a positive number of seconds.
        b.Command<WorldClockCommand>("hg.world-clock",
            (a, c) => c.Player != 0 || c.UnixSeconds <= 0
                ? CommandResult.Reject("quest.host-only") : CommandResult.Accept,
            SetClock,
            (w, c) => w.WriteInt64(c.UnixSeconds),
            (ref SimReader r) => new WorldClockCommand(r.ReadInt64()));
        b.Command<TestQuestCommand>("hg.test-quest", ValidateTest, ExecuteTest,
            (w, c) => { w.WriteByte((byte)c.Op); w.WriteInt32(c.Index); },
            (ref SimReader r) => new TestQuestCommand((TestQuestOp)r.ReadByte(), r.ReadInt32()));
        // Import runs in the simulate phase. Hold comes after it and after combat's character
        // import, so hold sees the rows imported this tick.
        b.System("import", Phase.Simulate, Import).Writes<QuestTable>();
        b.System("hold", Phase.Simulate, Hold)
            .Reads<IBodyView>().Reads<IBrainView>().Reads<IHealthView>()
            .Writes<QuestTable>().After("quests/import").After("combat/import-character");
        // Credit runs before descent's publish, and publish follows credit, so events that credit
        // adds go out in the same pass.
        b.System("credit", Phase.Publish, Credit)
            .Reads<IDungeonView>().Reads<IDescentView>().Writes<QuestTable>()
            .Before("descent/publish");
        b.System("publish", Phase.Publish, Publish).Writes<QuestTable>().After("quests/credit");
        // Save section 2 with no migrations; writing and reading are handed to the table.
        b.SaveSection(2, WriteSave, ReadSave, Array.Empty<SaveMigration>());
    }

    /// <summary>
    /// Chooses the base so that ClockBase plus the current tick equals UnixSeconds × 50. For
    /// example, 1000 seconds at tick 200 gives 50000 − 200 = 49800. checked throws on overflow
    /// instead of wrapping.
    /// </summary>
    private void SetClock(CommandContext ctx, WorldClockCommand c) => _t.ClockBase = checked(c.UnixSeconds * 50L - (long)ctx.Tick);
    private void WriteSave(SimWriter w) => _t.Write(w);
    private void ReadSave(ref SimReader r, int v) => _t.Read(ref r, v);

    // ---- accepting: player-issued ----
    /// Shared checks for the npc verbs: a joined player, a known quest, the
    /// quest's own giver (or turn-in npc), and in reach of it.
    private string? AtNpc(CommandReadContext ctx, int player, EntityId npc, uint quest,
        bool turnIn, out int q, out EntityId me)
    {
        // q is set before any return, and TryGetPlayer always sets me, so both out values are
        // assigned on every path.
        q = _t.IndexOf(quest);
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out me)) return "body.not-joined";
        if (q < 0) return "quest.unknown";
        var def = _t.DefList[q];
        // A quest with no giver, or no turn-in npc, can never pass this check.
        var needed = turnIn ? def.TurnInNpc : def.Giver;
        // If the npc lookup returns null, the check rejects with quest.not-giver.
        var at = ctx.View<INpcView>().NpcAt((int)npc.Index, npc.Generation);
        if (needed is null || at is null || at.Id != needed) return "quest.not-giver";
        // Squared distance against 4000²: dx 3000 and dy 2000 give 13,000,000 ≤ 16,000,000, which
        // is in reach.
        return BodyRange.DistSq(ctx.View<IBodyView>(), (int)me.Index, (int)npc.Index) > 4000L * 4000
            ? "quest.out-of-range" : null;
    }
    /// The accept rule without the distance: not held, the cap, and the
    /// quests it names.
    private string? AcceptCode(EntityId me, int q)
    {
        // Any row, active or done, counts as taken; only the board accept reopens a finished row.
        if (_t.Find(me, q) != null) return "quest.taken";
        // The cap of 16 active quests applies only once the player has a table row; without one
        // they hold none.
        if (_t.Has((int)me.Index, me.Generation) && _t.ActiveCount((int)me.Index) >= 16)
            return "quest.full";
        // CanAccept applies the requires and excludes rule, and its failure is reported as locked.
        return _t.CanAccept(me, q) ? null : "quest.locked";
    }
    private CommandResult ValidateAccept(CommandReadContext ctx, QuestAcceptCommand c)
    {
        var bad = AtNpc(ctx, c.Player, c.Npc, c.Quest, false, out _, out var me);
        if (bad != null) return CommandResult.Reject(bad);
        // AtNpc's quest index was discarded, so IndexOf is called again here.
        var code = AcceptCode(me, _t.IndexOf(c.Quest));
        return code is null ? CommandResult.Accept : CommandResult.Reject(code);
    }
    private void ExecuteAccept(CommandContext ctx, QuestAcceptCommand c)
    {
        // The lookup result is not checked, because the validator already required a joined
        // player.
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        Start(me, _t.IndexOf(c.Quest));
    }
    /// Start a quest: a row in the player's journal and a change event.
    private void Start(EntityId me, int q)
    {
        // Ensure returns the player's table slot, creating it on first use; Start then adds the
        // quest row.
        var i = _t.Ensure(me);
        _t.Start(i, q);
        _t.Journal.Add(new QuestChangedEvent(me, q));
    }

    // ---- turning in ----
    /// What a finish takes from the bags: the first way whose objectives are
    /// all met, its deliveries drawn slot by slot.
    private static List<(byte Slot, ItemStack Stack, ushort Take)> DeliverPlan(
        QuestStep step, QuestRow row, EntityId me, IInventoryView bags)
    {
        var demand = new List<(byte Slot, ItemStack Stack, ushort Take)>();
        // With no ways the plan is empty, and nothing is taken.
        if (step.Ways.Count == 0) return demand;
        // i walks the counters across all ways in order. For ways [[A, B], [C]], A reads counter
        // 0, B reads counter 1 and C reads counter 2.
        int i = 0;
        IReadOnlyList<QuestObjective>? way = null;
        foreach (var w in step.Ways)
        {
            var ok = true;
            foreach (var o in w)
            {
                // Deliver objectives count what is in the bags now; every other kind reads its
                // stored counter.
                var have = o.Kind == QuestObjectiveKind.Deliver
                    ? QuestTable.BagCount(bags, me, o.TargetHash) : row.Counters[i];
                if (have < o.Count) ok = false;
                i++;
            }
            // The first fully met way wins, and later ways are not looked at.
            if (ok) { way = w; break; }
        }
        if (way is null) return demand;
        foreach (var o in way)
        {
            if (o.Kind != QuestObjectiveKind.Deliver) continue;
            var need = o.Count;
            // Scans bag slots 0 to 23, taking from each matching stack until the count is covered.
            // Need 5 with 3 in slot 2 and 4 in slot 7 plans 3 from slot 2 and 2 from slot 7.
            for (byte s = 0; s < 24 && need > 0; ++s)
            {
                var st = bags.At(me, s);
                if (st.Def != o.TargetHash) continue;
                var take = (ushort)IntMath.Min(need, (int)st.Count);
                demand.Add((s, st, take));
                need -= take;
            }
        }
        return demand;
    }
    /// The reward commands: each item, then the coins if any.
    private static IEnumerable<Command> Rewards(QuestDef def, EntityId me, int coins)
    {
        foreach (var r in def.Items)
            yield return new GrantItemCommand(me, r.Hash, (ushort)r.Count, ItemSource.Quest, def.Hash);
        // Zero or negative coins issue no coin command.
        if (coins > 0) yield return new CoinsAddCommand(me, coins, CoinReason.Quest, def.Hash);
    }
    private CommandResult CheckFinish(CommandReadContext ctx, EntityId me, int q, int coins)
    {
        var bags = ctx.View<IInventoryView>();
        var row = _t.Find(me, q);
        // Only an active row can be finished; a done or missing row is rejected.
        if (row is not { Status: QuestStatus.Active }) return CommandResult.Reject("quest.not-active");
        // Complete is the table's own rule.
        if (!_t.ReadyToTurnIn(me, q, bags)) return CommandResult.Reject("quest.not-ready");
        var def = _t.DefList[q];
        // Dry-runs each planned take and then each reward through ctx.Check. The first failing
        // result becomes the rejection, so a refused take or grant stops the turn-in.
        foreach (var (slot, stack, take) in DeliverPlan(def.Steps[row.Step], row, me, bags))
        {
            var c = ctx.Check(new TakeBagItemCommand(me, slot, stack.Def, stack.ItemId,
                take, ItemSource.Quest));
            if (!c.Ok) return c;
        }
        foreach (var cm in Rewards(def, me, coins))
        {
            var c = ctx.Check(cm);
            if (!c.Ok) return c;
        }
        return CommandResult.Accept;
    }
    /// <summary>
    /// Carries out a turn-in that CheckFinish accepted. It rebuilds the delivery plan from the
    /// inventory view at execution, issues the takes and rewards, sends xp only when positive, and
    /// marks the row done.
    /// </summary>
    private void Finish(CommandContext ctx, EntityId me, int q, int coins, int xp)
    {
        var row = _t.Find(me, q);
        var def = _t.DefList[q];
        foreach (var (slot, stack, take) in DeliverPlan(def.Steps[row!.Step], row, me, ctx.View<IInventoryView>()))
            ctx.Issue(new TakeBagItemCommand(me, slot, stack.Def, stack.ItemId, take, ItemSource.Quest));
        foreach (var cm in Rewards(def, me, coins)) ctx.Issue(cm);
        if (xp > 0)
        {
            var granted = new XpGrantedMessage(xp, def.Hash);
            ctx.Send(me, ref granted);
        }
        // The row stays in the journal as Done with cleared counters. DoneTick is stored in world
        // time, not in raw ticks.
        row.Status = QuestStatus.Done;
        row.DoneTick = _t.WorldTime(ctx.Tick);
        Array.Clear(row.Counters);
        _t.Journal.Add(new QuestChangedEvent(me, q));
        _t.Journal.Add(new QuestCompletedEvent(me, def.Hash, ctx.Tick));
        var s = (int)me.Index;
        // Flags are merged only when they add a bit. With 0101 held and 0110 granted, the result
        // 0111 differs, so it is stored and an extra event with quest -1 is added; granting 0100
        // changes nothing and adds no event.
        if ((_t.FlagCol[s] | def.Flags) != _t.FlagCol[s])
        {
            _t.FlagCol[s] |= def.Flags;
            _t.Journal.Add(new QuestChangedEvent(me, -1));
        }
    }
    private CommandResult ValidateTurnIn(CommandReadContext ctx, QuestTurnInCommand c)
    {
        var bad = AtNpc(ctx, c.Player, c.Npc, c.Quest, true, out var q, out var me);
        // Authored turn-ins pay the def's own coins; board turn-ins pass rested-adjusted coins
        // instead.
        return bad!=null ? CommandResult.Reject(bad) : CheckFinish(ctx, me, q, _t.DefList[q].Coins);
    }
    private void ExecuteTurnIn(CommandContext ctx, QuestTurnInCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var q = _t.IndexOf(c.Quest);
        // The authored def's coins and xp are paid as they stand, with no rested bonus.
        Finish(ctx, me, q, _t.DefList[q].Coins, _t.DefList[q].Xp);
    }

    // ---- the board (#233) ----
    /// Shared checks for the two board verbs: a joined player, a known board
    /// that lists the quest as a request, in reach and on their feet.
    private string? AtBoard(CommandReadContext ctx, int player, uint board, uint quest,
        out int b, out int req, out int q, out EntityId me)
    {
        // req starts at -1, so it is assigned on every early return.
        req = -1;
        b = _t.BoardIndexOf(board);
        q = _t.IndexOf(quest);
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(player, out me)) return "body.not-joined";
        if (b < 0) return "board.unknown";
        // The quest must be a request of this very board: BoardRequestOf returns the index of the
        // board that lists it.
        if (q < 0 || _t.BoardRequestOf(q, out req) != b) return "board.not-a-request";
        var def = _t.BoardList[b];
        // In reach of the board.
        long dx = bodies.X[(int)me.Index] - def.X;
        long dy = bodies.Y[(int)me.Index] - def.Y;
        // Squared distance against 3000²: dx 2000 and dy 2000 give 8,000,000 ≤ 9,000,000, which is
        // in reach.
        if (dx * dx + dy * dy > 3000L * 3000) return "board.out-of-range";
        // A downed player is turned away with npc.busy.
        return ctx.View<IHealthView>().IsDown((int)me.Index, ctx.Tick) ? "npc.busy" : null;
    }
    private CommandResult ValidateBoardAccept(CommandReadContext ctx, BoardAcceptCommand c)
    {
        var bad = AtBoard(ctx, c.Player, c.Board, c.Quest, out var b, out var req, out var q, out var me);
        if (bad != null) return CommandResult.Reject(bad);
        // A SlotOf result below zero means the request is not posted at the current world time.
        if (NoticeBoardRules.SlotOf(_t.BoardList[b], req, _t.WorldTime(ctx.Tick),
                out _, out _) < 0) return CommandResult.Reject("board.not-posted");
        // A missing row passes, an active row is taken, and a done row may accept again only when
        // DoneBefore allows it for this posting.
        var row = _t.Find(me, q);
        if (row is { Status: QuestStatus.Active }) return CommandResult.Reject("quest.taken");
        // One finish per posting.
        if (row != null && !_t.DoneBefore(row, b, req, ctx.Tick))
            return CommandResult.Reject("board.done-this-posting");
        // Same cap of 16 active quests as an npc accept; no requires or excludes rule is applied
        // to board requests.
        return _t.Has((int)me.Index, me.Generation) && _t.ActiveCount((int)me.Index)
                >= 16
            ? CommandResult.Reject("quest.full") : CommandResult.Accept;
    }
    private void ExecuteBoardAccept(CommandContext ctx, BoardAcceptCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var q = _t.IndexOf(c.Quest);
        var row = _t.Find(me, q);
        // A first accept creates the row through Start; a finished row is reset in place.
        if (row == null) { Start(me, q); return; }
        // No "taken before" lock; a finished row takes the accept again.
        row.Status = QuestStatus.Active;
        // The row takes the def's current version, step 0, no done time and zeroed counters, so
        // the old finish leaves nothing behind.
        row.Version = _t.DefList[q].Version;
        row.Step = 0;
        row.DoneTick = -1;
        Array.Clear(row.Counters);
        _t.Journal.Add(new QuestChangedEvent(me, q));
    }
    /// The request's coins and xp with the rested bonus applied.
    private (int Coins, int Xp) BoardRewards(EntityId me, int b, int q, long tick)
    {
        // The table gives the rested percent for this player, board and tick, and both coins and
        // xp are scaled by it.
        var rested = _t.RestedPercent(me, b, tick);
        var def = _t.DefList[q];
        return (NoticeBoardRules.WithRested(def.Coins, rested),
            NoticeBoardRules.WithRested(def.Xp, rested));
    }
    private CommandResult ValidateBoardTurnIn(CommandReadContext ctx, BoardTurnInCommand c)
    {
        var bad = AtBoard(ctx, c.Player, c.Board, c.Quest, out var b, out _, out var q, out var me);
        // The validator passes only the coins on, since xp is sent as a message rather than
        // checked as a command.
        return bad != null ? CommandResult.Reject(bad)
            : CheckFinish(ctx, me, q, BoardRewards(me, b, q, ctx.Tick).Coins);
    }
    private void ExecuteBoardTurnIn(CommandContext ctx, BoardTurnInCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var b = _t.BoardIndexOf(c.Board);
        var q = _t.IndexOf(c.Quest);
        var (coins, xp) = BoardRewards(me, b, q, ctx.Tick);
        // Rewards are worked out before RestedFrom is reset below, so this turn-in still gets the
        // bonus built up so far.
        Finish(ctx, me, q, coins, xp);
        // The rested gap measures from here.
        _t.RestedFrom[(int)me.Index] = _t.WorldTime(ctx.Tick);
    }

    // ---- abandoning ----
    private CommandResult ValidateAbandon(CommandReadContext ctx, QuestAbandonCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        var q = _t.IndexOf(c.Quest);
        if (q < 0) return CommandResult.Reject("quest.unknown");
        var row = _t.Find(me, q);
        // Only an active row can be abandoned; a done row stays.
        return row is { Status: QuestStatus.Active } ? CommandResult.Accept : CommandResult.Reject("quest.not-active");
    }
    private void ExecuteAbandon(CommandContext ctx, QuestAbandonCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var q = _t.IndexOf(c.Quest);
        // The row is removed outright, so the quest no longer counts as taken and can be accepted
        // afresh at its giver.
        var rows = _t.Rows[(int)me.Index];
        rows!.Remove(_t.Find(me, q)!);
        _t.Journal.Add(new QuestChangedEvent(me, q));
    }

    // ---- interacting: the player fills one of their own counters ----
    /// A lit village of the objective's target in reach: its frame for a
    /// Kindle objective, any of its kilns otherwise.
    internal static bool SharedFireInReach(IVillageView villages, QuestObjective o,
        int x, int y)
    {
        // Fails for an unknown, inactive or unlit village.
        var v = villages.IndexOf(o.TargetHash);
        if (v < 0 || !villages.Active(v) || villages.State(v) != VillageState.Lit)
            return false;
        var d = villages.Defs[v];
        if (o.Kind == QuestObjectiveKind.Kindle)
            return InReach(x, y, d.FrameX, d.FrameY);
        // Any one kiln in reach is enough.
        foreach (var (kx, ky) in d.Kilns) if (InReach(x, y, kx, ky)) return true;
        return false;
    }
    /// <summary>
    /// Inclusive bound: a distance of exactly 3000 counts as in reach.
    /// </summary>
    internal static bool InReach(int ax, int ay, int bx, int by) =>
        (long)(ax - bx) * (ax - bx) + (long)(ay - by) * (ay - by) <= 3000L * 3000;
    private CommandResult ValidateInteract(CommandReadContext ctx, QuestInteractCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        var q = _t.IndexOf(c.Quest);
        if (q < 0) return CommandResult.Reject("quest.unknown");
        var row = _t.Find(me, q);
        if (row is not { Status: QuestStatus.Active }) return CommandResult.Reject("quest.not-active");
        var objs = _t.DefList[q].Steps[row.Step].Objectives;
        // The unsigned cast rejects negative indexes along with those past the end.
        if ((uint)c.Objective >= (uint)objs.Count) return CommandResult.Reject("quest.no-point");
        var o = objs[c.Objective];
        // An objective that is already full is rejected rather than filled again.
        if (row.Counters[c.Objective] >= o.Count) return CommandResult.Reject("quest.no-point");
        var h = (int)me.Index;
        if (o.Kind == QuestObjectiveKind.Kindle || o.Kind == QuestObjectiveKind.VillageLit)
        {
            // A shared fire (#245): lit and in reach of you.
            if (!SharedFireInReach(ctx.View<IVillageView>(), o, bodies.X[h], bodies.Y[h]))
                return CommandResult.Reject("quest.no-point");
        }
        else
        {
            // Apart from Kindle and VillageLit, only Interact objectives can be filled by hand.
            if (o.Kind != QuestObjectiveKind.Interact) return CommandResult.Reject("quest.no-point");
            // The objective must belong to the current dungeon view, and its point must be within
            // 3000.
            if (!o.LivesIn(ctx.View<IDungeonView>())) return CommandResult.Reject("quest.no-point");
            long dx = bodies.X[h] - o.X;
            long dy = bodies.Y[h] - o.Y;
            if (dx * dx + dy * dy > 3000L * 3000) return CommandResult.Reject("quest.out-of-range");
        }
        // A downed body cannot act.
        return ctx.View<IHealthView>().IsDown(h, ctx.Tick)
            ? CommandResult.Reject("npc.busy") : CommandResult.Accept;
    }
    private void ExecuteInteract(CommandContext ctx, QuestInteractCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var q = _t.IndexOf(c.Quest);
        var row = _t.Find(me, q);
        // The counter jumps straight to the full count, so one interact completes the objective.
        row!.Counters[c.Objective] = _t.DefList[q].Steps[row.Step].Objectives[c.Objective].Count;
        // Advance may move the row on through later steps, clearing counters each time.
        Advance(_t, me, row);
        _t.Journal.Add(new QuestChangedEvent(me, q));
    }

    // ---- the host grants ----
    private CommandResult ValidateGrant(CommandReadContext ctx, QuestGrantCommand c)
    {
        // Only player 0, the host, may grant.
        if (c.Player != 0) return CommandResult.Reject("quest.host-only");
        if (_t.IndexOf(c.Quest) < 0) return CommandResult.Reject("quest.unknown");
        // In preview the liveness check is skipped.
        if (!ctx.IsPreview && !ctx.IsAlive(c.Character)) return CommandResult.Reject("body.no-entity");
        // Unlike an accept, a grant ignores the cap and the requires and excludes rule; it only
        // refuses a quest already held.
        return _t.Find(c.Character, _t.IndexOf(c.Quest)) == null ? CommandResult.Accept : CommandResult.Reject("quest.taken");
    }
    /// The accept rule without the giver.
    private CommandResult ValidateFound(CommandReadContext ctx, QuestFoundCommand c)
    {
        var q = _t.IndexOf(c.Quest);
        if (q < 0) return CommandResult.Reject("quest.unknown");
        if (!ctx.IsPreview && !ctx.IsAlive(c.Character)) return CommandResult.Reject("body.no-entity");
        if (_t.Find(c.Character, q) != null) return CommandResult.Reject("quest.taken");
        // A CanAccept failure is reported here as quest.full.
        return _t.CanAccept(c.Character, q) ? CommandResult.Accept : CommandResult.Reject("quest.full");
    }
    private void ExecuteFound(CommandContext ctx, QuestFoundCommand c) => Start(c.Character, _t.IndexOf(c.Quest));
    private void ExecuteGrant(CommandContext ctx, QuestGrantCommand c) => Start(c.Character, _t.IndexOf(c.Quest));

    // ---- test hooks ----
    private CommandResult ValidateTest(CommandReadContext ctx, TestQuestCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        // Test commands name a def index, not a hash; the unsigned cast also rejects negative
        // indexes.
        if ((uint)c.Index >= (uint)_t.DefList.Length) return CommandResult.Reject("quest.unknown");
        return c.Op switch
        {
            TestQuestOp.Grant => _t.Find(me, c.Index) == null ? CommandResult.Accept : CommandResult.Reject("quest.taken"),
            TestQuestOp.MeetStep =>
                _t.Find(me, c.Index) is { Status: QuestStatus.Active } ? CommandResult.Accept
                    : CommandResult.Reject("quest.not-active"),
            TestQuestOp.Done => _t.Find(me, c.Index) is null or { Status: QuestStatus.Active } ? CommandResult.Accept : CommandResult.Reject("quest.taken"),
            _ => CommandResult.Reject("quest.unknown")
        };
    }
    private void ExecuteTest(CommandContext ctx, TestQuestCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        if (c.Op == TestQuestOp.Grant) { Start(me, c.Index); return; }
        if (c.Op == TestQuestOp.Done)
        {
            // A missing row is started first, so there is a row to mark done.
            if (_t.Find(me, c.Index) == null) Start(me, c.Index);
            var row = _t.Find(me, c.Index)!;
            row.Status = QuestStatus.Done;
            row.DoneTick = _t.WorldTime(ctx.Tick);
            Array.Clear(row.Counters);
            _t.Journal.Add(new QuestChangedEvent(me, c.Index));
            var s = (int)me.Index;
            // Same flag merge as in Finish: stored only when new bits appear, then an event with
            // quest -1.
            if ((_t.FlagCol[s] | _t.DefList[c.Index].Flags) != _t.FlagCol[s])
            {
                _t.FlagCol[s] |= _t.DefList[c.Index].Flags;
                _t.Journal.Add(new QuestChangedEvent(me, -1));
            }
            return;
        }
        var row2 = _t.Find(me, c.Index)!;
        var step = _t.DefList[c.Index].Steps[row2.Step];
        // MeetStep fills only the first way's counters, from index 0 upward, then lets Advance
        // step on.
        if (step.Ways.Count > 0) for (int i = 0; i < step.Ways[0].Count; i++) row2.Counters[i] = step.Ways[0][i].Count;
        Advance(_t, me, row2);
        _t.Journal.Add(new QuestChangedEvent(me, c.Index));
    }

    // ---- objectives ----
    /// Step on while the current step is met, short of the last step.
    private static void Advance(QuestTable t, EntityId me, QuestRow row)
    {
        var def = t.DefList[row.Quest];
        // Stops short of the last step, so the last step's completion is left to the turn-in.
        // StepMet gets null bags here. With 3 steps and steps 0 and 1 met, the row moves from 0 to
        // 1 to 2 and stops.
        while (row.Step < def.Steps.Count - 1
            && QuestTable.StepMet(def.Steps[row.Step], row, me, null))
        {
            row.Step++;
            // Counters belong to one step, so each new step starts from zero.
            Array.Clear(row.Counters);
        }
    }
    /// Every matching objective of every active quest takes <paramref name="amount"/>.
    private static void Give(QuestTable t, int i, QuestObjectiveKind kind, uint subject, int amount)
    {
        // Skips slots without a live row, and skips amounts of zero or less.
        if (!t.Has(i, t.Gen[i]) || amount <= 0) return;
        var me = new EntityId((uint)i, t.Gen[i]);
        foreach (var row in t.Rows[i]!)
        {
            if (row.Status != QuestStatus.Active) continue;
            var objs = t.DefList[row.Quest].Steps[row.Step].Objectives;
            var grew = false;
            for (int k = 0; k < objs.Count; k++)
            {
                var o = objs[k];
                // A TargetHash of 0 matches any subject; a full counter takes no more.
                if (o.Kind != kind || (o.TargetHash != 0 && o.TargetHash != subject)
                    || row.Counters[k] >= o.Count) continue;
                // Adds in long and caps at the count: count 10, counter 7 and amount 5 give
                // min(10, 12) = 10.
                row.Counters[k] = (int)IntMath.Min(o.Count, row.Counters[k] + (long)amount);
                grew = true;
            }
            // Rows where nothing grew get no Advance and no event.
            if (!grew) continue;
            Advance(t, me, row);
            t.Journal.Add(new QuestChangedEvent(me, row.Quest));
        }
    }
    /// <summary>
    /// Returns the slot index when the table has a row for this exact entity and generation,
    /// otherwise -1.
    /// </summary>
    private static int RowOf(QuestTable t, EntityId e) => t.Has((int)e.Index, e.Generation) ? (int)e.Index : -1;
    private static void Credit(SystemContext ctx)
    {
        var t = ctx.Write<QuestTable>();
        // Nothing is credited while a descent is active or while the table has no slots.
        if (t.Slots == 0 || ctx.Read<IDescentView>().Active) return;
        foreach (var m in ctx.Messages<QuestCreditMessage>())
        {
            var i = RowOf(t, m.Entity);
            if (i >= 0) Give(t, i, m.Payload.Kind, m.Payload.Subject, m.Payload.Amount);
        }
        foreach (var m in ctx.Messages<GuardedBlowMessage>())
        {
            // Only perfect guards count, one each, with subject 0.
            if (!m.Payload.Perfect) continue;
            var i = RowOf(t, m.Payload.Player);
            if (i >= 0) Give(t, i, QuestObjectiveKind.PerfectGuard, 0, 1);
        }
        foreach (var m in ctx.Messages<LootDropMessage>())
        {
            var i = RowOf(t, m.Entity);
            // Loot drops feed Gather objectives, by item def and count.
            if (i >= 0) Give(t, i, QuestObjectiveKind.Gather, m.Payload.Def, m.Payload.Count);
        }
        var d = ctx.Read<IDungeonView>();
        // Floor clears count only inside an active dungeon; the credits above do not depend on
        // this.
        if (!d.Active) return;
        foreach (var m in ctx.Messages<XpEarnedMessage>())
        {
            if (m.Payload.Source != XpSource.FloorClear) continue;
            var i = RowOf(t, m.Entity);
            // The subject is the active dungeon's own id.
            if (i >= 0) Give(t, i, QuestObjectiveKind.DungeonFloor, d.Data.Id, 1);
        }
    }

    // ---- dialogue when-terms must name real quests and villages ----
    private static void CheckWhen(DialogueDef t, DialogueCondition c,
        SortedSet<uint> quests, SortedSet<uint> villages)
    {
        // The kinds that read A as a quest hash (DialogueFacts).
        if ((c.Kind == DialogueConditionKind.QuestCanAccept
            || c.Kind == DialogueConditionKind.QuestDone
            || c.Kind == DialogueConditionKind.QuestActive
            || c.Kind == DialogueConditionKind.QuestReady) && !quests.Contains((uint)c.A))
            throw new SimFormatException($"content: dialogue '{t.Id}' names an unknown quest");
        // A VillageLit condition's A field is read as a village hash and must name a known
        // village.
        if (c.Kind == DialogueConditionKind.VillageLit && !villages.Contains((uint)c.A))
            throw new SimFormatException($"content: dialogue '{t.Id}' names an unknown village");
    }

    // ---- hold sites ----
    /// Every few ticks: for each hold site, order its pool toward the nearest
    /// player holding an active objective for it once that player is close, or
    /// release it when no such player is left in range. A site without a pool
    /// is noted as wanted when a holder is close.
    private static void Hold(SystemContext ctx)
    {
        // Runs only on every HoldCheckTicks-th tick.
        if ((long)ctx.Tick % HoldCheckTicks != 0) return;
        var t = ctx.Write<QuestTable>();
        if (t.HoldSites.Length == 0) return;
        var brains = ctx.Read<IBrainView>();
        var bodies = ctx.Read<IBodyView>();
        var health = ctx.Read<IHealthView>();
        // The wanted set is rebuilt on every check.
        t.HoldWanted.Clear();
        // Without a pool, a site is only marked wanted when a holder is close. With a pool, it is
        // ordered toward a close holder, or released when it reports want above zero and no holder
        // is within the leave radius.
        foreach (var site in t.HoldSites)
        {
            var pool = brains.HoldPool(site.Site, out var want);
            var near = NearestHolder(ctx, t, bodies, health, site, out var d2);
            if (pool.IsNone)
            {
                if (!near.IsNone && d2 <= HoldStartMm
                    * (long)HoldStartMm)
                    t.HoldWanted.Add(site);
                continue;
            }
            // Hysteresis example: a holder at d2 = 20000² is beyond the start radius but inside
            // the leave radius, so neither branch sends and the pool keeps its current order.
            if (!near.IsNone && d2 <= HoldStartMm
                * (long)HoldStartMm)
            {
                var order = new HoldOrderMessage(site.Site, near);
                ctx.Send(pool, ref order);
            }
            else if (want > 0 && (near.IsNone || d2 > HoldLeaveMm
                * (long)HoldLeaveMm))
            {
                var release = new HoldOrderMessage(site.Site, EntityId.None);
                ctx.Send(pool, ref release);
            }
        }
    }
    /// The nearest live player holding an active objective for the site.
    private static EntityId NearestHolder(SystemContext ctx, QuestTable t,
        IBodyView bodies, IHealthView health, QuestHoldSite site, out long best)
    {
        best = long.MaxValue;
        var me = EntityId.None;
        // Only slots present in both the table and the body view are scanned.
        var slots = IntMath.Min(t.Slots, bodies.SlotCount);
        for (int i = 0; i < slots; ++i)
        {
            // Skips slots with no rows or a stale row, non-player bodies, players with no unfilled
            // hold objective for this site, and downed players.
            if (t.Rows[i] is not { } rows || !t.Has(i, t.Gen[i])
                || bodies.Kind[i] != BodyKind.Player || !Holds(t, rows, site.Site)
                || health.IsDown(i, ctx.Tick)) continue;
            var dx = bodies.X[i] - site.X;
            var dy = bodies.Y[i] - site.Y;
            var d = dx * (long)dx + dy * (long)dy;
            // On a tie the first, lower slot is kept.
            if (d >= best) continue;
            best = d; me = new EntityId((uint)i, t.Gen[i]);
        }
        return me;
    }
    private static bool Holds(QuestTable t, List<QuestRow> rows, uint site)
    {
        foreach (var row in rows)
        {
            if (row.Status != QuestStatus.Active) continue;
            var objs = t.DefList[row.Quest].Steps[row.Step].Objectives;
            // Only an unfilled Hold objective on the current step, aimed at this site, makes the
            // player a holder.
            for (int i = 0; i < objs.Count; ++i)
                if (objs[i].Kind == QuestObjectiveKind.Hold && objs[i].TargetHash == site
                    && row.Counters[i] < objs[i].Count) return true;
        }
        return false;
    }
    /// Pull each live character's quest section, then free the rows whose
    /// entity is gone.
    private static void Import(SystemContext ctx)
    {
        var quests = ctx.Write<QuestTable>();
        foreach (var m in ctx.Messages<CharacterSectionMessage>())
        {
            // Only section 8 is this module's, and only for entities that are still alive.
            if (m.Payload.Section != 8
                || !ctx.Entities.IsAlive(m.Entity)) continue;
            var i = quests.Ensure(m.Entity);
            // The slot is filled from the section bytes at the given version, and the event with
            // quest -1 follows.
            quests.Import(i, m.Payload.Version, m.Payload.Bytes);
            quests.Journal.Add(new QuestChangedEvent(m.Entity, -1));
        }
        // A row whose entity has despawned goes back to the pool.
        for (int i = 0; i < quests.Slots; ++i)
            if (quests.Gen[i] != 0 && !ctx.Entities.IsAlive(new EntityId((uint)i, quests.Gen[i])))
                quests.Remove(i);
    }
    /// Publish the journal's events, then clear it.
    private static void Publish(SystemContext ctx)
    {
        var t = ctx.Write<QuestTable>();
        // Events go out in the order they were added.
        for (int i = 0; i < t.Journal.Count; ++i) ctx.Publish(t.Journal[i]);
        // Clearing after publishing keeps each event from going out twice.
        t.Journal.Clear();
    }
    /// The known content ids the def check resolves names against.
    private struct KnownIds
    {
        /// <summary>
        /// Entries are strings of a kind, a space and an id; CheckDefs fills this set and CheckRef
        /// reads it.
        /// </summary>
        public SortedSet<string> Known;
    }
}
