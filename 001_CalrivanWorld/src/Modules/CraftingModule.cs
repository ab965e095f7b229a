using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Crafting at a station. A BATCH recipe fills its bar alone: one output per
/// due step until the started count is made or the inputs run out. An ATELIER
/// recipe moves on by the player's acts, each judged against the dealt
/// condition (and, when timed, graded by SwingMeter), until it is done or
/// cracks. Also rendering parts at an NPC and salvaging items.
/// </summary>
internal sealed class CraftingModule : IModule
{
    /// <summary>
    /// The manifest lists the modules this one reads views and commands from.
    /// </summary>
    public const string Id = "crafting";
    /// <summary>No action, and not recordable as one: byte, max value.</summary>
    private const byte NoAction = 255;

    private readonly CraftingTable _t = new();
    public ModuleManifest Manifest { get; } = new(Id, 1, ["bodies", "combat", "inventory", "loot", "monsters", "npcs", "skills", "tuning", "zone"]);

    private readonly record struct ActResult(int I, CraftActionDef Action, int Progress, int Finish, int Temper,
        int Patience, int Flags, SwingGrade Grade, long JudgedMs, long Cycle, WorkOutcome Outcome);

    // ====================== registration ======================

    public void Build(IModuleBuilder b)
    {
        b.DefType<RecipeDef>("recipe", RecipeDef.Parse);
        b.DefType<CraftActionDef>("craft_action", CraftActionDef.Parse);
        _t.SetDefs(b.Defs);
        b.Table(_t);
        b.View<ICraftingView, CraftingTable>(_t);
        b.View<ICraftingSection, CraftingTable>(_t);

        // The writer and reader must stay in the same field order: Recipe, Count, then Property.
        b.Command<CraftStartCommand>("hg.craft-start", ValidateStart, ExecuteStart, (w, c) =>
        {
            w.WriteUInt32(c.Recipe); w.WriteInt32(c.Count);
            w.WriteUInt32(c.Property);
        }, (ref SimReader r) => new(r.ReadUInt32(), r.ReadInt32()) { Property = r.ReadUInt32() });
        b.Command<CraftActCommand>("hg.craft-act", ValidateAct, ExecuteAct,
            (w, c) => { w.WriteByte((byte)c.Action); w.WriteInt64(c.ViewMs); },
            (ref SimReader r) => new((CraftAction)r.ReadByte()) { ViewMs = r.ReadInt64() });
        b.Command<CraftAbandonCommand>("hg.craft-abandon", ValidateAbandon, ExecuteAbandon,
            (_, _) => { }, (ref SimReader _) => new());
        b.Command<CraftBatchStepCommand>("hg.craft-batch-step", ValidateBatchStep, ExecuteBatchStep,
            (_, _) => { }, (ref SimReader _) => new());
        BuildParts(b);
        b.System("update", Phase.Gameplay, Update).Writes<CraftingTable>()
            .After("combat/import-character");
        // Runs after bodies/aftermath so the distance check reads the positions that system
        // leaves.
        b.System("watch", Phase.Integrate, Watch)
            .Reads<IBodyView>().Reads<IHealthView>()
            .Writes<CraftingTable>().After("bodies/aftermath");
        b.System("publish", Phase.Publish, Publish).Writes<CraftingTable>();
        // The table is saved as section 2, and the version read back is handed to Read.
        b.SaveSection(2, w => _t.Write(w), (ref SimReader r, int v) => _t.Read(ref r, v));
    }

    // ====================== action plan ======================
    // Which bag stacks a recipe's inputs come from. `times` scales the inputs
    // (a batch checked for its whole count), `baseOnly` keeps only the Base
    // inputs (what a cracked craft loses), and a nonzero `property` stands in
    // for the recipe's Property input. Null when the bag cannot cover it.
    private static List<(byte slot, ItemStack stack, ushort n)>? Plan(
            IInventoryView bag, EntityId me, RecipeDef d, int times, bool baseOnly, uint property = 0)
    {
        var plan = new List<(byte, ItemStack, ushort)>();
        // Amounts already planned from each of the 24 slots, kept across all inputs. This way two
        // inputs wanting the same item never count one stack twice.
        Span<int> taken = stackalloc int[24];
        foreach (var inp in d.Inputs)
        {
            if (baseOnly && inp.Role != InputRole.Base) continue;
            // Only a Property input is swapped, and only for a nonzero property. Base and other
            // inputs keep their own item.
            uint want = inp.Role == InputRole.Property && property != 0 ? property : inp.Item;
            // For example, 2 per craft times a batch of 3 needs 6. If slot 0 holds 4 and slot 5
            // holds 5, the plan is (0,4) and (5,2).
            int need = inp.Count * times;
            for (byte i = 0; i < 24 && need > 0; i++)
            {
                var stack = bag.At(me, i);
                // Unique stacks are never used as inputs, and a slot already drained by an earlier
                // input is skipped.
                if (stack.Def != want || stack.IsUnique || stack.Count <= taken[i]) continue;
                int n = IntMath.Min(need, stack.Count - taken[i]);
                plan.Add((i, stack, (ushort)n));
                taken[i] += n;
                need -= n;
            }
            // Any input left short makes the whole plan fail, so a partial plan is never returned.
            if (need > 0) return null;
        }
        return plan;
    }

