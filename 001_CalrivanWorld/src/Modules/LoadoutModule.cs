using System;
using System.Buffers;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;
 
 
/// <summary>
/// Owns what a character carries: the 9-slot <c>LoadoutTable</c>, the <c>hg.swap</c> two-stage swap,
/// the saved section, and the import/rise systems. <see cref="DamageModule"/> reads
/// weapon data through <see cref="ILoadoutView"/>, so it imports nothing concrete from here.
/// </summary>
internal sealed class LoadoutModule : IModule
{
    public const string Id = "loadout";

    private readonly LoadoutTable _t = new();

    public ModuleManifest Manifest { get; } = new(Id, 1, ["bodies", "combat"]);

    /// <summary>Bound in <c>Build</c>: the bag port lives in StorageModule, declared after this one.</summary>
    private ViewHandle<IInventoryView> _bags;

    public void Build(IModuleBuilder b)
    {
        b.DefType<ItemDef>("item", ItemDef.Parse);
        b.DefType<PropertyDef>("property", PropertyDef.Parse);
        // Only when the packs loaded: the loadout test builds this module standalone with no defs, and
        // asking for a def it never declared is its fault, not the shipped set's.
        if (b.Defs.Count > 0)
        {
            // These three defs are required whenever any defs are loaded. A pack set missing one
            // fails Build instead of failing later at use.
            foreach (var id in new[] { "base:sword", "base:shield", "base:bow" })
                if (!Has(b.Defs, id)) throw new InvalidOperationException("loadout: the packs define no " + id);
        }
        _t.SetDefs(b.Defs);
        // The bag port lives in a later module, past bodies, economy and storage. Naming it now left
        // Build dependant on Build order, which the graph forbids; bound once it registers, before any
        // system runs.
        _bags = b.ViewLater<IInventoryView>();

        b.Table(_t);
        b.View<ILoadoutView, LoadoutTable>(_t);
        b.View<ILoadoutSection, LoadoutTable>(_t);

        b.Command<SwapWeaponCommand>("hg.swap", ValidateSwap, ExecuteSwap,
            static (w, c) => { },
            static (ref SimReader r) => new SwapWeaponCommand());

        // The client-intent moves. The bag, the worn row and BindRef all change together. Slot
        // rides as a byte and the servant casts back; an int32 made 12 bytes a move for 255 slots that
        // redeem at most 9 gear kinds.
        b.Command<EquipCommand>("hg.gear.equip", ValidateEquip, ExecuteEquip,
            static (w, c) => { w.WriteByte(c.BagSlot); w.WriteByte(c.Slot); },
            static (ref SimReader r) => new EquipCommand(r.ReadByte(), r.ReadByte()));
        b.Command<UnequipCommand>("hg.gear.unequip", ValidateUnequip, ExecuteUnequip,
            static (w, c) => { w.WriteByte(c.Slot); w.WriteByte(c.BagSlot); },
            static (ref SimReader r) => new UnequipCommand(r.ReadByte(), r.ReadByte()));
        b.FollowUpCommand<SetSocketCommand>("hg.gear.socket", ValidateSetSocket, ExecuteSetSocket,
            static (w, c) => { w.WriteEntity(c.Entity); w.WriteByte((byte)c.Slot); w.WriteByte(c.Socket); w.WriteUInt32(c.Rune); },
            static (ref SimReader r) => new SetSocketCommand(r.ReadEntity(), (ItemSlot)r.ReadByte(), r.ReadByte(), r.ReadUInt32()));

        b.Command<SetGearTierCapCommand>("hg.gear.tier_cap",
            static (_, c) => c.Tier is >= 0 and <= 5
                ? CommandResult.Accept : CommandResult.Reject("dungeon.bad-tier"),
            ExecuteGearTierCap,
            static (w, c) => w.WriteInt32(c.Tier),
            static (ref SimReader r) => new SetGearTierCapCommand(r.ReadInt32()));

        b.System("import", Phase.Send, Import).Writes<LoadoutTable>();
        b.System("rise", Phase.Apply, Rise).Writes<LoadoutTable>();
        // The party cap settles before `wear` runs. Party levels only arrive from Main's driver.
        b.System("party-cap", Phase.Setup, PartyCaps).Writes<LoadoutTable>()
            .Before("loadout/wear");
        BuildDurability(b);
        b.SaveSection(6, Write, Read);
    }

