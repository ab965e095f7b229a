using System.Collections.Generic;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>
/// Module "durability". The wear lives on the stacks themselves (loadout and inventory); this
/// module keeps the kits each body has used and mends wear: at a smith, for coins, or with a
/// bag-carried repair kit. Both set the new wear through the owners' wear commands.
/// </summary>
internal sealed class DurabilityModule : IModule
{
    public const string Id = "durability";

    public ModuleManifest Manifest { get; } = new(Id, 1,
        ["bodies", "inventory", "loadout", "vendors", "wallet"]);

    private readonly DurabilityTable _t = new();

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<IDurabilityView, DurabilityTable>(_t);

        b.Command<SmithRepairCommand>("hg.repair", ValidateSmith, ExecuteSmith,
            static (w, c) => { w.WriteEntity(c.Npc); w.WriteByte((byte)c.Target); w.WriteByte(c.Slot); w.WriteInt64(c.ItemId); },
            static (ref SimReader r) => new SmithRepairCommand(r.ReadEntity(), (RepairTarget)r.ReadByte(), r.ReadByte(), r.ReadInt64()));
        b.Command<UseRepairKitCommand>("hg.repair-kit", ValidateKit, ExecuteKit,
            static (w, c) => w.WriteByte(c.BagSlot),
            static (ref SimReader r) => new UseRepairKitCommand(r.ReadByte()));

        b.System("publish", Phase.Publish, static ctx =>
        {
            var t = ctx.Write<DurabilityTable>();
            for (int i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
            t.Journal.Clear();
        }).Writes<DurabilityTable>();

        b.SaveSection(DurabilityTable.SaveVersion, w => _t.Write(w), (ref SimReader r, int v) => _t.Read(ref r, v));
    }

    /// <summary>One worn piece to mend: where it sits, the stack and its def.</summary>
    private readonly record struct Piece(bool Worn, byte Slot, ItemStack Stack, ItemDef Def);

    /// <summary>The worn pieces (slots 0 to 8) and, for the whole or the bag, the bag pieces that
    /// carry any wear. Null when the target names no slot it can read.</summary>
    private static List<Piece>? Pieces(ILoadoutView gear, IInventoryView bag, EntityId me, SmithRepairCommand c)
    {
        var list = new List<Piece>();
        switch (c.Target)
        {
            case RepairTarget.All:
                for (byte s = 0; s < 9; s++) Add(list, true, s, gear.WornAt(me, (ItemSlot)s), bag);
                for (byte s = 0; s < 24; s++) Add(list, false, s, bag.At(me, s), bag);
                return list;
            case RepairTarget.Worn:
                if (c.Slot >= 9) return null;
                Add(list, true, c.Slot, gear.WornAt(me, (ItemSlot)c.Slot), bag);
                return list;
            case RepairTarget.Bag:
                // The bag piece is named by its id too, so a repair priced for one item never
                // mends another that moved into its slot.
                if (c.Slot >= 24 || bag.At(me, c.Slot).ItemId != c.ItemId) return null;
                Add(list, false, c.Slot, bag.At(me, c.Slot), bag);
                return list;
            default:
                return null;
        }
    }

    private static void Add(List<Piece> list, bool worn, byte slot, ItemStack s, IInventoryView bag)
    {
        if (s.IsEmpty || !s.IsUnique || s.Wear == 0 || bag.Def(s.Def) is not { MaxDurability: > 0 } def) return;
        list.Add(new Piece(worn, slot, s, def));
    }

    /// <summary>The smith's price of all the pieces' missing clicks, at the smith's fraction.</summary>
    private static long Cost(List<Piece> pieces, VendorDef smith)
    {
        long cost = 0;
        foreach (var p in pieces)
            cost += DurabilityRules.RepairCost(p.Def.BaseValue, p.Stack.MaxDurability(p.Def), p.Stack.Wear, smith.RepairBp);
        return cost;
    }

    private static Command WearTo(EntityId me, in Piece p, ushort wear) => p.Worn
        ? new SetWornWearCommand(me, p.Slot, p.Stack.Def, p.Stack.ItemId, wear)
        : new SetBagWearCommand(me, p.Slot, p.Stack.Def, p.Stack.ItemId, wear);