    // The plan of a running craft, with the property it was started with.
    private List<(byte slot, ItemStack stack, ushort n)>? PlanOf(
            IInventoryView bag, EntityId me, int i, RecipeDef d, bool baseOnly)
        => Plan(bag, me, d, 1, baseOnly, _t.WProp[i]);

    // ====================== craft.start ======================

    /// <summary>
    /// Start checks everything and takes nothing: the inputs are taken when the
    /// craft finishes (or cracks). A batch's `count` is how many to make, and
    /// the bag must cover all of them now.
    /// </summary>
    private CommandResult ValidateStart(CommandReadContext ctx, CraftStartCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        int r = _t.IndexOf(c.Recipe);
        if (r < 0) return CommandResult.Reject("craft.no-recipe");
        var d = _t.Defs[r];
        // An atelier craft makes exactly one piece. A batch asks for 1 to 20.
        if (d.Kind == CraftKind.Work ? c.Count != 1 : c.Count is < 1 or > 20)
            return CommandResult.Reject("craft.bad-count");
        int i = me.Unpack().Index;
        // Busy means already crafting or gathering at a node.
        if (_t.Busy(me) || ctx.View<ISkillsView>().Gathering(me).Node >= 0) return CommandResult.Reject("craft.busy");
        // Being down, or being the target of any brain, also counts as busy.
        if (ctx.View<IHealthView>().IsDown(i, ctx.Tick) || Targeted(ctx.View<IBrainView>(), me)) return CommandResult.Reject("craft.busy");
        if (StationPick.Nearest(ctx.View<IZoneView>().Zone.Stations, d.StationHash, bodies.X[i], bodies.Y[i], 3000) < 0)
            return CommandResult.Reject("craft.no-station");
        if (SkillLevel(ctx.View<ISkillsView>(), me, d) < d.Level) return CommandResult.Reject("craft.level");
        // A chosen property is only for an atelier recipe with a Property slot,
        // and must be a material that carries one.
        var bag = ctx.View<IInventoryView>();
        if (c.Property != 0 && (d.Kind != CraftKind.Work || d.PropertySlot < 0 || !CarriesProperty(bag, c.Property)))
            return CommandResult.Reject("craft.no-property");
        return Plan(bag, me, d, c.Count, false, c.Property) is null
            ? CommandResult.Reject("craft.no-inputs") : CommandResult.Accept;
    }

    /// <summary>A material whose definition carries a property.</summary>
    private static bool CarriesProperty(IInventoryView bag, uint item)
    {
        var def = bag.Def(item);
        return def is not null && def.Kind == ItemKind.Material && def.Property is not null;
    }

    /// <summary>
    /// The item whose property a finished piece takes on: the one the craft was
    /// started with, else the recipe's Property input, else zero for a recipe
    /// with no Property slot.
    /// </summary>
    private uint PropertyItem(int i, RecipeDef d)
    {
        int slot = d.PropertySlot;
        // Order: the started property, else the recipe's own Property input, else 0 when the
        // recipe has no Property slot.
        return slot >= 0 ? _t.WProp[i] != 0 ? _t.WProp[i] : d.Inputs[slot].Item : 0;
    }

