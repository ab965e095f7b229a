/*
 * Runs the town bank as a sim module: it registers a bank def type, a per-character table, two
 * views onto that table, five commands, an update system, a publish system and a save section.
 * Each command's validator reads the table and other modules' views, and its executor changes the
 * vault or row and hands bag or coin work to other modules as issued commands. Every change adds a
 * BankChangedEvent to the table's journal, which the publish system sends and clears. Each update,
 * the update system imports incoming bank section data, drops rows for dead entities and closes
 * banks whose customer has left the banker.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The town bank: each character's vault is opened at a banker npc. It takes
/// deposits and withdrawals, and sells lifetime slot expansions for coins. Every command
/// checks again that the bank is open at that npc.</summary>
internal sealed class BankModule : IModule
{
    /// <summary>
    /// Serves as the module id, the def type name and the def set that CheckDefs reads.
    /// </summary>
    public const string Id = "bank";

    /// <summary>
    /// Compared against BodyRange.DistSq, so it is a squared distance and no square root is taken.
    /// </summary>
    private const long ReachSq = 16000000L;
    /// <summary>
    /// Bag slot indices accepted by deposit run from 0 to 23; anything higher is rejected as a
    /// foreign slot.
    /// </summary>
    private const int BagSlots = 24;
    /// <summary>
    /// Only CharacterSectionMessage payloads with this section number are imported into the bank
    /// table.
    /// </summary>
    private const int BankSection = 17;

    /// <summary>
    /// Allows zero or one bank def. Each npc whose Bank is set must name that def, so with no bank
    /// def any npc that names a bank throws.
    /// </summary>
    internal static void CheckDefs(DefDb defs)
    {
        HgContent.CheckType<BankDef>(defs, Id, Id, static d => d.Hash);
        var banks = defs.All<BankDef>(Id);
        // bank-storage.md: one vault until per-town keying
        if (banks.Count > 1)
            throw new SimFormatException("content: one bank def until per-town vaults land (bank-storage.md)");
        foreach (NpcDef npc in defs.All<NpcDef>("npcs"))
        {
            string? bank = npc.Bank;
            if (bank is not null && (banks.Count == 0 || banks[0].Id != bank))
                throw new SimFormatException($"content: npc '{npc.Id}' names unknown bank '{bank}'");
        }
    }

    /// <summary>
    /// Shared by every command handler through this field and by the systems through
    /// ctx.Write&lt;BankTable&gt;(); both reach the same instance because Build registers it as the
    /// table.
    /// </summary>
    private readonly BankTable _t = new();
    public ModuleManifest Manifest { get; } = new(Id, 1, ["bodies", "combat", "inventory", "npcs", "wallet"]);

    public void Build(IModuleBuilder b)
    {
        b.DefType(Id, new DefParser<BankDef>(BankDef.Parse));
        // Defs are handed over before the table is registered; the validators read _t.Def and
        // ExpansionPrices.
        _t.SetDefs(b.Defs);
        b.Table(_t);
        b.View<IBankView, BankTable>(_t);
        b.View<IBankSection, BankTable>(_t);
        // Each command's writer and reader must keep the same field order. Deposit, for example,
        // writes entity, byte, uint32, int64 and reads them back in that order.
        b.Command("hg.bank-open", ValidateOpen, ExecuteOpen,
            static (w, c) => w.WriteEntity(c.Npc),
            static (ref SimReader r) => new BankOpenCommand(r.ReadEntity()));
        b.Command("hg.bank-close", ValidateClose, ExecuteClose,
            static (w, _) => { }, static (ref SimReader _) => new BankCloseCommand());
        b.Command("hg.bank-deposit", ValidateDeposit, ExecuteDeposit,
            static (w, c) => { w.WriteEntity(c.Npc); w.WriteByte(c.BagSlot); w.WriteUInt32(c.Def); w.WriteInt64(c.ItemId); },
            static (ref SimReader r) => new BankDepositCommand(r.ReadEntity(), r.ReadByte(), r.ReadUInt32(), r.ReadInt64()));
        b.Command("hg.bank-withdraw", ValidateWithdraw, ExecuteWithdraw,
            static (w, c) => { w.WriteEntity(c.Npc); w.WriteByte(c.BankSlot); w.WriteUInt32(c.Def); w.WriteInt64(c.ItemId); },
            static (ref SimReader r) => new BankWithdrawCommand(r.ReadEntity(), r.ReadByte(), r.ReadUInt32(), r.ReadInt64()));
        b.Command("hg.bank-buy-slots", ValidateBuySlots, ExecuteBuySlots,
            static (w, c) => { w.WriteEntity(c.Npc); w.WriteByte(c.Expansion); },
            static (ref SimReader r) => new BankBuySlotsCommand(r.ReadEntity(), r.ReadByte()));
        // Ordered after combat's character import and body integration, so the reach check sees
        // positions and health for this tick.
        b.System("update", Phase.Update, static ctx =>
        {
            var t = ctx.Write<BankTable>();
            var messages = ctx.Messages<CharacterSectionMessage>();
            for (int i = 0; i < messages.Count; i++)
            {
                var m = messages[i];
                if (m.Payload.Section != BankSection || !ctx.Entities.IsAlive(m.Entity)) continue;
                t.Import(m.Entity, m.Payload.Version, m.Payload.Bytes, m.Payload.RecordTick, ctx.Tick);
            }
            // Orphan cleanup runs only on ticks where pruning actually removed a row.
            if (t.Rows.PruneDead(ctx.Entities) > 0) t.DropOrphans();
            // close when the customer has left the banker
            var bodies = ctx.Read<IBodyView>();
            var health = ctx.Read<IHealthView>();
            foreach (var e in t.Rows)
            {
                EntityId npc = t.Rows.Get(e).OpenNpc;
                // Only rows with an open npc are tested. A customer who has left that npc gets
                // their bank closed by the server without sending a close command.
                if (npc != EntityId.None && NpcReach.Left(ctx.Entities, bodies, health, (int)e.Index, npc, ctx.Tick, 6000)) t.Close(e);
            }
        }).Reads<IBodyView>().Reads<IHealthView>().Writes<BankTable>().After("combat/import-character").After("bodies/integrate");
        b.System("publish", Phase.Publish, static ctx =>
        {
            var t = ctx.Write<BankTable>();
            // The journal is cleared after every flush, so each event is published once.
            for (int i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
            t.Journal.Clear();
        }).Writes<BankTable>();
        // Save format version 1 with no migrations registered.
        b.SaveSection(1, _t.Write, _t.Read, Array.Empty<SaveMigration>());
    }

    // ===== open ===================================================================

    private CommandResult ValidateOpen(CommandReadContext ctx, BankOpenCommand c)
    {
        // Rejections come in a fixed order: not joined, not a banker, out of range, then downed.
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out EntityId me)) return CommandResult.Reject("body.not-joined");
        NpcDef? npc = ctx.View<INpcView>().NpcAt((int)c.Npc.Index, c.Npc.Generation);
        BankDef? bank = _t.Def;
        // A missing npc gives a null Bank, which never equals bank.Id, so an unknown npc also ends
        // as bank.not-banker.
        if (bank is null || npc?.Bank != bank.Id) return CommandResult.Reject("bank.not-banker");
        if (BodyRange.DistSq(bodies, (int)me.Index, (int)c.Npc.Index) > ReachSq)
            return CommandResult.Reject("bank.out-of-range");
        // a downed customer can't open the bank
        if (ctx.View<IHealthView>().IsDown((int)me.Index, ctx.Tick)) return CommandResult.Reject("npc.busy");
        return CommandResult.Accept;
    }

    private void ExecuteOpen(CommandContext ctx, BankOpenCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        // The return value is ignored; the executor relies on ValidateOpen having already found
        // the player's body.
        bodies.TryGetPlayer(c.Player, out EntityId me);
        ref BankRow r = ref _t.Ensure(me);
        // re-targeting closes the bank at the old npc first
        if (r.OpenNpc != EntityId.None && r.OpenNpc != c.Npc) _t.Close(me);
        r.OpenNpc = c.Npc;
        r.Player = c.Player;
        _t.Journal.Add(new BankChangedEvent(c.Player));
    }

    private static CommandResult ValidateClose(CommandReadContext ctx, BankCloseCommand c)
    {
        // Only joining is checked. Closing with no bank open is accepted, and ExecuteClose then
        // does nothing.
        return ctx.View<IBodyView>().TryGetPlayer(c.Player, out _) ? CommandResult.Accept : CommandResult.Reject("body.not-joined");
    }

    private void ExecuteClose(CommandContext ctx, BankCloseCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId me);
        if (_t.OpenBank(me, out _)) _t.Close(me);
    }

    /// <summary>body.not-joined on a body that left mid-queue, bank.not-open when no
    /// bank is open at this npc; null when the customer may go on.</summary>
    private string? Customer(CommandReadContext ctx, int player, EntityId npc, out EntityId me)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out me)) return "body.not-joined";
        // The bank must be open at exactly the npc the command names, so a command aimed at a
        // different banker is rejected.
        return _t.OpenBank(me, out EntityId open) && open == npc ? null : "bank.not-open";
    }

    // ===== deposit ================================================================

    private CommandResult ValidateDeposit(CommandReadContext ctx, BankDepositCommand c)
    {
        string? open = Customer(ctx, c.Player, c.Npc, out EntityId me);
        if (open is not null) return CommandResult.Reject(open);
        if (c.BagSlot >= BagSlots) return CommandResult.Reject("inventory.foreign-slot");
        IInventoryView inv = ctx.View<IInventoryView>();
        ItemStack stack = inv.At(me, c.BagSlot);
        // An empty slot usually means a second deposit of a slot that was already moved, so it is
        // reported as a duplicate move.
        if (stack.IsEmpty) return CommandResult.Reject("inventory.duplicate-move");
        if (stack.Def != c.Def || stack.ItemId != c.ItemId) return CommandResult.Reject("inventory.stale-item");
        if (inv.Def(stack.Def) is not { } dd) return CommandResult.Reject("inventory.unknown-item");
        // Fits tests the whole stack against the current capacity and the def's StackMax; a
        // partial deposit is never attempted.
        if (!BankTable.Fits(_t.Vault(me), _t.Capacity(me), stack, dd.StackMax)) return CommandResult.Reject("bank.full");
        // the bag must be able to give the stack up as well
        return ctx.Check(new TakeBagItemCommand(me, c.BagSlot, stack.Def, stack.ItemId, stack.Count, ItemSource.Bank));
    }

    /// <summary>
    /// Reads the stack from the bag again and moves its full count. It relies on the validator's
    /// Fits check, so Put is expected to succeed.
    /// </summary>
    private void ExecuteDeposit(CommandContext ctx, BankDepositCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        bodies.TryGetPlayer(c.Player, out EntityId me);
        IInventoryView inv = ctx.View<IInventoryView>();
        ItemStack stack = inv.At(me, c.BagSlot);
        ctx.Issue(new TakeBagItemCommand(me, c.BagSlot, stack.Def, stack.ItemId, stack.Count, ItemSource.Bank));
        // The null-forgiving access depends on ValidateDeposit having rejected unknown item defs.
        BankTable.Put(_t.Vault(me), _t.Capacity(me), stack, inv.Def(stack.Def)!.StackMax);
        _t.Journal.Add(new BankChangedEvent(c.Player));
    }

    // ===== withdraw ===============================================================

    private CommandResult ValidateWithdraw(CommandReadContext ctx, BankWithdrawCommand c)
    {
        string? open = Customer(ctx, c.Player, c.Npc, out EntityId me);
        if (open is not null) return CommandResult.Reject(open);
        // Withdraw slots are bounded by this character's capacity, which grows with bought
        // expansions, not by BagSlots.
        if (c.BankSlot >= _t.Capacity(me)) return CommandResult.Reject("inventory.foreign-slot");
        ItemStack stack = _t.At(me, c.BankSlot);
        if (stack.IsEmpty) return CommandResult.Reject("inventory.duplicate-move");
        if (stack.Def != c.Def || stack.ItemId != c.ItemId) return CommandResult.Reject("inventory.stale-item");
        // Checking the restore first rejects a withdraw the bag can't accept, before the vault is
        // changed.
        return ctx.Check(new RestoreBagItemCommand(me, stack, ItemSource.Bank));
    }

    private void ExecuteWithdraw(CommandContext ctx, BankWithdrawCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId me);
        var vault = _t.Vault(me);
        // The stack is copied out first, so the restore still receives the item after the slot is
        // emptied.
        ItemStack stack = vault[c.BankSlot];
        vault[c.BankSlot] = ItemStack.Empty; // empty the slot before the restore is issued
        ctx.Issue(new RestoreBagItemCommand(me, stack, ItemSource.Bank));
        _t.Journal.Add(new BankChangedEvent(c.Player));
    }

    // ===== expansion ==============================================================

    private CommandResult ValidateBuySlots(CommandReadContext ctx, BankBuySlotsCommand c)
    {
        string? open = Customer(ctx, c.Player, c.Npc, out EntityId me);
        if (open is not null) return CommandResult.Reject(open);
        // Bought is the index of the next expansion for sale. With Bought 2, only Expansion 2 is
        // accepted; if only two prices exist, 2 >= 2 and the request is rejected.
        int bought = _t.Bought(me);
        var prices = _t.Def.ExpansionPrices;
        // a stale expansion index is rejected instead of charging twice
        if (c.Expansion != bought || bought >= prices.Count) return CommandResult.Reject("bank.no-expansion");
        // The price charged is the one at the next unbought index, tagged with the bank def's
        // hash.
        return ctx.Check(new CoinsTakeCommand(me, prices[bought], CoinReason.BankSlots, _t.Def.Hash));
    }

    private void ExecuteBuySlots(CommandContext ctx, BankBuySlotsCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId me);
        ref BankRow r = ref _t.Rows.Get(me);
        // The price is taken from r.Bought before the increment, matching the index the validator
        // checked.
        ctx.Issue(new CoinsTakeCommand(me, _t.Def.ExpansionPrices[(int)r.Bought], CoinReason.BankSlots, _t.Def.Hash));
        // Raising Bought moves the next purchase on to the following price and increases the
        // capacity that withdraw and deposit read.
        r.Bought++;
        _t.Journal.Add(new BankChangedEvent(c.Player));
    }
}
