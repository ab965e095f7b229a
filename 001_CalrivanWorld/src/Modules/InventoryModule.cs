/*
 * Keeps a 24-slot bag per entity row in an InventoryTable and changes bags only through registered
 * commands. Each command pairs a validator, which rejects with a reason code, an executor, which
 * writes the table, and a writer and reader that serialize the command's fields in one fixed
 * order. Grants from the grant command and from loot drop messages share the static Fits and Grant
 * pair. Destroys, grants, loot, transfers, trades, takes and restores add events to the table's
 * Journal, which the Publish system drains in the Present phase after granting loot. Import, in
 * BeforeSimulation, applies character section messages and removes rows of entities that are no
 * longer alive, and trades are worked out on two scratch bags that are copied into the table only
 * when every line succeeds.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// A character's 24 bag slots.
///
/// Every change to a bag goes through a command: move, split, destroy, sort, grant, transfer,
/// exchange, wear, trade, take and restore. The fits/grant rules are static, so the grant
/// command and the loot reaction call the same code.
///
/// A grant from the Test source is only valid while test hooks are on.
internal sealed class InventoryModule : IModule
{
    public const string Id = "inventory";
    /// <summary>
    /// Slot count of every bag row. Validators reject any slot byte at or above it, apart from the
    /// 255 that Sender reads as "no second slot".
    /// </summary>
    private const int N = 24;
    private readonly InventoryTable _t = new InventoryTable();
    /// <summary>
    /// Scratch copies of the A and B sides of a trade. They are shared instance state, so every
    /// call to Swap overwrites them.
    /// </summary>
    private readonly ItemStack[] _swapA = new ItemStack[N];
    private readonly ItemStack[] _swapB = new ItemStack[N];

    public ModuleManifest Manifest { get; } = new(Id, 1, new[] { "bodies", "loadout", "tuning" });

    public void Build(IModuleBuilder b)
    {
        _t.SetDefs(b.Defs);
        b.Table(_t);
        b.View<IInventoryView, InventoryTable>(_t);
        b.View<IInventorySection, InventoryTable>(_t);

        // The reader has to read fields in exactly the order the writer wrote them, here From and
        // then To. Any difference misaligns every later field.
        b.Command<MoveItemCommand>("hg.item.move", ValidateMove, ExecuteMove,
            static (w, c) => { w.WriteByte(c.From); w.WriteByte(c.To); },
            (ref SimReader r) => new MoveItemCommand(r.ReadByte(), r.ReadByte()));
        b.Command<SplitStackCommand>("hg.item.split", ValidateSplit, ExecuteSplit,
            static (w, c) => { w.WriteByte(c.From); w.WriteByte(c.To); w.WriteUInt16(c.Count); },
            (ref SimReader r) => new SplitStackCommand(r.ReadByte(), r.ReadByte(), r.ReadUInt16()));
        b.Command<DestroyItemCommand>("hg.item.destroy", ValidateDestroy, ExecuteDestroy,
            static (w, c) => { w.WriteByte(c.Slot); w.WriteInt64(c.ItemId); },
            (ref SimReader r) => new DestroyItemCommand(r.ReadByte(), r.ReadInt64()));
        b.Command<SortBagCommand>("hg.item.sort", ValidateSort, ExecuteSort,
            static (_, _) => { },
            (ref SimReader _) => new SortBagCommand());
        // Ten fields are written. The reader passes the first five as constructor arguments and
        // reads the other five in the object initializer, which runs after the constructor and in
        // source order, so it matches the writer.
        b.Command<GrantItemCommand>("hg.item.grant", ValidateGrant, ExecuteGrant,
            static (w, c) =>
            {
                w.WriteEntity(c.Entity); w.WriteUInt32(c.Def); w.WriteUInt16(c.Count);
                w.WriteByte((byte)c.Source); w.WriteUInt32(c.SourceDef);
                w.WriteUInt32(c.TradeParty); w.WriteInt64(c.TradeUntilTick);
                w.WriteByte(c.Grade); w.WriteUInt32(c.Property); w.WriteInt64(c.MakerId);
            },
            (ref SimReader r) => new GrantItemCommand(r.ReadEntity(), r.ReadUInt32(), r.ReadUInt16(), (ItemSource)r.ReadByte(), r.ReadUInt32())
            {
                TradeParty = r.ReadUInt32(), TradeUntilTick = r.ReadInt64(),
                Grade = r.ReadByte(), Property = r.ReadUInt32(), MakerId = r.ReadInt64(),
            });
        b.Command<TransferItemCommand>("hg.item.transfer", ValidateTransfer, ExecuteTransfer,
            static (w, c) => { w.WriteEntity(c.From); w.WriteByte(c.Slot); w.WriteInt64(c.ItemId); w.WriteEntity(c.To); },
            (ref SimReader r) => new TransferItemCommand(r.ReadEntity(), r.ReadByte(), r.ReadInt64(), r.ReadEntity()));
        b.Command<GrantItemIdBlockCommand>("hg.item.ids", ValidateIds, ExecuteIds,
            static (w, c) => { w.WriteInt64(c.Start); w.WriteInt32(c.Count); },
            (ref SimReader r) => new GrantItemIdBlockCommand(r.ReadInt64(), r.ReadInt32()));
        b.Command<ExchangeBagItemCommand>("hg.item.exchange", ValidateExchange, ExecuteExchange,
            static (w, c) =>
            {
                w.WriteEntity(c.Entity); w.WriteByte(c.Slot); w.WriteUInt32(c.ExpectDef); w.WriteInt64(c.ExpectItemId);
                w.WriteUInt32(c.Put.Def); w.WriteUInt16(c.Put.Count); w.WriteInt64(c.Put.ItemId); w.WriteByte((byte)c.Put.Flags);
                // The instance layer is written after the six base fields. The reader therefore
                // builds the base stack first and then hands it to ReadInstance to fill in the
                // rest.
                w.WriteInt64(c.Put.TradeUntilTick); w.WriteUInt32(c.Put.TradeParty); InventoryTable.WriteInstance(w, c.Put);
            },
            (ref SimReader r) => new ExchangeBagItemCommand(r.ReadEntity(), r.ReadByte(), r.ReadUInt32(), r.ReadInt64(),
                InventoryTable.ReadInstance(ref r, new ItemStack(r.ReadUInt32(), r.ReadUInt16(), r.ReadInt64(),
                    (ItemStates)r.ReadByte(), r.ReadInt64(), r.ReadUInt32()))));
        BuildVendors(b);
        BuildTrade(b);
        BuildDurability(b);

        // Import runs before the simulation and Publish runs in the Present phase, and both
        // declare writes to the inventory table.
        b.System("import", Phase.BeforeSimulation, Import).Writes<InventoryTable>();
        b.System("publish", Phase.Present, Publish).Writes<InventoryTable>();
        // Save section 3 holds the whole table. Read receives the saved version v so that it can
        // parse older layouts.
        b.SaveSection(3, w => _t.Write(w), (ref SimReader r, int v) => _t.Read(ref r, v));
    }

    // ----- commands ---------------------------------------------------------

    private string? Sender(CommandReadContext ctx, int player, int a, int b, out int row)
    {
        // Shared check for player-issued commands. It rejects a player with no body and slots out
        // of range, where b == 255 means the command has no second slot. It returns null when the
        // command may proceed, and leaves row at -1 when the player's entity has no table row yet.
        row = -1;
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out var e)) return "body.not-joined";
        if (a >= N || (b != 255 && b >= N)) return "inventory.foreign-slot";
        if (_t.Has((int)e.Index, e.Generation)) row = (int)e.Index;
        return null;
    }

    /// <summary>
    /// A missing row (-1) reads as an empty slot, so validators treat an entity without a row as an
    /// empty bag.
    /// </summary>
    private ItemStack Slot(int row, int k) => row < 0 ? ItemStack.Empty : _t.Row(row)[k];

    private CommandResult ValidateMove(CommandReadContext ctx, MoveItemCommand c)
    {
        var r = Sender(ctx, c.Player, c.From, c.To, out var row);
        if (r is not null) return CommandResult.Reject(r);
        // Sender lets 255 through as "no slot", but a move needs a real target, so 255 is rejected
        // here.
        if (c.To >= N) return CommandResult.Reject("inventory.foreign-slot");
        // A move onto the same slot, or out of an empty slot, is refused.
        if (c.From == c.To || Slot(row, c.From).IsEmpty) return CommandResult.Reject("inventory.duplicate-move");
        return CommandResult.Accept;
    }

    private void ExecuteMove(CommandContext ctx, MoveItemCommand c)
    {
        // The lookup's result is not checked here. This relies on ValidateMove having found the
        // player, and the row is taken by entity index alone.
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        var row = _t.Row((int)e.Index);
        // f and t are references into the table row, so assigning to them writes the bag directly.
        ref var f = ref row[c.From];
        ref var t = ref row[c.To];
        var max = _t.StackMaxOf(f.Def);
        // The stacks merge when the target holds the same non-unique def with room left. For
        // example, with a max of 20, a target of 15 and a source of 8, room = min(8, 5) = 5, so
        // the target becomes 20 and the source 3. A source of 4 would be emptied.
        if (!t.IsEmpty && t.Def == f.Def && !f.IsUnique && !t.IsUnique && t.Count < max)
        {
            var room = IntMath.Min(f.Count, max - t.Count);
            t = t with { Count = (ushort)(t.Count + room) };
            f = f.Count == room ? ItemStack.Empty : f with { Count = (ushort)(f.Count - room) };
            return;
        }
        (f, t) = (t, f);
    }

    private CommandResult ValidateSplit(CommandReadContext ctx, SplitStackCommand c)
    {
        var r = Sender(ctx, c.Player, c.From, c.To, out var row);
        if (r is not null) return CommandResult.Reject(r);
        if (c.To >= N) return CommandResult.Reject("inventory.foreign-slot");
        if (c.From == c.To) return CommandResult.Reject("inventory.duplicate-move");
        var s = Slot(row, c.From);
        if (s.IsEmpty) return CommandResult.Reject("inventory.empty-slot");
        // splitting the whole stack is a move and the client should say so
        if (c.Count == 0 || c.Count >= s.Count) return CommandResult.Reject("inventory.stack-overflow");
        // The target must be empty, because a split never merges into an existing stack.
        if (!Slot(row, c.To).IsEmpty) return CommandResult.Reject("inventory.slot-taken");
        return CommandResult.Accept;
    }

    private void ExecuteSplit(CommandContext ctx, SplitStackCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        var row = _t.Row((int)e.Index);
        // Order matters here. The target is copied from the still-unchanged source with the new
        // count, and only then is the source reduced. For example, a source of 10 split by 3 gives
        // the target 3 and leaves the source 7, with all other fields copied.
        row[c.To] = row[c.From] with { Count = c.Count };
        row[c.From] = row[c.From] with { Count = (ushort)(row[c.From].Count - c.Count) };
    }

    private CommandResult ValidateDestroy(CommandReadContext ctx, DestroyItemCommand c)
    {
        // Passing 255 as the second slot means only the one slot is range-checked.
        var r = Sender(ctx, c.Player, c.Slot, 255, out var row);
        if (r is not null) return CommandResult.Reject(r);
        var s = Slot(row, c.Slot);
        if (s.IsEmpty) return CommandResult.Reject("inventory.empty-slot");
        // The item id must still match, so a slot whose item changed since the client saw it is
        // refused as stale.
        return s.ItemId == c.ItemId ? CommandResult.Accept : CommandResult.Reject("inventory.stale-item");
    }

    private void ExecuteDestroy(CommandContext ctx, DestroyItemCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        var row = _t.Row((int)e.Index);
        var it = row[c.Slot];
        row[c.Slot] = ItemStack.Empty;
        // EntityId.None as the receiver marks the item as leaving the world. The event waits in
        // the Journal until Publish runs.
        _t.Journal.Add(new ItemMovedEvent(e, EntityId.None, it.Def, it.Count, it.ItemId, ItemSource.Destroyed));
    }

    private CommandResult ValidateSort(CommandReadContext ctx, SortBagCommand c)
    {
        // Only the player's presence is checked. Slot 0 always passes the range check, and 255
        // skips the second check.
        var r = Sender(ctx, c.Player, 0, 255, out _);
        return r is null ? CommandResult.Accept : CommandResult.Reject(r);
    }

    private void ExecuteSort(CommandContext ctx, SortBagCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        // Unlike the other player executors, sort returns early when the entity has no row, since
        // Sender accepts rowless players.
        if (!_t.Has((int)e.Index, e.Generation)) return;
        var row = _t.Row((int)e.Index);
        // insertion sort, stable: twenty-four slots
        for (var i = 1; i < N; i++)
        {
            var cur = row[i];
            var j = i - 1;
            // Items move only while Compare is strictly greater than zero, so equal items keep
            // their relative order.
            while (j >= 0 && _t.Compare(row[j], cur) > 0) { row[j + 1] = row[j]; j--; }
            row[j + 1] = cur;
        }
    }

    private CommandResult ValidateGrant(CommandReadContext ctx, GrantItemCommand c)
    {
        // The check on the Test source comes first, so a test grant with hooks off is refused
        // before any other check.
        if (c.Source == ItemSource.Test && !ctx.View<ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        // In a preview, liveness is not checked, but every other check still runs.
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity)) return CommandResult.Reject("body.no-entity");
        var def = _t.Def(c.Def);
        if (def is null) return CommandResult.Reject("inventory.unknown-item");
        // A single grant carries between 1 and StackMax items.
        if (c.Count == 0 || c.Count > def.StackMax) return CommandResult.Reject("inventory.stack-overflow");
        // Only unique defs may carry piece data.
        if (c.IsPiece && !def.IsUnique) return CommandResult.Reject("wallet.bad-amount");
        // A unique grant consumes one id from the current id block.
        if (def.IsUnique && _t.IdsLeft < 1) return CommandResult.Reject("inventory.no-ids");
        var row = _t.Has((int)c.Entity.Index, c.Entity.Generation) ? (int)c.Entity.Index : -1;
        return Fits(_t, row, def, c.Count) ? CommandResult.Accept : CommandResult.Reject("inventory.bag-full");
    }

    private void ExecuteGrant(CommandContext ctx, GrantItemCommand c)
    {
        // The def is non-null because ValidateGrant refused unknown defs. Grant returns the new id
        // for a unique item and 0 for a stackable one.
        var id = Grant(_t, ctx.Tick, c.Entity, _t.Def(c.Def)!, c.Count, c.TradeParty, c.TradeUntilTick);
        // For a piece, the table stamps the command's extra fields onto the item holding the new
        // id.
        if (c.IsPiece) _t.StampPiece((int)c.Entity.Index, id, c);
        _t.Journal.Add(new ItemCreatedEvent(c.Entity, c.Def, c.Count, id, c.Source, c.SourceDef));
    }

    // ----- the rule, shared with the loot reaction -------------------------

    private static bool Fits(InventoryTable t, int row, ItemDef def, int count)
    {
        // Besides room, a unique item also needs an id left in the block. A default span stands
        // for an entity with no row yet.
        if (def.IsUnique && t.IdsLeft < 1) return false;
        return InventoryTable.FitsIn(row >= 0 ? t.Row(row) : default, def, count);
    }

    private static long Grant(InventoryTable t, long tick, EntityId entity, ItemDef def, ushort count,
        uint tradeParty, long tradeUntil)
    {
        // Ensure returns the entity's row index, creating the row if it does not exist, and that
        // index is what Row takes.
        var row = t.Ensure(entity);
        var span = t.Row(row);
        var def32 = def.Hash;
        // A trade-import grant, and only on a unique: a normal grant is never marked,
        // it stays the receiver's own to use at once.
        var marked = def.Bind == ItemBind.Pickup && def.IsUnique && tradeParty != 0 && tradeUntil > tick;
        ItemStates born = def.Bind == ItemBind.Pickup && !marked ? ItemStates.Bound : ItemStates.None;
        long id = 0;
        if (def.IsUnique)
        {
            // The id is taken from NextId, which is then advanced. The item goes into the first
            // empty slot with a count of 1.
            id = t.NextId++;
            for (var k = 0; k < N; k++)
                if (span[k].IsEmpty)
                {
                    span[k] = marked
                        ? new ItemStack(def32, 1, id, born, tradeUntil, tradeParty)
                        : new ItemStack(def32, 1, id, born);
                    break;
                }
            return id;
        }
        // A stackable grant runs in two passes, first topping up existing same-def stacks in slot
        // order and then filling empty slots. For example, with StackMax 20, a count of 15 and
        // stacks of 12 and 18: the first stack takes 8, the second takes 2, and an empty slot gets
        // the remaining 5.
        var remaining = (int)count;
        for (var k = 0; k < N && remaining > 0; k++)
        {
            var s = span[k];
            if (s.IsEmpty || s.Def != def32 || s.IsUnique || s.Count >= def.StackMax) continue;
            var room = IntMath.Min(remaining, def.StackMax - s.Count);
            span[k] = s with { Count = (ushort)(s.Count + room) };
            remaining -= room;
        }
        for (var k = 0; k < N && remaining > 0; k++)
        {
            if (!span[k].IsEmpty) continue;
            var put = IntMath.Min(remaining, def.StackMax);
            span[k] = new ItemStack(def32, (ushort)put, 0, born);
            remaining -= put;
        }
        // For stackables the id stays 0, and that is what the created event carries.
        return id;
    }

    private CommandResult ValidateExchange(CommandReadContext ctx, ExchangeBagItemCommand c)
    {
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity)) return CommandResult.Reject("body.no-entity");
        if (c.Slot >= N) return CommandResult.Reject("inventory.foreign-slot");
        var cur = _t.At(c.Entity, c.Slot);
        // The current slot must still hold the expected def and item id before it is overwritten.
        return cur.Def == c.ExpectDef && cur.ItemId == c.ExpectItemId
            ? CommandResult.Accept : CommandResult.Reject("inventory.stale-item"); // identity, never count
    }

    private void ExecuteExchange(CommandContext ctx, ExchangeBagItemCommand c)
    {
        var row = _t.Ensure(c.Entity);
        // The whole Put stack replaces whatever is in the slot, including its flags and instance
        // layer.
        _t.Row(row)[c.Slot] = c.Put;
    }

    private CommandResult ValidateIds(CommandReadContext ctx, GrantItemIdBlockCommand c)
    {
        // the block's end has to be representable: NextId walks up through it
        var fits = c.Start > 0 && c.Count > 0 && c.Start <= long.MaxValue - c.Count;
        // Example: a Start of long.MaxValue - 10 with a Count of 10 is accepted, while a Count of
        // 11 is refused. The block may not start below EndId, so ids that were already handed out
        // are not issued again.
        return fits && c.Start >= _t.EndId ? CommandResult.Accept : CommandResult.Reject("inventory.bad-id-block");
    }

    private void ExecuteIds(CommandContext ctx, GrantItemIdBlockCommand c)
    {
        // Any part of the previous block that was not used is dropped, because both bounds are
        // replaced.
        _t.NextId = c.Start;
        _t.EndId = c.Start + c.Count;
    }

    private static void Publish(SystemContext ctx)
    {
        var t = ctx.Write<InventoryTable>();
        // Loot is granted before the journal is drained, so the loot's created events go out in
        // the same pass.
        GrantLoot(ctx, t);
        for (var i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
        // The journal is cleared after publishing, so each event is published once.
        t.Journal.Clear();
    }

    private static void Import(SystemContext ctx)
    {
        var t = ctx.Write<InventoryTable>();
        foreach (var m in ctx.Messages<CharacterSectionMessage>())
        {
            var msg = m.Payload;
            // Only section 4 messages for live entities are imported.
            if (msg.Section != 4 || !ctx.Entities.IsAlive(m.Entity)) continue;
            t.Import(t.Ensure(m.Entity), msg.Version, msg.Bytes, msg.RecordTick, ctx.Tick);
        }
        // the saved per-character state of an entity that no longer exists is gone with it
        for (var s = 0; s < t.Slots; s++)
            if (t.Gen[s] != 0 && !ctx.Entities.IsAlive(new EntityId((uint)s, t.Gen[s]))) t.Remove(s);
    }

    private void BuildDurability(IModuleBuilder b)
    {
        b.Command<SetBagWearCommand>("hg.item.wear", ValidateWear, ExecuteWear,
            static (w, c) =>
            {
                w.WriteEntity(c.Entity); w.WriteByte(c.Slot);
                w.WriteUInt32(c.ExpectDef); w.WriteInt64(c.ExpectItemId); w.WriteUInt16(c.Wear);
            },
            (ref SimReader r) => new SetBagWearCommand(r.ReadEntity(), r.ReadByte(), r.ReadUInt32(), r.ReadInt64(), r.ReadUInt16()));
    }

    private CommandResult ValidateWear(CommandReadContext ctx, SetBagWearCommand c)
    {
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity)) return CommandResult.Reject("body.no-entity");
        if (c.Slot >= N) return CommandResult.Reject("inventory.foreign-slot");
        var it = _t.At(c.Entity, c.Slot);
        // The def and the item id are checked separately, but both failures give the same
        // stale-item code.
        if (it.IsEmpty || it.Def != c.ExpectDef) return CommandResult.Reject("inventory.stale-item");
        if (it.ItemId != c.ExpectItemId) return CommandResult.Reject("inventory.stale-item");
        // Only unique items whose def has a positive MaxDurability can carry wear.
        if (!it.IsUnique || _t.Def(it.Def) is not { MaxDurability: > 0 })
            return CommandResult.Reject("repair.no-durability");
        // Wear may equal the item's maximum durability but must not exceed it.
        return c.Wear <= it.MaxDurability(_t.Def(it.Def)) ? CommandResult.Accept : CommandResult.Reject("wallet.bad-amount");
    }

    private void ExecuteWear(CommandContext ctx, SetBagWearCommand c)
    {
        var row = _t.Row(_t.Ensure(c.Entity));
        row[c.Slot] = row[c.Slot] with { Wear = c.Wear };
    }

    private CommandResult ValidateTransfer(CommandReadContext ctx, TransferItemCommand c)
    {
        if (!ctx.IsPreview && (!ctx.IsAlive(c.From) || !ctx.IsAlive(c.To)))
            return CommandResult.Reject("body.no-entity");
        // A transfer from an entity to itself is refused with the foreign-slot code.
        if (c.Slot >= N || c.From == c.To) return CommandResult.Reject("inventory.foreign-slot");
        var it = _t.At(c.From, c.Slot);
        // Only a unique item whose id still matches can be handed over.
        if (it.IsEmpty || !it.IsUnique || it.ItemId != c.ItemId) return CommandResult.Reject("inventory.stale-item");
        // The receiver needs an empty slot, because a transfer never merges.
        return FreeSlot(c.To) >= 0 ? CommandResult.Accept : CommandResult.Reject("inventory.bag-full");
    }

    private void ExecuteTransfer(CommandContext ctx, TransferItemCommand c)
    {
        // The free slot is found before the item leaves the sender. Since From differs from To,
        // removing the item does not change the result.
        var slot = FreeSlot(c.To);
        var from = _t.Row((int)c.From.Index);
        var it = from[c.Slot];
        from[c.Slot] = ItemStack.Empty;
        // The item keeps all its fields and gains the HandedOver flag.
        _t.Row(_t.Ensure(c.To))[slot] = it with { Flags = it.Flags | ItemStates.HandedOver };
        _t.Journal.Add(new ItemMovedEvent(c.From, c.To, it.Def, it.Count, it.ItemId, ItemSource.Handover));
    }

    private int FreeSlot(EntityId e)
    {
        var row = _t.Has((int)e.Index, e.Generation) ? (int)e.Index : -1;
        for (var k = 0; k < N; k++) if (Slot(row, k).IsEmpty) return k;
        return -1;
    }

    private static void GrantLoot(SystemContext ctx, InventoryTable t)
    {
        // Drops that fail a check are skipped silently: nothing is granted and no event is added.
        foreach (var m in ctx.Messages<LootDropMessage>())
        {
            var drop = m.Payload;
            if (!ctx.Entities.IsAlive(m.Entity)) continue;
            var def = t.Def(drop.Def);
            // The same count and def limits as ValidateGrant apply here, but without the
            // Test-source check.
            if (def is null || drop.Count == 0 || drop.Count > def.StackMax) continue;
            var row = t.Has((int)m.Entity.Index, m.Entity.Generation) ? (int)m.Entity.Index : -1;
            if (!Fits(t, row, def, drop.Count)) continue;
            // The drop's trade party and window are passed on, so a Pickup-bound unique loot item
            // can arrive marked.
            var id = Grant(t, ctx.Tick, m.Entity, def, drop.Count, drop.TradeParty, drop.TradeUntilTick);
            t.Journal.Add(new ItemCreatedEvent(m.Entity, drop.Def, drop.Count, id, ItemSource.Loot, drop.SourceDef));
        }
    }

    /// The trade's Engine half, validated and executed against two private scratch bags:
    /// the whole thing runs on copies of the two inventories and swaps them in only once
    /// every line has found room, so a refusal mid-way leaves the world exactly as it was.
    private void BuildTrade(IModuleBuilder b)
    {
        b.FollowUpCommand<TradeSwapCommand>("hg.item.trade", ValidateSwap, ExecuteSwap,
            static (w, c) =>
            {
                w.WriteEntity(c.A); w.WriteEntity(c.B);
                // Each side's lines carry a one-byte count. ReadLines throws above 8 lines, and
                // Take refuses above 8.
                WriteLines(w, c.FromA); WriteLines(w, c.FromB);
            },
            (ref SimReader r) => new TradeSwapCommand(r.ReadEntity(), r.ReadEntity(), ReadLines(ref r), ReadLines(ref r)));
    }

    internal static void WriteLines(SimWriter w, TradeLine[] lines)
    {
        w.WriteByte((byte)lines.Length);
        foreach (var l in lines) { w.WriteByte(l.Slot); w.WriteInt64(l.ItemId); w.WriteUInt32(l.Def); w.WriteUInt16(l.Count); }
    }

    internal static TradeLine[] ReadLines(ref SimReader r)
    {
        var n = r.ReadByte();
        // More than 8 lines is a format error that throws, rather than a rejection with a reason
        // code.
        if (n > 8) throw new SimFormatException("trade lines over the limit");
        var lines = n == 0 ? Array.Empty<TradeLine>() : new TradeLine[n];
        for (var i = 0; i < n; i++) lines[i] = new TradeLine(r.ReadByte(), r.ReadInt64(), r.ReadUInt32(), r.ReadUInt16());
        return lines;
    }

    private CommandResult ValidateSwap(CommandReadContext ctx, TradeSwapCommand c)
    {
        if (!ctx.IsPreview && (!ctx.IsAlive(c.A) || !ctx.IsAlive(c.B)))
            return CommandResult.Reject("body.no-entity"); // a trade is two player inventories, both ends alive
        // Both ends must be different entities.
        if (c.A == c.B) return CommandResult.Reject("trade.no-target");
        var plan = Swap(c); // the decision and the loads are one place, so they cannot drift apart
        return plan is null ? CommandResult.Accept : CommandResult.Reject(plan);
    }

    private void ExecuteSwap(CommandContext ctx, TradeSwapCommand c)
    {
        // Swap is run again so the scratch bags hold this command's result, whatever an earlier
        // Swap call left in them.
        Swap(c);
        // The whole 24-slot scratch bags replace both rows, which are created if missing.
        _swapA.AsSpan().CopyTo(_t.Row(_t.Ensure(c.A)));
        _swapB.AsSpan().CopyTo(_t.Row(_t.Ensure(c.B)));
        // One event is added per trade line in each direction, with the line's own def, count and
        // id.
        foreach (var l in c.FromA) _t.Journal.Add(new ItemMovedEvent(c.A, c.B, l.Def, l.Count, l.ItemId, ItemSource.Trade));
        foreach (var l in c.FromB) _t.Journal.Add(new ItemMovedEvent(c.B, c.A, l.Def, l.Count, l.ItemId, ItemSource.Trade));
    }

    /// Loads both ends, takes each side's lines out of its own bag, then gives them to the
    /// other side, refusing on the first line that does not check out.
    private string? Swap(TradeSwapCommand c)
    {
        Load(c.A, _swapA);
        Load(c.B, _swapB);
        // The chain stops at the first error. Both Takes run before either Give, so the room a
        // side frees by giving counts toward what it receives.
        return Take(_swapA, c.FromA) ?? Take(_swapB, c.FromB)
            ?? Give(c.B, _swapA, c.FromB) ?? Give(c.A, _swapB, c.FromA);
    }

    private void Load(EntityId e, ItemStack[] into)
    {
        // An entity without a row trades from a cleared bag.
        if (_t.Has((int)e.Index, e.Generation)) _t.Row((int)e.Index).CopyTo(into);
        else Array.Clear(into);
    }

    private string? Take(ItemStack[] bag, TradeLine[] lines)
    {
        if (lines.Length > 8) return "trade.bad-offer";
        for (var i = 0; i < lines.Length; i++)
        {
            var l = lines[i];
            if (l.Slot >= N) return "inventory.foreign-slot";
            var cur = bag[l.Slot];
            // A second line naming the same slot sees what the first line left. For example, a
            // slot holding 5 can give 3 and then 2, but not 3 and then 3.
            if (cur.IsEmpty || cur.Def != l.Def || cur.ItemId != l.ItemId || l.Count < 1 || l.Count > cur.Count)
                return "inventory.stale-item";
            // a line whose instance has become untradable since the offer was set fails,
            // and so does the whole pair
            if (!TradeRules.Tradable(cur, _t.Def(cur.Def))) return "trade.untradable";
            // Taking a line's full count empties the slot, and a smaller count lowers it.
            bag[l.Slot] = cur.Count == l.Count ? ItemStack.Empty : cur with { Count = (ushort)(cur.Count - l.Count) };
        }
        return null;
    }

    private string? Give(EntityId from, ItemStack[] to, TradeLine[] lines)
    {
        foreach (var l in lines)
        {
            // The instance travels as itself -- never re-created from the bare def, which would
            // strip the instance layer. Stacks top up the first open same-def, same-flags slot
            // and any remainder goes to a fresh one.
            var cur = _t.At(from, l.Slot); // taken out already, but the def, id and layer all survive
            // Only the count changes to the line's count, and the rest of the source item is kept.
            cur.Count = l.Count;
            var def = _t.Def(cur.Def)!;
            var remaining = (int)l.Count;
            if (!cur.IsUnique)
                for (var k = 0; k < N && remaining > 0; k++)
                {
                    var s = to[k];
                    // The flags must match too, so stacks with different flags are kept apart.
                    if (s.IsEmpty || s.Def != cur.Def || s.IsUnique || s.Flags != cur.Flags || s.Count >= def.StackMax) continue;
                    var room = IntMath.Min(remaining, def.StackMax - s.Count);
                    to[k] = s with { Count = (ushort)(s.Count + room) };
                    remaining -= room;
                }
            if (remaining == 0) continue;
            var slot = Array.FindIndex(to, s => s.IsEmpty);
            // A bag-full refusal touches only the scratch bags, so the table is left as it was.
            if (slot < 0) return "inventory.bag-full";
            to[slot] = cur with { Count = (ushort)remaining };
        }
        return null;
    }

    // ----- vendors ----------------------------------------------------------

    private void BuildVendors(IModuleBuilder b)
    {
        b.Command<TakeBagItemCommand>("hg.item.take", ValidateTake, ExecuteTake,
            static (w, c) => { w.WriteEntity(c.Entity); w.WriteByte(c.Slot); w.WriteUInt32(c.ExpectDef); w.WriteInt64(c.ExpectItemId); w.WriteUInt16(c.Count); w.WriteByte((byte)c.Reason); },
            (ref SimReader r) => new TakeBagItemCommand(r.ReadEntity(), r.ReadByte(), r.ReadUInt32(), r.ReadInt64(), r.ReadUInt16(), (ItemSource)r.ReadByte()));
        b.Command<RestoreBagItemCommand>("hg.item.restore", ValidateRestore, ExecuteRestore,
            static (w, c) => { w.WriteEntity(c.Entity);
                w.WriteUInt32(c.Item.Def); w.WriteUInt16(c.Item.Count); w.WriteInt64(c.Item.ItemId) ; w.WriteByte((byte)c.Item.Flags) ;
                w.WriteInt64(c.Item.TradeUntilTick); w.WriteUInt32(c.Item.TradeParty); InventoryTable.WriteInstance(w, c.Item); w.WriteByte((byte)c.Reason); },
            (ref SimReader r) => new RestoreBagItemCommand(r.ReadEntity(), InventoryTable.ReadInstance(ref r, new ItemStack(r.ReadUInt32(), r.ReadUInt16(), r.ReadInt64(),
                    (ItemStates)r.ReadByte(), r.ReadInt64(), r.ReadUInt32())), (ItemSource)r.ReadByte()));
    }

    private CommandResult ValidateTake(CommandReadContext ctx, TakeBagItemCommand c)
    {
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity)) return CommandResult.Reject("body.no-entity");
        if (c.Slot >= N) return CommandResult.Reject("inventory.foreign-slot");
        var cur = _t.At(c.Entity, c.Slot);
        if (cur.IsEmpty || cur.Def != c.ExpectDef || cur.ItemId != c.ExpectItemId)
            return CommandResult.Reject("inventory.stale-item");
        // The count taken must be between 1 and the slot's current count.
        return c.Count < 1 || c.Count > cur.Count ? CommandResult.Reject("vendor.bad-count") : CommandResult.Accept;
    }

    private void ExecuteTake(CommandContext ctx, TakeBagItemCommand c)
    {
        var row = _t.Row(_t.Ensure(c.Entity));
        var cur = row[c.Slot];
        // A partial take lowers the count, and a full take empties the slot.
        row[c.Slot] = c.Count == cur.Count ? ItemStack.Empty : cur with { Count = (ushort)(cur.Count - c.Count) };
        // The event records the count taken, with the reason supplied by the command as its
        // source.
        _t.Journal.Add(new ItemMovedEvent(c.Entity, EntityId.None, cur.Def, c.Count, cur.ItemId, c.Reason));
    }

    private CommandResult ValidateRestore(CommandReadContext ctx, RestoreBagItemCommand c)
    {
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity)) return CommandResult.Reject("body.no-entity");
        // The stack sent for restoring must be non-empty with a count of at least 1.
        if (c.Item.IsEmpty || c.Item.Count == 0) return CommandResult.Reject("inventory.empty-slot");
        var def = _t.Def(c.Item.Def);
        if (def is null) return CommandResult.Reject("inventory.unknown-item");
        // The count must be within StackMax, and the item's uniqueness must agree with its def.
        if (c.Item.Count > def.StackMax || def.IsUnique != c.Item.IsUnique)
            return CommandResult.Reject("inventory.stack-overflow");
        // A restore needs an empty slot, because it never merges into an existing stack.
        return EmptySlot(c.Entity) >= 0 ? CommandResult.Accept : CommandResult.Reject("inventory.bag-full");
    }

    private void ExecuteRestore(CommandContext ctx, RestoreBagItemCommand c)
    {
        var slot = EmptySlot(c.Entity);
        // The item is placed exactly as sent, id and instance layer included, in the first empty
        // slot.
        _t.Row(_t.Ensure(c.Entity))[slot] = c.Item;
        _t.Journal.Add(new ItemCreatedEvent(c.Entity, c.Item.Def, c.Item.Count, c.Item.ItemId, c.Reason, 0));
    }

    private int EmptySlot(EntityId e)
    {
        // The first empty slot is read through At, whereas FreeSlot reads it through Has and Slot.
        for (var i = 0; i < N; i++) if (_t.At(e, i).IsEmpty) return i;
        return -1;
    }
}