    /// <summary>
    /// The grant of a finished piece: a unique output carries its band, the
    /// property of a better than plain finish and, for a masterwork, its maker.
    /// </summary>
    private GrantItemCommand PieceGrant(IInventoryView bag, IBodyView bodies, EntityId me,
            int i, RecipeDef d, FinishBand band)
    {
        var grant = new GrantItemCommand(me, d.OutputHash, (ushort)d.OutputCount, ItemSource.Loot, d.Hash);
        // A stackable output gets a plain grant with no band, property or maker.
        if (bag.Def(d.OutputHash) is not { IsUnique: true }) return grant;
        // Only a finish above Plain carries the property. The property string is hashed, and 0
        // means none.
        string? property = (band > FinishBand.Plain ? bag.Def(PropertyItem(i, d)) : null)?.Property;
        uint prop = (uint)(property is null ? 0 : ContentId.Hash(property));
        long maker = band == FinishBand.Masterwork ? bodies.CharacterAt(i) : 0;
        return grant with { Grade = (byte)band, Property = prop, MakerId = maker };
    }

    private static int SkillLevel(ISkillsView skills, EntityId me, RecipeDef d)
    {
        var defs = skills.Skills;
        for (int k = 0; k < defs.Count; k++) if (defs[k].Hash == d.SkillHash) return skills.Level(me, k);
        return 0;
    }

    private static bool Targeted(IBrainView brain, EntityId me)
    {
        var t = brain.Target;
        for (int k = 0; k < t.Length; k++) if (t[k] == me) return true;
        return false;
    }

    private void ExecuteStart(CommandContext ctx, CraftStartCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        bodies.TryGetPlayer(c.Player, out var me);
        int i = _t.Ensure(me);
        int r = _t.IndexOf(c.Recipe);
        var d = _t.Defs[r];
        // Stop clears whatever ran before the new craft's fields are set. WX and WY anchor the
        // walk-off check in Watch.
        _t.Stop(i); _t.WRecipe[i] = r; _t.WProp[i] = c.Property; _t.WX[i] = bodies.X[i]; _t.WY[i] = bodies.Y[i];
        long until;

        // The first step is due one BatchTicks after start. For example, at tick 100 with 3 steps
        // of 10, the first is due at 110 and until is 131, one tick past the last step.
        if (d.Kind == CraftKind.Batch) { _t.WBatchLeft[i] = c.Count; _t.WBatchDue[i] = ctx.Tick + d.BatchTicks; until = ctx.Tick + (long)c.Count * d.BatchTicks + 1; }
        else
        {
            // Draws are keyed by serial*64+step. With serial 3, the two start draws use keys 192
            // and 193, and the first act deals 194.
            _t.WSerial[i]++; // a fresh stream of condition draws
            _t.WTemper[i] = d.Temper; _t.WPatience[i] = d.Patience;
            // The current condition and the one after it are both dealt at start.
            _t.WCond[i] = (byte)Deal(ctx, me, i, d, 0); _t.WNext[i] = (byte)Deal(ctx, me, i, d, 1);
            _t.WStartMs[i] = Rewind.StateMs(ctx.Tick);
            until = ctx.Tick + IdleTicks; // each act extends it again
        }
        _t.WUntil[i] = until;

        ctx.Issue(new SetWorkCommand(me, d.Work, until));
        _t.Journal.Add(new WorkStepEvent(c.Player, me, _t.StateOf(i),
            d.Kind == CraftKind.Batch ? WorkOutcome.Batch : WorkOutcome.Running, NoAction, SwingGrade.Good, FinishBand.Plain));
    }

    /// <summary>How long an atelier craft waits for its next act before it is stopped.</summary>
    private static int IdleTicks => PlayerActions.TicksOfMs(60_000);

    /// <summary>
    /// A draw below 1000 picks among the recipe's conditions.
    /// </summary>
    private CraftCondition Deal(CommandContext ctx, EntityId me, int i, RecipeDef d, int step)
        => CraftRules.Pick(d.Conditions, ctx.Rng.Below(me, (uint)(_t.WSerial[i] * 64 + step), 1000));

    // ====================== the move ======================

