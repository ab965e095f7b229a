/*
 * FoodTable keeps one food row per entity, a journal of pending food events and a tick stamp, and
 * FoodModule registers it as a table, two views and a save section, then drives it through one
 * command and four systems. An eat command is checked against the player's body, health, bag slot
 * and action state, and executing it raises the eaten count and starts a 40-tick meal. Each tick,
 * import loads character-section bytes, eat lands meals, drips timed heals and wears off buffs,
 * watch spoils meals on monster grabs and resets the eaten count after 250 quiet ticks, and
 * publish flushes the journal and sets Tick to the next tick for Export.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed class FoodTable : IFoodView, IFoodSection, ICharacterSection
{
    public const int SaveVersion = 1;

    public readonly EntityTable<FoodRow> Rows = new("food");
    public FoodBook Book = FoodBook.Empty;
    /// <summary>
    /// Set by Publish to one past the current tick; Export measures the buff's remaining time
    /// against it.
    /// </summary>
    public long Tick;
    /// <summary>
    /// Events added during a tick; Publish emits and clears them, and Read drops any still pending
    /// because they are not saved.
    /// </summary>
    public readonly List<SimEvent> Journal = new();

    /// <summary>
    /// The generation check makes a stale id whose index has been reused report false.
    /// </summary>
    public bool Has(int i, uint generation) => Rows.Has(new EntityId((uint)i, generation));
    public ref FoodRow Row(int i) => ref Rows.RowAt(i);

    public FoodStatus StatusOf(EntityId e)
    {
        var i = (int)e.Index;
        if (!Has(i, e.Generation))
            return new FoodStatus(5, 5, 0, 0, 0);
        // Left is Cap minus Eaten floored at zero, so cap 5 with 7 eaten shows 0 left.
        return new FoodStatus(Row(i).Cap, IntMath.Max(0, Row(i).Cap - Row(i).Eaten),
            Row(i).Buff, Row(i).BuffUntil, Row(i).EatFood);
    }

    public int Ensure(EntityId e)
    {
        // A row is created only when absent, so repeated calls keep existing state; the returned
        // index is what Row expects.
        if (!Rows.Has(e))
            Rows.Set(e, in FoodRow.Fresh);
        return (int)e.Index;
    }

    public void StopHeal(int i)
    {
        // Zeroing HealSteps is what stops the drip, since Eat only drips while HealSteps is above
        // zero.
        ref var r = ref Row(i);
        r.HealLeft = 0;
        r.HealSteps = 0;
        r.HealNext = 0;
    }

    // === ICharacterSection ===

    public ushort SectionId => 13;
    public ushort Version => SaveVersion;
    public ushort OldestVersion => SaveVersion;

    /// <summary>
    /// Writes exactly 12 bytes (cap, buff hash, buff ticks left), which is the length Import
    /// accepts; returns false for an entity without a row.
    /// </summary>
    public bool Export(EntityId e, SimWriter w)
    {
        var i = (int)e.Index;
        if (!Has(i, e.Generation))
            return false;
        // The buff rebases on load; a worn-off buff is not exported.
        var stillWorn = Row(i).Buff != 0 && Row(i).BuffUntil > Tick;
        w.WriteInt32(Row(i).Cap);
        w.WriteUInt32(stillWorn ? Row(i).Buff : 0);
        // Remaining time is relative to Tick and capped at 180000, so BuffUntil 250000 with Tick
        // 10000 exports 180000.
        w.WriteInt32(stillWorn ? (int)IntMath.Min(180000L, Row(i).BuffUntil - Tick) : 0);
        return true;
    }

    public bool Import(int i, ushort version, ReadOnlySpan<byte> bytes, long tick)
    {
        // The row is reset before any check, so a rejected payload still leaves a fresh row rather
        // than the previous state.
        Row(i) = FoodRow.Fresh;
        if (version != SaveVersion || bytes.Length != 12)
            return false;
        var r = new SimReader(bytes);
        var cap = r.ReadInt32();
        var buff = r.ReadUInt32();
        var left = r.ReadInt32();
        // The cap is kept even when the buff below is refused, and the clamp matches the 5 to 8
        // range that Read enforces.
        Row(i).Cap = IntMath.Clamp(cap, 5, 8);
        // The buff is restored only if the book knows its hash and time is left; a true result is
        // what makes the import system send BuffChangedMessage.
        if (Book.Buff(buff) is null || left <= 0)
            return false;
        Row(i).Buff = buff;
        // Remaining time is rebased on the load tick: 3000 left at tick 10000 gives BuffUntil
        // 13000.
        Row(i).BuffUntil = tick + IntMath.Min(left, 180000);
        return true;
    }

    /// <summary>
    /// Ten fields per row, in the exact order Read consumes them.
    /// </summary>
    public void Write(SimWriter w) => Rows.Write(w, (SimWriter s, in FoodRow r) =>
    {
        s.WriteInt32(r.Cap);
        s.WriteInt32(r.Eaten);
        s.WriteInt64(r.LastEncounter);
        s.WriteUInt32(r.EatFood);
        s.WriteInt64(r.EatEnd);
        s.WriteInt32(r.HealLeft);
        s.WriteInt32(r.HealSteps);
        s.WriteInt64(r.HealNext);
        s.WriteUInt32(r.Buff);
        s.WriteInt64(r.BuffUntil);
    });

    public void Read(ref SimReader r, int version)
    {
        Journal.Clear();   // issued commands only: nothing travels
        Rows.Read(ref r, version, 1, 1, (ref SimReader s, int _) =>
        {
            var row = new FoodRow
            {
                Cap = s.ReadInt32(),
                Eaten = s.ReadInt32(),
                LastEncounter = s.ReadInt64(),
                EatFood = s.ReadUInt32(),
                EatEnd = s.ReadInt64(),
                HealLeft = s.ReadInt32(),
                HealSteps = s.ReadInt32(),
                HealNext = s.ReadInt64(),
                Buff = s.ReadUInt32(),
                BuffUntil = s.ReadInt64(),
            };
            // Rows that break the invariants the module keeps (cap 5 to 8, non-negative counters)
            // fail the whole load.
            if (row.Cap is < 5 or > 8
                || row.Eaten < 0 || row.HealLeft < 0 || row.HealSteps < 0)
            {
                throw new SimFormatException("food save: cap, count or heal out of range");
            }
            return row;
        });
    }
}

/// <summary>
/// Food and buff state: the eaten count within the cap, the running
/// meal and its countdown timer, the timed heal, and the worn buff with
/// its clock. Stored raw; accessors don't know defaults, so the
/// encounter clock defaults HERE (far in the past).
/// </summary>
internal struct FoodRow
{
    public int Cap;
    public int Eaten;
    public long LastEncounter;
    /// <summary>0 = not chewing; else the item being eaten (the meal).</summary>
    public uint EatFood;
    /// <summary>The tick the meal lands.</summary>
    public long EatEnd;
    /// <summary>Restoration still owed by the eaten food.</summary>
    public int HealLeft;
    /// <summary>
    /// Drips still to come; HealNext is the tick of the next one.
    /// </summary>
    public int HealSteps;
    public long HealNext;
    /// <summary>
    /// Worn buff hash, 0 for none; BuffUntil is the tick it wears off.
    /// </summary>
    public uint Buff;
    public long BuffUntil;

    /// <summary>
    /// A quarter of long.MinValue leaves room for Watch to add 250 without overflow.
    /// </summary>
    public static readonly FoodRow Fresh = new() { Cap = 5, LastEncounter = long.MinValue / 4 };
}

/// <summary>
/// Consumables, buffs and the foe watch: a monster's landed grab spoils
/// a running meal, and a player targeted by a monster's brain restarts
/// the refill clock.
/// </summary>
internal sealed class FoodModule : IModule
{
    public const string Id = "food";
    public ModuleManifest Manifest { get; } =
        new(Id, 1, new[] { "bodies", "combat", "inventory", "monsters", "tuning" });

    private readonly FoodTable _t = new();

    public void Build(IModuleBuilder b)
    {
        b.DefType<FoodDef>(Id, FoodDef.Parse);
        b.DefType<BuffDef>("buff", BuffDef.Parse);
        // The book resolves food and buff hashes for Validate, Finish and Import.
        _t.Book = new FoodBook(b.Defs.All<FoodDef>(Id), b.Defs.All<BuffDef>(Id));
        b.Table(_t);
        b.View<IFoodView, FoodTable>(_t);
        b.View<IFoodSection, FoodTable>(_t);

        b.Command("hg.eat",
            (CommandValidator<EatCommand>)Validate,
            (CommandExecutor<EatCommand>)Execute,
            (w, c) => w.WriteByte(c.BagSlot),
            (ref SimReader r) => new EatCommand(r.ReadByte()));

        // Watch runs after the listed monster and body systems so that this tick's landed grabs
        // and brain targets are already visible.
        b.System("import", Phase.BeforeNeed, Import)
            .Writes<FoodTable>();
        b.System("eat", Phase.Send, Eat)
            .Reads<IHealthView>()
            .Writes<FoodTable>();
        b.System("watch", Phase.Encounter, Watch)
            .Reads<IBodyView>()
            .Reads<IBrainView>()
            .Writes<FoodTable>()
            .After("bodies/aftermath")
            .After("monsters/aggro")
            .After("monsters/hold")
            .After("monsters/room-breaks")
            .After("monsters/lands")
            .After("monsters/tokens");
        b.System("publish", Phase.Publication, Publish)
            .Writes<FoodTable>();

        // Save v1: the per-player rows; the journal does not travel.
        b.SaveSection(1,
            w => _t.Write(w),
            (ref SimReader r, int v) => _t.Read(ref r, v),
            System.Array.Empty<SaveMigration>());
    }

    /// <summary>
    /// Checks run in order: joined player, health slot present, slot under 24, then the
    /// action-based refusal, and last whether the one-item bag take itself would pass.
    /// </summary>
    private CommandResult Validate(CommandReadContext ctx, EatCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var e))
            return CommandResult.Reject("body.not-joined");
        var health = ctx.View<IHealthView>();
        var i = (int)e.Index;
        if (i >= health.MaxHp.Length || health.MaxHp[i] == 0)
            return CommandResult.Reject("combat.no-health");
        if (c.BagSlot >= 24)
            return CommandResult.Reject("food.none");
        var stack = ctx.View<IInventoryView>().At(e, c.BagSlot);
        var food = stack.IsEmpty ? null : _t.Book.Of(stack.Def);
        // The length check keeps entities beyond the dodge column from indexing out of range.
        var inDodge = i < bodies.DodgeUntilTick.Length
            && bodies.DodgeUntilTick[i] > ctx.Tick;
        var refusal = PlayerActions.EatRefusal(
            health.Actions(i, ctx.Tick), ctx.Tick,
            _t.StatusOf(e).Left, food, inDodge);
        return refusal is null
            ? ctx.Check(new TakeBagItemCommand(e, c.BagSlot, stack.Def,
                stack.ItemId, 1, ItemSource.Used))
            : CommandResult.Reject(refusal);
    }

    private void Execute(CommandContext ctx, EatCommand c)
    {
        // Relies on Validate having accepted the command, so the player lookup result is not
        // checked here.
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        // The stack is read before the take is issued, so Def is the item being eaten.
        var stack = ctx.View<IInventoryView>().At(e, c.BagSlot);
        var i = _t.Ensure(e);
        // The count rises when the meal starts, not when it lands, so a spoiled meal still counts
        // against the cap.
        _t.Row(i).Eaten++;
        _t.Row(i).EatFood = stack.Def;
        _t.Row(i).EatEnd = ctx.Tick + 40;
        _t.Journal.Add(new FoodEvent(e, FoodEventKind.MealTaken, stack.Def));
        ctx.Issue(new TakeBagItemCommand(e, c.BagSlot, stack.Def, stack.ItemId,
            1, ItemSource.Used));
        ctx.Issue(new EatStartCommand(e));
        ctx.Issue(new SetWorkCommand(e, WorkKind.Eat, ctx.Tick + 40));
    }

    private static void Import(SystemContext ctx)
    {
        var t = ctx.Write<FoodTable>();
        var msgs = ctx.Messages<CharacterSectionMessage>();
        for (var i = 0; i < msgs.Count; i++)
        {
            var m = msgs[i];
            // Only section 13 payloads for live entities are applied.
            if (m.Payload.Section != 13
                || !ctx.Entities.IsAlive(m.Entity))
            {
                continue;
            }
            var row = t.Ensure(m.Entity);
            if (t.Import(row, m.Payload.Version, m.Payload.Bytes, ctx.Tick))
            {
                // Import returned true only when the book knew this buff, so the lookup is not
                // null here.
                var changed = new BuffChangedMessage(t.Book.Buff(t.Row(row).Buff).Stats);
                ctx.Send(m.Entity, ref changed);
            }
        }
        // Rows of entities that are no longer alive are dropped.
        t.Rows.PruneDead(ctx.Entities);
    }

    private static void Eat(SystemContext ctx)
    {
        var t = ctx.Write<FoodTable>();
        var health = ctx.Read<IHealthView>();
        var tick = ctx.Tick;
        foreach (var ent in t.Rows)
        {
            var i = (int)ent.Index;
            // The meal lands on its deadline.
            if (t.Row(i).EatFood != 0 && tick >= t.Row(i).EatEnd)
                Finish(ctx, t, health, ent, i, tick);
            // A timed-heal drip, only to someone still standing.
            if (t.Row(i).HealSteps > 0 && tick >= t.Row(i).HealNext)
            {
                if (health.IsDown(i, tick))
                {
                    t.StopHeal(i);
                }
                else
                {
                    // Each drip takes an even share and the last takes the rest: 10 over 3 steps
                    // drips 3, 3, then 4.
                    var step = t.Row(i).HealLeft / IntMath.Max(1, t.Row(i).HealSteps);
                    t.Row(i).HealLeft -= step;
                    t.Row(i).HealSteps--;
                    t.Row(i).HealNext = tick + 25;
                    if (step > 0)
                    {
                        var heal = new FoodHealMessage(step);
                        ctx.Send(ent, ref heal);
                    }
                }
            }
            if (t.Row(i).Buff != 0 && tick >= t.Row(i).BuffUntil)
            {
                t.Journal.Add(new FoodEvent(ent, FoodEventKind.EffectWorn,
                    t.Row(i).Buff));
                t.Row(i).Buff = 0;
                t.Row(i).BuffUntil = 0;
                // Expiry sends empty stats so the receiver drops the buff's bonuses.
                var changed = new BuffChangedMessage(GearStats.None);
                ctx.Send(ent, ref changed);
            }
        }
    }

    private static void Finish(SystemContext ctx, FoodTable t, IHealthView health,
        EntityId e, int i, long tick)
    {
        var food = t.Book.Of(t.Row(i).EatFood);
        // The meal is cleared first, so it never lands twice, even when the food is unknown or the
        // player is down.
        t.Row(i).EatFood = 0;
        if (food is null || health.IsDown(i, tick) || i >= health.MaxHp.Length)
            return;
        t.Journal.Add(new FoodEvent(e, FoodEventKind.MealDone, food.Hash));
        // Heal is a percentage of max HP: 200 max at 15 percent gives 30.
        var instant = health.MaxHp[i] * food.HealPercent / 100;
        if (instant > 0 && food.HealTicks == 0)
        {
            var heal = new FoodHealMessage(instant);
            ctx.Send(e, ref heal);
        }
        else if (instant > 0)
        {
            t.Row(i).HealLeft = instant;
            // A timed heal replaces any running one; 100 heal ticks makes 4 drips, 25 ticks apart,
            // and fewer than 50 ticks still makes 1.
            t.Row(i).HealSteps = IntMath.Max(1, food.HealTicks / 25);
            t.Row(i).HealNext = tick + 25;
        }
        if (t.Book.Buff(food.BuffHash) is not { } buff)
            return;
        // A new buff replaces any worn one and its clock starts from this tick.
        t.Row(i).Buff = buff.Hash;
        t.Row(i).BuffUntil = tick + food.BuffTicks;
        var changed = new BuffChangedMessage(buff.Stats);
        ctx.Send(e, ref changed);
    }

    private static void Watch(SystemContext ctx)
    {
        var t = ctx.Write<FoodTable>();
        var bodies = ctx.Read<IBodyView>();
        var tick = ctx.Tick;
        // A grab TAKES the meal: whatever was chewing is gone.
        foreach (var m in ctx.Messages<MonsterLandedMessage>())
        {
            var e = m.Payload.Player;
            var i = (int)e.Index;
            // Only a meal in progress is spoiled; the eaten count is left as is.
            if (!t.Has(i, e.Generation) || t.Row(i).EatFood == 0)
                continue;
            t.Journal.Add(new FoodEvent(e, FoodEventKind.MealSpoiled, t.Row(i).EatFood));
            t.Row(i).EatFood = 0;
        }
        // A live player some monster's brain targets is in an encounter:
        // the refill clock restarts.
        {
            var target = ctx.Read<IBrainView>().Target;
            for (var j = 0; j < target.Length; j++)
            {
                var e = target[j];
                var i = (int)e.Index;
                // Skips empty targets (generation 0), indexes beyond the body slots, stale ids
                // whose slot holds another entity, and non-players.
                if (e.Generation == 0 || i >= bodies.SlotCount || bodies.EntityAt(i) != e
                    || bodies.Kind[i] != BodyKind.Player)
                {
                    continue;
                }
                var row = t.Ensure(e);
                t.Row(row).LastEncounter = tick;
            }
        }
        foreach (var ent in t.Rows)
        {
            ref var r = ref t.Row((int)ent.Index);
            // The count resets once 250 ticks pass with no encounter: last encounter at 1000
            // resets at tick 1250.
            if (r.Eaten != 0 && tick >= r.LastEncounter + 250)
                r.Eaten = 0;
        }
    }

    private static void Publish(SystemContext ctx)
    {
        var t = ctx.Write<FoodTable>();
        t.Tick = ctx.Tick + 1;
        for (var i = 0; i < t.Journal.Count; i++)
            ctx.Publish(t.Journal[i]);
        t.Journal.Clear();
    }
}