    private static bool Has(DefDb defs, string id)
    {
        foreach (var def in defs.All<ItemDef>(Id)) if (def.Id == id) return true;
        return false;
    }

    /// <summary>A living combatant, or the reason not. Same seam RECKONINGS §12 documents.</summary>
    private static string? Ready(CommandReadContext ctx, int player, out EntityId e)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out e)) return "body.not-joined";
        var hp = ctx.View<IHealthView>();
        var index = (int)e.Index;
        // The bounds test comes first so that MaxHp is never indexed past its length. A MaxHp of 0
        // marks a body without health.
        if (index >= hp.MaxHp.Length || hp.MaxHp[index] == 0) return "combat.no-health";
        return hp.IsDown(index, ctx.Tick) ? "combat.down" : null;
    }

    private CommandResult ValidateSwap(CommandReadContext ctx, SwapWeaponCommand c)
    {
        if (Ready(ctx, c.Player, out var e) is { } bad) return CommandResult.Reject(bad);
        // A swap is allowed once the tick reaches SwapReadyAt. The no-swap sentinel from Rise is
        // far below any tick, so a risen body can always swap.
        return ctx.Tick >= _t.At((int)e.Index, e.Generation).SwapReadyAt
            ? CommandResult.Accept : CommandResult.Reject("combat.swap-cooldown");
    }

    private void ExecuteSwap(CommandContext ctx, SwapWeaponCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        var i = _t.Ensure(e);
        // StartSwap works on an ActionState by ref, so both columns are copied in and both are
        // written back. Leaving either write out would drop half of the swap's state.
        var action = new ActionState { Weapon = _t.WeaponCol[i], SwapReadyAt = _t.SwapReadyAt[i] };
        PlayerActions.StartSwap(ref action, ctx.Tick);
        _t.WeaponCol[i] = action.Weapon;
        _t.SwapReadyAt[i] = action.SwapReadyAt;
    }

    /// <summary>Mid-action (psn125): no gear moves while the body attacks, draws, guards, reloads the
    /// bow, dodges or swaps.</summary>
    private bool Busy(CommandReadContext ctx, EntityId e)
    {
        var index = (int)e.Index;
        var tick = ctx.Tick;
        var action = ctx.View<IHealthView>().Actions(index, tick);
        if (action.AttackReadyAt > tick || action.Drawing || action.GuardUntil > tick || action.BowReadyAt > tick)
            return true;
        var dodge = ctx.View<IBodyView>().DodgeUntilTick;
        if (index < dodge.Length && dodge[index] > tick) return true;
        var swap = _t.At(index, e.Generation).SwapReadyAt;
        // Rise writes long.MinValue / 4 to mean no swap in flight, so that value never counts as
        // busy. This check and Rise must keep the same sentinel.
        return swap != long.MinValue / 4 && swap > tick;
    }

    private CommandResult ValidateEquip(CommandReadContext ctx, EquipCommand c)
    {
        if (Ready(ctx, c.Player, out var e) is { } bad) return CommandResult.Reject(bad);
        // Both indices arrive as bytes (0–255). Bags have 24 slots and the worn row has 9, so
        // anything above those limits is rejected before it is used as an index.
        if (c.BagSlot >= 24) return CommandResult.Reject("inventory.foreign-slot");
        if (c.Slot >= 9) return CommandResult.Reject("gear.wrong-slot");
        if (Busy(ctx, e)) return CommandResult.Reject("gear.busy");
        var stack = _bags.Value.At(e, c.BagSlot);
        if (stack.IsEmpty) return CommandResult.Reject("inventory.empty-slot");
        // By the compiled id, not a pack string: a mod def in this slot is fine, its id is its own.
        var def = _t.Def(stack.Def);
        if (def is null) return CommandResult.Reject("inventory.unknown-item");
        // Only a unique def whose own Slot equals the requested slot can be worn there. A
        // stackable item or a mismatched slot gets the same wrong-slot rejection.
        return def.IsUnique && def.Slot == (ItemSlot)c.Slot ? CommandResult.Accept : CommandResult.Reject("gear.wrong-slot");
    }

    private void ExecuteEquip(CommandContext ctx, EquipCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        var stack = _bags.Value.At(e, c.BagSlot);
        var i = _t.Ensure(e);
        ref var slot = ref _t.Row(i)[c.Slot];
        // The bag exchange gets the old worn stack only when it is unique; otherwise it gets
        // ItemStack.Empty.
        var displaced = slot.IsUnique ? slot : ItemStack.Empty;
        // The worn slot changes here, while the bag side changes only in the issued
        // ExchangeBagItemCommand. The two steps go together as one move.
        slot = stack;
        ctx.Issue(new ExchangeBagItemCommand(e, c.BagSlot, stack.Def, stack.ItemId, displaced));
        // Totals are taken after the slot is written, so the message prices the new gear.
        ctx.Send(e, new GearChangedMessage(_t.Totals(i)));
    }

    /// <summary>Walk-away (devil F1): play9 hands the verb <c>ReadonlySpan.Empty</c> off the wire, and an
    /// unguarded <c>Span[255]</c> threw inside an external caller's frame.</summary>
    private CommandResult ValidateUnequip(CommandReadContext ctx, UnequipCommand c)
    {
        if (Ready(ctx, c.Player, out var e) is { } bad) return CommandResult.Reject(bad);
        if (c.BagSlot >= 24) return CommandResult.Reject("inventory.foreign-slot");
        if (c.Slot >= 9) return CommandResult.Reject("gear.wrong-slot");
        if (Busy(ctx, e)) return CommandResult.Reject("gear.busy");
        // The bag slot is free and the worn one holds something: the follow-up moves it into the slot the
        // client read as empty. The client re-tries once the Data message lands.
        if (_t.WornAt(e, (ItemSlot)c.Slot).IsEmpty) return CommandResult.Reject("inventory.empty-slot");
        return _bags.Value.At(e, c.BagSlot).IsEmpty ? CommandResult.Accept : CommandResult.Reject("inventory.slot-taken");
    }

    private void ExecuteUnequip(CommandContext ctx, UnequipCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        var i = _t.Ensure(e);
        var taken = _t.Row(i)[c.Slot];
        // The worn slot is cleared first, then the exchange carries def 0 and item id 0 as the
        // bag's outgoing side and the taken stack as the incoming one.
        _t.Row(i)[c.Slot] = ItemStack.Empty;
        ctx.Issue(new ExchangeBagItemCommand(e, c.BagSlot, 0, 0, taken));
        ctx.Send(e, new GearChangedMessage(_t.Totals(i)));
    }

    private CommandResult ValidateSetSocket(CommandReadContext ctx, SetSocketCommand c)
    {
        // Preview skips the liveness gate, and an unguarded Span[index] from an already-issued command
        // would throw inside Tick: the shape devil F1 named at play9's boundary, here in the sim.
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity)) return CommandResult.Reject("body.no-entity");
        // By the worn stack's def: a customized weapon under a live Worn row prices its own runes.
        var stack = _t.WornAt(c.Entity, c.Slot);
        if (stack.IsEmpty || _t.Def(stack.Def) is not { } def) return CommandResult.Reject("inventory.empty-slot");
        // Capped at three sockets as well, so the byte on the wire names at most three sockets.
        return c.Socket < def.RuneSlots && c.Socket < 3
            ? CommandResult.Accept : CommandResult.Reject("rune.socket");
    }

    private void ExecuteSetSocket(CommandContext ctx, SetSocketCommand c)
    {
        var i = _t.Ensure(c.Entity);
        ref var stack = ref _t.Row(i)[(byte)c.Slot];
        stack = stack.WithRune(c.Socket, c.Rune);
        // No GearChanged: its sole consumer reapplies the display tint, which a socket does not touch,
        // and the DelayedMessage the model carries is the record that orders this for replay (RECKONINGS
        // §12 +5 entry 2).
    }

    /// <summary>Sets the gear tier cap (r133 claim) and re-tells every live body its totals (psn135).</summary>
    private void ExecuteGearTierCap(CommandContext ctx, SetGearTierCapCommand c)
    {
        _t.GearTierCap = c.Tier;
        // Every setup before this priced its gear under the old clamp; re-tell those bodies so the Data
        // messages carry the clamped totals.
        for (var i = 0; i < _t.Slots; i++)
        {
            // Gen 0 marks a row never taken, and dead bodies are skipped. Only live rows get the
            // re-priced totals.
            var entity = new EntityId((uint)i, _t.Gen[i]);
            if (_t.Gen[i] != 0 && ctx.Entities.IsAlive(entity)) ctx.Send(entity, new GearChangedMessage(_t.Totals(i)));
        }
    }

    /// <summary>Takes each live body's loadout section (section 5) from the character records and
    /// rewrites its row, stamped with the current tick.</summary>
    private static void Import(SystemContext ctx)
    {
        var table = ctx.Write<LoadoutTable>();
        foreach (var envelope in ctx.Messages<CharacterSectionMessage>())
        {
            // Only section 5 of the character record carries the loadout. This module's own save
            // data goes in section 6 (SaveSection at Build).
            if (envelope.Payload.Section != 5 || !ctx.Entities.IsAlive(envelope.Entity)) continue;
            var i = table.Ensure(envelope.Entity);
            table.Import(i, envelope.Payload.Version, envelope.Payload.Bytes, envelope.Payload.RecordTick, ctx.Tick);
            // On an accepted zero too (psn135).
            ctx.Send(envelope.Entity, new GearChangedMessage(table.Totals(i)));
        }
    }

    /// <summary>The party cap (E3-RUN-4): the company's height hands every hero in it the highest tier
    /// their levels buy, so a higher teammate lifts a low one's rig. 0 is the not-in-a-party sentinel.
    /// "transient": decoy 8081 ran the logout claim's restart and dropped this Setup on the floor, four
    /// ticks before the re-joined body's first Sync landed a level — the wearer priced at 6 against a
    /// party of 3, with no record to heal it (psn136). The driver re-states every company each tick
    /// (Main's Locomotion), so a message lost across a restart returns before the pay runs.</summary>
    private static void PartyCaps(SystemContext ctx)
    {
        var table = ctx.Write<LoadoutTable>();
        foreach (var envelope in ctx.Messages<PartySyncMessage>())
        {
            var entity = envelope.Entity;
            var i = (int)entity.Index;
            var level = envelope.Payload.Level;
            // A stale generation, or an index with no row, is skipped, so a message for a body
            // that has since been replaced does not touch the new occupant.
            if (!table.Has(i, entity.Generation)) continue;
            // Level 0 maps to cap 0, the not-in-a-party sentinel, and never goes through TierFor.
            var next = level == 0 ? 0 : GearTierRules.TierFor(level);
            // An unchanged cap sends nothing, so a driver that re-states every company each tick
            // costs no messages while levels hold still.
            if (table.PartyCap[i] == next) continue;
            table.PartyCap[i] = next;
            // A re-tell only when the cap moved the totals; the listener's rebuild repricing a sextuple
            // per tick was the volume hazard t315's query policy was measured against (360 → 7200).
            ctx.Send(entity, new GearChangedMessage(table.Totals(i)));
        }
    }

    /// <summary>A risen body (r132) starts with no swap in flight.</summary>
    private static void Rise(SystemContext ctx)
    {
        var table = ctx.Write<LoadoutTable>();
        var rises = ctx.Messages<RespawnedMessage>();
        for (var k = 0; k < rises.Count; k++)
        {
            var entity = rises[k].Entity;
            var i = (int)entity.Index;
            if (!table.Has(i, entity.Generation)) continue;
            // This must be the same sentinel Busy checks for, or a risen body would stay busy.
            table.SwapReadyAt[i] = long.MinValue / 4;
        }
    }

    // The wear claim names the worn stack by slot, def hash and id.
    private void BuildDurability(IModuleBuilder b)
    {
        b.Command<SetWornWearCommand>("hg.gear.wear", ValidateWear, ExecuteWear,
            static (w, c) =>
            {
                w.WriteEntity(c.Entity);
                // Validate rejects a slot past the row with "gear.wrong-slot".
                w.WriteByte((byte)c.Slot);
                w.WriteUInt32(c.ExpectDef);
                w.WriteInt64(c.ExpectItemId);
                w.WriteUInt16(c.Wear);
            },
            static (ref SimReader r) => new SetWornWearCommand(
                r.ReadEntity(), r.ReadByte(), r.ReadUInt32(), r.ReadInt64(), r.ReadUInt16()));

        b.System("wear", Phase.Craft, Wear).Writes<LoadoutTable>()
            .Before("bodies/integrate");
    }

    /// <summary>Refund gate (psn118 C, psn120): identity first, a bit only where W3 priced it, one kind of
    /// durability.</summary>
    private CommandResult ValidateWear(CommandReadContext ctx, SetWornWearCommand c)
    {
        // By the worn stack's def: a customized weapon under a live Worn row takes the weapon wear path.
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity)) return CommandResult.Reject("body.no-entity");
        if (c.Slot >= 9) return CommandResult.Reject("gear.wrong-slot");
        var stack = _t.WornAt(c.Entity, (ItemSlot)c.Slot);
        // The def and item id must both match the worn stack. A wear claim made before the slot
        // changed hands is rejected as stale rather than applied to the new item.
        if (stack.IsEmpty || stack.Def != c.ExpectDef || stack.ItemId != c.ExpectItemId)
            return CommandResult.Reject("inventory.stale-item");
        if (!stack.IsUnique || _t.Def(stack.Def) is not { MaxDurability: > 0 } def)
            return CommandResult.Reject("repair.no-durability");
        // Wear may be anything from 0 up to the stack's maximum durability, inclusive.
        return c.Wear <= stack.MaxDurability(def) ? CommandResult.Accept : CommandResult.Reject("wallet.bad-amount");
    }

    private void ExecuteWear(CommandContext ctx, SetWornWearCommand c)
    {
        var i = _t.Ensure(c.Entity);
        ref var stack = ref _t.Row(i)[c.Slot];
        stack = stack with { Wear = c.Wear };
        ctx.Send(c.Entity, new GearChangedMessage(_t.Totals(i)));
    }

    private static void Wear(SystemContext ctx)
    {
        var table = ctx.Write<LoadoutTable>();
        var envelopes = ctx.Messages<WearMessage>();
        for (var k = 0; k < envelopes.Count; k++)
        {
            var entity = envelopes[k].Entity;
            var i = (int)entity.Index;
            if (!table.Has(i, entity.Generation)) continue;
            var row = table.Row(i);
            var any = false;
            for (var s = 0; s < 9; s++)
            {
                if (!WearSlots.Has(envelopes[k].Payload.Slots, s) || !row[s].IsUnique
                    || table.Def(row[s].Def) is not { MaxDurability: > 0 } def) continue;
                // The new wear is clamped to the stack's maximum. For example, wear 90 plus 25
                // points against a maximum of 100 gives a sum of 115, stored as 100. The clamp
                // happens before the cast, so the ushort holds at most the maximum.
                var sum = row[s].Wear + envelopes[k].Payload.Points;
                var max = row[s].MaxDurability(def);
                var worn = (ushort)(sum < max ? sum : max);
                // A slot already at its clamped value does not set any, so a body whose gear is
                // all at its maximum gets no re-tell.
                if (worn == row[s].Wear) continue;
                row[s] = row[s] with { Wear = worn };
                any = true;
            }
            if (any) ctx.Send(entity, new GearChangedMessage(table.Totals(i)));
        }
    }

    private void Write(SimWriter w) => _t.Write(w);

    private void Read(ref SimReader r, int version) => _t.Read(ref r, version);
}