    /// <summary>
    /// One act, judged against the dealt condition: a timed act is graded by
    /// its swing, and the result holds the bars and outcome it leaves.
    /// </summary>
    private ActResult Simulate(int i, CraftActionDef a, CombatTuning tuning, long nowMs, long viewMs, int lagBoundMs)
    {
        var d = _t.Defs[_t.WRecipe[i]];
        var cond = (CraftCondition)(byte)_t.WCond[i];
        var grade = SwingGrade.Good;
        long judged = -1, cycle = -1;
        if (a.Timed)
        {
            // WFloorMs holds the last timed act's judged time and is handed to JudgedMs along with
            // it.
            judged = SwingMeter.JudgedMs(tuning, nowMs, viewMs, lagBoundMs, _t.WFloorMs[i]);
            cycle = SwingMeter.CycleOf(_t.WStartMs[i], judged);
            grade = SwingMeter.Grade(_t.WStartMs[i], judged);
        }
        var wb = new WorkBars(_t.WProgress[i], _t.WFinish[i], _t.WTemper[i],
                              _t.WPatience[i], (_t.WFlags[i] & 1) != 0, (_t.WFlags[i] & 2) != 0);
        // Simulate only reads table state, so Validate and Execute get the same result from the
        // same tick, view time and lag bound.
        var next = CraftRules.Apply(wb, a, cond, CraftRules.GradePerMille(grade), d.Temper);
        int flags = (next.Fold ? 1 : 0) | (next.Steady ? 2 : 0);
        return new(i, a, next.Progress, next.Finish, next.Temper, next.Patience, flags, grade, judged, cycle,
            CraftRules.OutcomeOf(next, d, _t.WStep[i] + 1));
    }

    private ActResult Simulate(CommandReadContext ctx, CraftActCommand c, int i, CraftActionDef a)
        => Simulate(i, a, ctx.View<ITuningView>().Tuning, Rewind.StateMs(ctx.Tick), c.ViewMs,
                    ctx.View<IBodyView>().LagBoundMs[i]);

    private ActResult Simulate(CommandContext ctx, CraftActCommand c, int i, CraftActionDef a)
        => Simulate(i, a, ctx.View<ITuningView>().Tuning, Rewind.StateMs(ctx.Tick), c.ViewMs,
                    ctx.View<IBodyView>().LagBoundMs[i]);

    private CommandResult ValidateAct(CommandReadContext ctx, CraftActCommand c)
    {
        CraftActionDef? a = default;
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        int i = me.Unpack().Index;
        if (!_t.Busy(me) || _t.Defs[_t.WRecipe[i]].Kind != CraftKind.Work) return CommandResult.Reject("craft.not-crafting");
        var d = _t.Defs[_t.WRecipe[i]];
        // Only action bytes 0 to 4 exist, and the action must be defined and within the player's
        // skill level.
        if ((byte)c.Action > 4
            || (a = _t.Actions[(byte)c.Action]) is null || SkillLevel(ctx.View<ISkillsView>(), me, d) < a.Level)
            return CommandResult.Reject("craft.action-locked");
        // The remaining patience must cover the action's cost.
        if (_t.WPatience[i] < a!.Patience) return CommandResult.Reject("craft.no-patience");

        var bag = ctx.View<IInventoryView>();
        // The full inputs must still be in the bag on every act, not just at start.
        var mine = PlanOf(bag, me, i, d, false);
        if (mine is null) return CommandResult.Reject("craft.no-inputs");
        var next = Simulate(ctx, c, i, a);
        // A timed act must fall in a later swing cycle than the last recorded one, which allows
        // one per cycle.
        if (a.Timed && next.Cycle <= _t.WLastCycle[i]) return CommandResult.Reject("craft.too-soon");

        if (next.Outcome == WorkOutcome.Done)
        {
            var take = CheckTakes(ctx, me, mine);
            // A finishing act is accepted only if every take and the piece's grant would pass.
            return take.Ok ? ctx.Check(PieceGrant(bag, bodies, me, i, d, d.BandOf(next.Finish))) : take;
        }
        // A cracked craft takes only the base inputs.
        if (next.Outcome == WorkOutcome.Cracked && PlanOf(bag, me, i, d, true) is { } cut)
            return CheckTakes(ctx, me, cut);
        return CommandResult.Accept;
    }