    // ---- the smith ----

    private static CommandResult ValidateSmith(CommandReadContext ctx, SmithRepairCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        // The smith is the vendor whose window is open on this npc, and only one with a repair fraction.
        var vendors = ctx.View<IVendorView>();
        if (!vendors.OpenVendor(me, out var npc, out var smith) || npc != c.Npc || smith.RepairBp <= 0)
            return CommandResult.Reject(RejectCodes.NotSmith);
        if (vendors.SwitchedOff(EconomySwitch.Repair)) return CommandResult.Reject("vendor.switched-off");
        if (Pieces(ctx.View<ILoadoutView>(), ctx.View<IInventoryView>(), me, c) is not { } pieces) return CommandResult.Reject(RejectCodes.BadRepairTarget);
        if (pieces.Count == 0) return CommandResult.Reject(RejectCodes.NothingToRepair);
        // The coins are checked before the wear, and ExecuteSmith issues them in the same order.
        var pay = ctx.Check(new CoinsTakeCommand(me, Cost(pieces, smith), CoinReason.Repair, smith.Hash));
        if (!pay.Ok) return pay;
        foreach (var p in pieces)
        {
            var mend = ctx.Check(WearTo(me, p, 0));
            if (!mend.Ok) return mend;
        }
        return CommandResult.Accept;
    }

    private void ExecuteSmith(CommandContext ctx, SmithRepairCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        ctx.View<IVendorView>().OpenVendor(me, out _, out var smith);
        var pieces = Pieces(ctx.View<ILoadoutView>(), ctx.View<IInventoryView>(), me, c)!;
        long cost = Cost(pieces, smith);
        ctx.Issue(new CoinsTakeCommand(me, cost, CoinReason.Repair, smith.Hash));
        int points = 0;
        foreach (var p in pieces)
        {
            points += p.Stack.Wear;
            ctx.Issue(WearTo(me, p, 0));
        }
        _t.Journal.Add(new DurabilityEvent(me, DurabilityChange.RepairCostCharged, points, cost));
    }

    // ---- the kit ----

    /// <summary>The worn pieces with any wear, in slot order.</summary>
    private static List<Piece> WornPieces(ILoadoutView gear, IInventoryView bag, EntityId me)
    {
        var list = new List<Piece>();
        for (byte s = 0; s < 9; s++) Add(list, true, s, gear.WornAt(me, (ItemSlot)s), bag);
        return list;
    }

    private CommandResult ValidateKit(CommandReadContext ctx, UseRepairKitCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        var kit = c.BagSlot < 24 ? ctx.View<IInventoryView>().At(me, c.BagSlot) : ItemStack.Empty;
        if (kit.Def != DurabilityRules.Kit) return CommandResult.Reject(RejectCodes.NotKit);
        if (_t.KitsUsed(me) >= DurabilityRules.KitsPerRun) return CommandResult.Reject(RejectCodes.KitsSpent);
        if (WornPieces(ctx.View<ILoadoutView>(), ctx.View<IInventoryView>(), me).Count == 0) return CommandResult.Reject(RejectCodes.NothingToRepair);
        return ctx.Check(new TakeBagItemCommand(me, c.BagSlot, kit.Def, kit.ItemId, 1, ItemSource.Used));
    }

    private void ExecuteKit(CommandContext ctx, UseRepairKitCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var kit = ctx.View<IInventoryView>().At(me, c.BagSlot);
        ctx.Issue(new TakeBagItemCommand(me, c.BagSlot, kit.Def, kit.ItemId, 1, ItemSource.Used));
        // Up to KitRepair clicks in all, spent on the worn pieces in slot order.
        int left = DurabilityRules.KitRepair;
        foreach (var p in WornPieces(ctx.View<ILoadoutView>(), ctx.View<IInventoryView>(), me))
        {
            if (left == 0) break;
            int mend = p.Stack.Wear < left ? p.Stack.Wear : left;
            left -= mend;
            ctx.Issue(WearTo(me, p, (ushort)(p.Stack.Wear - mend)));
        }
        _t.Rows.Ensure(me).Kits++;
    }
}