    private void ExecuteAct(CommandContext ctx, CraftActCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int i = me.Unpack().Index;
        int k = _t.WRecipe[i];
        var d = _t.Defs[k];
        var next = Simulate(ctx, c, i, _t.Actions[(byte)c.Action]!);

        // The bars move on and the next condition is dealt.
        _t.WProgress[i] = next.Progress; _t.WFinish[i] = next.Finish;
        _t.WTemper[i] = next.Temper; _t.WPatience[i] = next.Patience; _t.WFlags[i] = next.Flags;
        // After the increment, the next condition is dealt for step WStep+1. After the first act,
        // the current condition is draw 1 and the next is draw 2.
        _t.WStep[i]++; _t.WCond[i] = _t.WNext[i]; _t.WNext[i] = (byte)Deal(ctx, me, i, d, _t.WStep[i] + 1);
        // Only timed acts move the cycle and the floor, so untimed acts leave swing timing alone.
        if (next.Action.Timed) { _t.WLastCycle[i] = next.Cycle; _t.WFloorMs[i] = next.JudgedMs; }

        var band = d.BandOf(next.Finish);
        var bag = ctx.View<IInventoryView>();
        switch (next.Outcome)
        {
            case WorkOutcome.Done:
            {
                // PieceGrant reads the slot's WProp, so it is built before End stops the slot.
                var give = PieceGrant(bag, ctx.View<IBodyView>(), me, i, d, band);
                Take(ctx, me, PlanOf(bag, me, i, d, false)!);
                ctx.Issue(give);
                // GrantXp is called before End, while the slot still belongs to this craft.
                GrantXp(ctx, me, i, k);
                _t.Journal.Add(new CraftedEvent(c.Player, me, d.Hash, d.OutputHash, d.OutputCount, band));
                var credit = new QuestCreditMessage(QuestObjectiveKind.Craft, d.OutputHash, d.OutputCount);
                ctx.Send<QuestCreditMessage>(me, ref credit);
                End(ctx, c.Player, me, i, WorkOutcome.Done, (byte)c.Action, next.Grade, band);
                break;
            }
            case WorkOutcome.Cracked:
            {
                if (PlanOf(bag, me, i, d, true) is { } cut) Take(ctx, me, cut);
                End(ctx, c.Player, me, i, WorkOutcome.Cracked, (byte)c.Action, next.Grade, band);
                break;
            }
            default:
                _t.WUntil[i] = ctx.Tick + IdleTicks; // each act extends the wait
                ctx.Issue(new SetWorkCommand(me, d.Work, _t.WUntil[i]));
                _t.Journal.Add(new WorkStepEvent(c.Player, me, _t.StateOf(i),
                                             WorkOutcome.Running, (byte)c.Action, next.Grade, band));
                break;
        }
    }

    /// <summary>
    /// A due step of a batch craft. With the inputs gone it is still accepted,
    /// and the step then ends the craft.
    /// </summary>
    private CommandResult ValidateBatchStep(CommandReadContext ctx, CraftBatchStepCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        int i = me.Unpack().Index;
        if (!_t.Busy(me) || _t.WBatchLeft[i] <= 0) return CommandResult.Reject("craft.not-crafting");
        if (_t.WBatchDue[i] > ctx.Tick) return CommandResult.Reject("craft.not-due");
        var d = _t.Defs[_t.WRecipe[i]];
        var take = Plan(ctx.View<IInventoryView>(), me, d, 1, false);
        // Accepted even with inputs gone, so that ExecuteBatchStep can close the batch.
        if (take is null) return CommandResult.Accept; // step closes it
        var check = CheckTakes(ctx, me, take);
        return check.Ok
            ? ctx.Check(new GrantItemCommand(me, d.OutputHash, (ushort)d.OutputCount, ItemSource.Loot, d.Hash))
            : check;
    }

    private void ExecuteBatchStep(CommandContext ctx, CraftBatchStepCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int i = me.Unpack().Index;
        int k = _t.WRecipe[i];
        var d = _t.Defs[k];
        var given = Plan(ctx.View<IInventoryView>(), me, d, 1, false);
        if (given is null)
        {
            // Out of inputs: the batch stops here.
            End(ctx, c.Player, me, i, WorkOutcome.Stopped, NoAction, SwingGrade.Good, FinishBand.Plain);
            return;
        }
        Take(ctx, me, given);
        ctx.Issue(new GrantItemCommand(me, d.OutputHash, (ushort)d.OutputCount,
                                   ItemSource.Loot, d.Hash));
        GrantXp(ctx, me, i, k);
        _t.Journal.Add(new CraftedEvent(c.Player, me, d.Hash, d.OutputHash, d.OutputCount, FinishBand.Plain));
        var credit = new QuestCreditMessage(QuestObjectiveKind.Craft, d.OutputHash, d.OutputCount);
        ctx.Send<QuestCreditMessage>(me, ref credit);
        // The last step ends the craft as Done. Otherwise the next step is scheduled.
        if (--_t.WBatchLeft[i] == 0)
            End(ctx, c.Player, me, i, WorkOutcome.Done, NoAction, SwingGrade.Good, FinishBand.Plain);
        else
        {
            // The next step is due from now, not from the previous due tick, so a late step pushes
            // the rest later.
            _t.WBatchDue[i] = ctx.Tick + d.BatchTicks;
            _t.Journal.Add(new WorkStepEvent(c.Player, me, _t.StateOf(i), WorkOutcome.Batch,
                                          NoAction, SwingGrade.Good, FinishBand.Plain));
        }
    }

    // ====================== take and grant ======================

    private static CommandResult CheckTakes(CommandReadContext ctx, EntityId me,
            List<(byte slot, ItemStack stack, ushort n)> plan)
    {
        foreach (var (s, st, n) in plan)
        {
            var take = ctx.Check(new TakeBagItemCommand(me, s, st.Def, st.ItemId, n,
                                                    ItemSource.Loot));
            if (!take.Ok) return take;
        }
        return CommandResult.Accept;
    }

    private static void Take(CommandContext ctx, EntityId me, List<(byte slot, ItemStack stack, ushort n)> plan)
    {
        foreach (var (s, st, n) in plan)
            ctx.Issue(new TakeBagItemCommand(me, s, st.Def, st.ItemId, n, ItemSource.Loot));
    }

    private CommandResult ValidateAbandon(CommandReadContext ctx, CraftAbandonCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        if (!_t.Busy(me)) return CommandResult.Reject("craft.not-crafting");
        int i = me.Unpack().Index;
        var d = _t.Defs[_t.WRecipe[i]];
        // Nothing is taken from a batch craft, nor before the first act.
        if (d.Kind == CraftKind.Batch || _t.WStep[i] == 0) return CommandResult.Accept;
        return PlanOf(ctx.View<IInventoryView>(), me, i, d, true) is { } cut ? CheckTakes(ctx, me, cut) : CommandResult.Accept;
    }

    private void ExecuteAbandon(CommandContext ctx, CraftAbandonCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int i = me.Unpack().Index;
        var d = _t.Defs[_t.WRecipe[i]];
        bool cracks = d.Kind == CraftKind.Work && _t.WStep[i] > 0;
        if (cracks && PlanOf(ctx.View<IInventoryView>(), me, i, d, true) is { } cut) Take(ctx, me, cut);
        End(ctx, c.Player, me, i, cracks ? WorkOutcome.Cracked : WorkOutcome.Stopped, NoAction, SwingGrade.Good, FinishBand.Plain);
    }

    // ====================== the end ======================

    private void End(CommandContext ctx, int player, EntityId me, int i,
                     WorkOutcome outcome, byte action, SwingGrade grade, FinishBand band)
    {
        // The state is captured before Stop so the event reports the craft as it was.
        var was = _t.StateOf(i);
        _t.Stop(i);
        _t.Journal.Add(new WorkStepEvent(player, me, was, outcome, action, grade, band));
        ctx.Issue(new SetWorkCommand(me, WorkKind.None, 0));
    }

    /// <summary>A recipe's xp falls off with how often it was repeated lately.</summary>
    private void GrantXp(CommandContext ctx, EntityId me, int i, int k)
    {
        var d = _t.Defs[k];
        // Xp never drops below 1. For example, 40 at 250 per mille gives 10, and 3 at 200 per
        // mille gives 0, raised to 1.
        int xp = IntMath.Max(1, d.Xp * CraftRules.RepeatPerMille(_t.CountRepeat(i, k, ctx.Tick)) / 1000);
        ctx.Issue(new AddSkillXpCommand(me, d.SkillHash, xp));
    }

    // ====================== watch and publish ======================

    private static void Update(SystemContext ctx)
    {
        var t = ctx.Write<CraftingTable>();
        var sections = ctx.Messages<CharacterSectionMessage>();
        for (int k = 0; k < sections.Count; k++)
        {
            var m = sections[k];
            // Only section 10 is imported, and only for an entity still alive.
            if (m.Payload.Section != 10 || !ctx.Entities.IsAlive(m.Entity)) continue;
            t.Import(t.Ensure(m.Entity), m.Payload.Version, m.Payload.Bytes);
        }
        // A slot whose entity has died is removed.
        for (int i = 0; i < t.Slots; i++)
            if (t.Gen[i] != 0 && !ctx.Entities.IsAlive(new EntityId((uint)i, t.Gen[i]))) t.Remove(i);
    }

    /// <summary>Stops a craft whose crafter is down, has walked off, or has let an atelier craft wait too long.</summary>
    private static void Watch(SystemContext ctx)
    {
        var t        = ctx.Write<CraftingTable>();
        var bodies   = ctx.Read<IBodyView>();
        var health   = ctx.Read<IHealthView>();
        long tick    = ctx.Tick;
        for (int i = 0; i < t.Slots; i++)
        {
            // Skips empty slots, slots with no craft running and slots beyond the body table.
            if (t.Gen[i] == 0 || t.WRecipe[i] < 0 || i >= bodies.SlotCount) continue;
            // A nudge moves the anchor too, so being pushed doesn't count as walking off.
            if (bodies.Nudged(i, tick, out int nx, out int ny))
            {
                t.WX[i] = t.WX[i] + nx;
                t.WY[i] = t.WY[i] + ny;
            }
            long dx = bodies.X[i] - t.WX[i], dy = bodies.Y[i] - t.WY[i];
            // A squared distance over 90,000 means more than 300 units from the anchor. The until
            // deadline applies only when no batch steps remain.
            bool broken = health.IsDown(i, tick) || dx * dx + dy * dy > 90_000L
                          || (t.WBatchLeft[i] == 0 && tick >= t.WUntil[i]);
            if (!broken) continue;
            var was = t.StateOf(i);
            t.Stop(i);
            t.Journal.Add(new WorkStepEvent(bodies.PlayerAt(i), new EntityId((uint)i, t.Gen[i]), was,
                WorkOutcome.Stopped, NoAction, SwingGrade.Good, FinishBand.Plain));
        }
    }

    private static void Publish(SystemContext ctx)
    {
        var t = ctx.Write<CraftingTable>();
        for (int k = 0; k < t.Journal.Count; k++) ctx.Publish(t.Journal[k]);
        // Cleared after publishing, so each event goes out once.
        t.Journal.Clear();
    }

    // ====================== parts and salvage ======================
    // Trading rare parts at a renderer NPC, and salvaging a unique item back
    // into what its recipe gives back.

    private void BuildParts(IModuleBuilder b)
    {
        b.Command<RenderPartsCommand>("hg.render-parts", ValidateRender, ExecuteRender,
            (w, c) => { w.WriteEntity(c.Npc); w.WriteByte(c.BagSlot); w.WriteUInt32(c.Give); w.WriteUInt32(c.Want); },
            (ref SimReader r) => new(r.ReadEntity(), r.ReadByte(), r.ReadUInt32(), r.ReadUInt32()));
        b.Command<SalvageCommand>("hg.salvage", ValidateSalvage, ExecuteSalvage,
            (w, c) => { w.WriteByte(c.BagSlot); w.WriteInt64(c.ItemId); },
            (ref SimReader r) => new(r.ReadByte(), r.ReadInt64()));
    }

    private CommandResult ValidateRender(CommandReadContext ctx, RenderPartsCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        // The target must be an NPC that renders, and within reach.
        var npc = ctx.View<INpcView>().NpcAt((int)c.Npc.Index, c.Npc.Generation);
        if (npc is not { Renders: true }) return CommandResult.Reject("craft.not-renderer");
        int i = me.Unpack().Index;
        // 16,000,000 is 4000 squared.
        if (BodyRange.DistSq(bodies, i, (int)c.Npc.Index) > 16_000_000L)
            return CommandResult.Reject("craft.render-out-of-range");
        if (_t.Busy(me) || ctx.View<IHealthView>().IsDown(i, ctx.Tick))
            return CommandResult.Reject("craft.busy");
        var bag = ctx.View<IInventoryView>();
        // Only bag slots 0 to 23 exist, and a part can't be rendered into itself.
        if (c.BagSlot >= 24 || c.Give == c.Want) return CommandResult.Reject("craft.bad-render");
        // Three of one rare part buy one of another of the same tier.
        var have = bag.At(me, c.BagSlot);
        // The stack must hold at least the 3 parts taken, and must not be unique.
        if (have.Def != c.Give || have.IsUnique || have.Count < 3)
            return CommandResult.Reject("craft.bad-render");
        if (!(bag.Def(c.Give) is { Grade: MaterialGrade.Rare, PartTier: var gt }
              && bag.Def(c.Want) is { Grade: MaterialGrade.Rare, PartTier: var wt } && gt == wt))
            return CommandResult.Reject("craft.bad-render");
        // Only a part the player has hunted may be wanted.
        if (!ctx.View<ILootPartsSection>().Mark(me, c.Want).Hunted) return CommandResult.Reject("craft.not-hunted");
        // The wanted part must fit in the bag as the take leaves it.
        var after = Scratch(bag, me, c.BagSlot, 3);
        // The fit is checked against the bag with 3 removed from the given slot, since that take
        // may empty it.
        if (!InventoryTable.FitsIn(after, bag.Def(c.Want)!, 1)) return CommandResult.Reject("inventory.bag-full");
        return ctx.Check(RenderTake(me, c));
    }

    private static void ExecuteRender(CommandContext ctx, RenderPartsCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        ctx.Issue(RenderTake(me, c));
        ctx.Issue(new GrantItemCommand(me, c.Want, 1, ItemSource.Loot, c.Give));
    }

    private static TakeBagItemCommand RenderTake(EntityId me, RenderPartsCommand c)
        => new(me, c.BagSlot, c.Give, 0, 3, ItemSource.Loot);

    private CommandResult ValidateSalvage(CommandReadContext ctx, SalvageCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        int i = me.Unpack().Index;
        if (_t.Busy(me) || ctx.View<IHealthView>().IsDown(i, ctx.Tick) || Targeted(ctx.View<IBrainView>(), me))
            return CommandResult.Reject("craft.busy");
        var bag = ctx.View<IInventoryView>();
        // The item is named by its id, not only its kind, and must carry no runes.
        if (c.BagSlot >= 24 || c.ItemId == 0) return CommandResult.Reject("craft.no-salvage");
        var st = bag.At(me, c.BagSlot);
        if (!st.IsUnique || st.ItemId != c.ItemId || st.Rune0 != 0 || st.Rune1 != 0 || st.Rune2 != 0)
            return CommandResult.Reject("craft.no-salvage");
        if (SalvageRecipe(st.Def) is not { } d) return CommandResult.Reject("craft.no-salvage");
        if (StationPick.Nearest(ctx.View<IZoneView>().Zone.Stations, d.StationHash, bodies.X[i], bodies.Y[i],
                3000) < 0) return CommandResult.Reject("craft.no-station");
        // The take frees the item's own slot; what comes back must fit in what remains.
        var after = Scratch(bag, me, c.BagSlot, 1);
        foreach (var (item, n) in Returns(d))
        {
            if (bag.Def(item) is not { } def || !InventoryTable.FitsIn(after, def, n))
                return CommandResult.Reject("inventory.bag-full");
            // Each return is added to the scratch bag, so later returns must fit beside the
            // earlier ones.
            InventoryTable.AddTo(after, def, n);
        }
        return ctx.Check(new TakeBagItemCommand(me, c.BagSlot, st.Def, st.ItemId, 1, ItemSource.Loot));
    }

    private void ExecuteSalvage(CommandContext ctx, SalvageCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var st = ctx.View<IInventoryView>().At(me, c.BagSlot);
        var d = SalvageRecipe(st.Def)!;
        ctx.Issue(new TakeBagItemCommand(me, c.BagSlot, st.Def, st.ItemId, 1, ItemSource.Loot));
        foreach (var (item, n) in Returns(d)) ctx.Issue(new GrantItemCommand(me, item, (ushort)n, ItemSource.Loot, d.Hash));
    }

    /// <summary>The recipe a salvaged item reverses, if any.</summary>
    private RecipeDef? SalvageRecipe(uint def) => PartRules.SalvageRecipe(_t.Defs, def);

    /// <summary>What salvaging the recipe's output gives back.</summary>
    private static IEnumerable<(uint item, int n)> Returns(RecipeDef d) => PartRules.SalvageReturns(d);

    /// <summary>The bag as the take would leave it: one slot's count down, for `FitsIn`.</summary>
    private static ItemStack[] Scratch(IInventoryView bag, EntityId me, int slot, int take)
    {
        var s = new ItemStack[24];
        for (int i = 0; i < s.Length; i++) s[i] = bag.At(me, i);
        // For example, a count of 5 with 3 taken leaves 2, while a count of 3 with 3 taken leaves
        // the slot empty.
        s[slot] = s[slot].Count <= take ? ItemStack.Empty : s[slot] with { Count = (ushort)(s[slot].Count - take) };
        return s;
    }
}
