using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Buy/sell a commodity with other people through a market NPC. There is one order book per
/// market and one order id space for all of them, and the books are a save section of the host.
/// Matched trades land in each customer's box, which the customer collects at the stall.</summary>
internal sealed class MarketModule : IModule
{
    public const string Id = "market";

    private readonly MarketTable _t = new();

    public ModuleManifest Manifest { get; } =
        new(Id, 1, ["bodies", "combat", "inventory", "npcs", "tuning", "vendors", "wallet"]);

    internal static void CheckDefs(DefDb defs)
    {
        HgContent.CheckType<MarketDef>(defs, Id, Id, d => d.Hash);
        // Ordinal comparison keeps the market-name check independent of culture.
        var markets = new System.Collections.Generic.SortedSet<string>(System.StringComparer.Ordinal);
        foreach (var m in defs.All<MarketDef>(Id)) markets.Add(m.Id);
        // Every NPC that names a market must point at a defined one. Otherwise content loading
        // fails.
        foreach (var n in defs.All<NpcDef>("npcs"))
            if (n.Market is { } name && !markets.Contains(name))
                throw new SimFormatException($"content: npc '{n.Id}' names unknown market '{name}'");
    }

    public void Build(IModuleBuilder b)
    {
        b.DefType<MarketDef>(Id, MarketDef.Parse);
        _t.SetDefs(b.Defs);
        b.Table(_t);
        b.View<IMarketView, MarketTable>(_t);
        b.Command("hg.market-open", ValidateOpen, ExecuteOpen, static (w, c) => w.WriteEntity(c.Npc), (ref SimReader r) => new MarketOpenCommand(r.ReadEntity()));
        b.Command("hg.market-close", ValidateClose, ExecuteClose, static (w, c) => { }, static (ref SimReader _) => new MarketCloseCommand());
        b.Command("hg.market-place", ValidatePlace, ExecutePlace, static (w, c) =>
        {
            w.WriteEntity(c.Npc); w.WriteInt64(c.Owner); w.WriteByte((byte)c.Side);
            w.WriteUInt32(c.Item); w.WriteInt64(c.Price); w.WriteInt32(c.Qty);
        }, (ref SimReader r) => new MarketPlaceCommand(r.ReadEntity(), r.ReadInt64(), (MarketSide)r.ReadByte(),
            r.ReadUInt32(), r.ReadInt64(), r.ReadInt32()));
        b.Command("hg.market-cancel", ValidateCancel, ExecuteCancel, static (w, c) =>
        {
            w.WriteEntity(c.Npc); w.WriteInt64(c.Owner); w.WriteInt64(c.OrderId);
        }, (ref SimReader r) => new MarketCancelCommand(r.ReadEntity(), r.ReadInt64(), r.ReadInt64()));
        b.Command("hg.market-collect", ValidateCollect, ExecuteCollect, static (w, c) =>
        {
            w.WriteEntity(c.Npc); w.WriteInt64(c.Owner); w.WriteByte(c.Line);
        }, (ref SimReader r) => new MarketCollectCommand(r.ReadEntity(), r.ReadInt64(), r.ReadByte()));
        b.Command("hg.market-load", ValidateLoad, ExecuteLoad,
            static (w, c) => w.WriteBytes(c.Data), (ref SimReader r) => new LoadMarketCommand(r.ReadBytes().ToArray()));

        // After the host's body sync (`combat/import-character`, whose output a join lands in): the
        // walk-away check reads the placed bodies, not last tick's.
        b.System("update", Phase.BeforePrepare, Update)
            .Reads<IBodyView>().Reads<IHealthView>().Writes<MarketTable>().After("combat/import-character");
        b.System("match", Phase.SimulationPost, Match).Writes<MarketTable>();
        b.System("publish", Phase.Publish, Publish).Writes<MarketTable>();
        b.SaveSection(1, _t.Write, _t.Read);
    }

    /// <summary>Column of the market this NPC keeps (stored +1 in <see cref="MarketTable.OpenMarketCol"/>),
    /// or -1 for a non-market.</summary>
    private int MarketOf(INpcView npcs, EntityId npc)
    {
        var d = npcs.NpcAt((int)npc.Index, npc.Generation);
        return d?.Market is { } m ? _t.IndexOf(ContentId.Hash(m)) : -1;
    }

    private CommandResult ValidateOpen(CommandReadContext ctx, MarketOpenCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        if (MarketOf(ctx.View<INpcView>(), c.Npc) < 0) return CommandResult.Reject("market.not-market");
        // The player must be standing at the stall.
        if (BodyRange.DistSq(bodies, (int)me.Index, (int)c.Npc.Index) > 4000 * 4000L)
            return CommandResult.Reject("market.out-of-range");
        if (ctx.View<IHealthView>().IsDown((int)me.Index, ctx.Tick))
            return CommandResult.Reject("npc.busy");
        return CommandResult.Accept;
    }

    private void ExecuteOpen(CommandContext ctx, MarketOpenCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int row = _t.Ensure(me, c.Player);
        // Switching to another stall closes the old box first, so a row never points at two
        // markets.
        if (_t.OpenMarketCol[row] != 0 && _t.OpenNpc[row] != c.Npc) _t.Close(row); // no stale second box
        int m = MarketOf(ctx.View<INpcView>(), c.Npc);
        _t.OpenNpc[row] = c.Npc;
        // The value is stored +1 so that 0 means no box is open.
        _t.OpenMarketCol[row] = m + 1;
        _t.Journal.Add(new MarketOpenedEvent(c.Player, c.Npc, _t.Defs[m].Hash));
    }

    private static CommandResult ValidateClose(CommandReadContext ctx, MarketCloseCommand c) =>
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out _) ? CommandResult.Accept : CommandResult.Reject("body.not-joined");

    private void ExecuteClose(CommandContext ctx, MarketCloseCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int row = (int)me.Index;
        if (_t.Has(row, me.Generation) && _t.OpenMarketCol[row] != 0) _t.Close(row);
    }

    /// <summary>The dealings-command checks shared by place / cancel / collect: this mutation is for the
    /// box this player has open, and the switches allow it.</summary>
    private string? Customer(CommandReadContext ctx, int player, EntityId npc, long owner, out EntityId me, out int m)
    {
        m = -1;
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out me)) return "body.not-joined";
        int row = (int)me.Index;
        if (!_t.Has(row, me.Generation) || _t.OpenMarketCol[row] == 0 || _t.OpenNpc[row] != npc)
            return "market.not-open"; // dealings need the box open at this stall
        m = _t.OpenMarketCol[row] - 1;
        // Owner 0 is refused. The market switch can turn off all dealings.
        return owner == 0 ? "market.no-owner" : ctx.View<IVendorView>().SwitchedOff(EconomySwitch.Market) ? "vendor.switched-off" : null;
    }

    /// <summary>Empty slots, other items, uniques and bound gear never sell.</summary>
    private static bool Sellable(ItemStack s, uint item) =>
        !s.IsEmpty && s.Def == item && !s.IsUnique && (s.Flags & ItemStates.Bound) == 0;

    private CommandResult ValidatePlace(CommandReadContext ctx, MarketPlaceCommand c)
    {
        var bad = Customer(ctx, c.Player, c.Npc, c.Owner, out var me, out var m);
        if (bad != null) return CommandResult.Reject(bad);

        var inv = ctx.View<IInventoryView>();
        // Commodities only: uniques and keys never trade.
        var def = inv.Def(c.Item);
        if (def == null || def.IsUnique || def.Kind == ItemKind.Key) return CommandResult.Reject("market.not-commodity");
        // Any byte outside the two known sides is refused here, because the command decodes the
        // side from a raw byte.
        if (c.Side != MarketSide.Buy && c.Side != MarketSide.Sell) return CommandResult.Reject("market.bad-qty");
        if (c.Price is < 1 or > 10_000_000) return CommandResult.Reject("market.bad-price");
        if (c.Qty is < 1 or > 9999) return CommandResult.Reject("market.bad-qty");

        var book = _t.Books[m];
        // Per-book, per-owner and box-line caps are all checked before any coins move.
        if (book.Orders.Count >= 4096) return CommandResult.Reject("market.book-full");
        if (book.OpenOrdersOf(c.Owner) >= 20)
            return CommandResult.Reject("market.too-many-orders");
        if ((book.Box(c.Owner)?.Lines.Count ?? 0) >= 32) return CommandResult.Reject("market.box-full");
        // No order of a customer may cross one of their own on the same item.
        foreach (var o in book.Orders)
            if (o.Owner == c.Owner && o.Item == c.Item && o.Side != c.Side &&
                (c.Side == MarketSide.Buy ? c.Price >= o.Price : c.Price <= o.Price))
                return CommandResult.Reject("market.self-cross");

        // At most 10,000,000 * 9,999, so the product fits in a long.
        long value = c.Price * c.Qty, fee = _t.Defs[m].Fee(value);
        // Money up front, through the kernel's reasoned ledgers: the fee on both sides; the
        // BUYER additionally bails the whole value (coins + fee).
        long up = fee + (c.Side == MarketSide.Buy ? value : 0);
        if (up > 0)
        {
            // One check of fee plus escrow together makes sure the wallet covers both. Execute
            // then takes them as two separate debits with different reasons.
            var r = ctx.Check(new CoinsTakeCommand(me, up, CoinReason.MarketEscrow, c.Item));
            if (!r.Ok) return r;
        }

        if (c.Side == MarketSide.Buy) return CommandResult.Accept;
        // A seller's items are held (not sold): the whole offer must be in the bag up front.
        int have = 0;
        // This scans the 24 bag slots and stops as soon as enough sellable units are counted.
        for (int i = 0; i < 24 && have < c.Qty; i++)
        {
            var s = inv.At(me, i);
            if (Sellable(s, c.Item)) have += s.Count;
        }
        return have >= c.Qty ? CommandResult.Accept : CommandResult.Reject("market.not-enough-items");
    }

    private void ExecutePlace(CommandContext ctx, MarketPlaceCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        // Execution relies on the validate step: the box is open here, so the column is at least
        // 1.
        int m = _t.OpenMarketCol[(int)me.Index] - 1;
        var def = _t.Defs[m];
        long value = c.Price * c.Qty;

        long fee = def.Fee(value);
        if (fee > 0) ctx.Issue(new CoinsTakeCommand(me, fee, CoinReason.MarketFee, c.Item));
        if (c.Side == MarketSide.Buy)
            ctx.Issue(new CoinsTakeCommand(me, value, CoinReason.MarketEscrow, c.Item));
        else
        {
            // The held goods: bailed out of the bag now; quantity-stacked, greedy.
            var inv = ctx.View<IInventoryView>();
            int left = c.Qty;
            // This takes from the lowest slots first, as many as each stack gives. It repeats the
            // count in validate so it finds the same units.
            for (int i = 0; i < 24 && left > 0; i++)
            {
                var s = inv.At(me, i);
                if (!Sellable(s, c.Item)) continue;
                int take = IntMath.Min(left, s.Count);
                ctx.Issue(new TakeBagItemCommand(me, (byte)i, s.Def, s.ItemId, (ushort)take, ItemSource.Market));
                left -= take;
            }
        }
        // There is one id counter for all books, so an id is unique across markets.
        long id = _t.NextOrderId++;
        var book = _t.Books[m];
        book.Orders.Add(new MarketOrder(id, c.Side, c.Item, c.Price, c.Qty, 0, c.Owner,
            ctx.Tick, ctx.Tick + def.ExpiryTicks));
        // Marking the book dirty makes this tick's "match" system look at the new order.
        book.Dirty = true;
        _t.Journal.Add(new MarketOrderPlacedEvent(def.Hash, id, c.Owner, c.Side, c.Item, c.Price, c.Qty, fee));
        _t.Journal.Add(new MarketBookChangedEvent(def.Hash, c.Item));
        _t.Journal.Add(new MarketOwnerChangedEvent(def.Hash, c.Owner));
    }

    private CommandResult ValidateCancel(CommandReadContext ctx, MarketCancelCommand c)
    {
        var bad = Customer(ctx, c.Player, c.Npc, c.Owner, out _, out var m);
        if (bad != null) return CommandResult.Reject(bad);
        var book = _t.Books[m];
        int k = book.OrderIndex(c.OrderId);
        return k < 0 || book.Orders[k].Owner != c.Owner ? CommandResult.Reject("market.no-order") : CommandResult.Accept;
    }

    private void ExecuteCancel(CommandContext ctx, MarketCancelCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int m = _t.OpenMarketCol[(int)me.Index] - 1;
        var book = _t.Books[m];
        CloseOrder(_t, m, book.OrderIndex(c.OrderId), MarketClose.Cancelled);
    }

    /// <summary>Remove one open order and park its unsold remainder in its owner's box (a sell's goods,
    /// a buy's escrowed coins). Deterministic; journals both events. Shared by cancel and expiry.</summary>
    private static void CloseOrder(MarketTable t, int m, int k, MarketClose reason)
    {
        var book = t.Books[m];
        var o = book.Orders[k];
        book.Orders.RemoveAt(k);
        int items = 0;
        long coins = 0;
        // A fully filled order leaves nothing to park, and no box is created for it.
        if (o.Left > 0)
        {
            var box = book.EnsureBox(o.Owner);
            if (o.Side == MarketSide.Sell) box.AddItems(o.Item, items = o.Left);
            else box.Coins += coins = o.Price * o.Left;
        }
        uint def = t.Defs[m].Hash;
        t.Journal.Add(new MarketOrderClosedEvent(def, o.OrderId, o.Owner, reason, o.Item, items, coins));
        t.Journal.Add(new MarketBookChangedEvent(def, o.Item));
        t.Journal.Add(new MarketOwnerChangedEvent(def, o.Owner));
    }

    private CommandResult ValidateCollect(CommandReadContext ctx, MarketCollectCommand c)
    {
        var bad = Customer(ctx, c.Player, c.Npc, c.Owner, out var me, out var m);
        if (bad != null) return CommandResult.Reject(bad);
        var box = _t.Books[m].Box(c.Owner);
        if (box == null) return CommandResult.Reject("market.box-empty");
        if (c.Line == 255)
        {
            // Coins move only up to the 1,000,000,000 wallet cap. For a wallet at 999,999,000 and
            // a box of 5,000, 1,000 move and 4,000 stay.
            long part = IntMath.Min(box.Coins, 1_000_000_000L - ctx.View<IWalletView>().Coins(me));
            if (box.Coins == 0) return CommandResult.Reject("market.box-empty");
            return part > 0 ? CommandResult.Accept : CommandResult.Reject("wallet.over-cap");
        }
        if (c.Line >= box.Lines.Count) return CommandResult.Reject("market.box-empty");
        var line = box.Lines[c.Line];
        var def = ctx.View<IInventoryView>().Def(line.Item);
        if (def == null) return CommandResult.Reject("inventory.unknown-item"); // def set changed since the box was filled
        // One stack per line: a line wider than the def's cap (only a def set that lowered the cap
        // could strand one) hands over what fits and keeps the rest in the box.
        return ctx.Check(new GrantItemCommand(me, line.Item, (ushort)IntMath.Min(line.Count, def.StackMax),
            ItemSource.Market, _t.Defs[m].Hash));
    }

    private void ExecuteCollect(CommandContext ctx, MarketCollectCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int m = _t.OpenMarketCol[(int)me.Index] - 1;
        var book = _t.Books[m];
        var box = book.Box(c.Owner)!;
        if (c.Line == 255)
        {
            long part = IntMath.Min(box.Coins, 1_000_000_000L - ctx.View<IWalletView>().Coins(me));
            box.Coins -= part;
            ctx.Issue(new CoinsAddCommand(me, part, CoinReason.MarketCollect, 0));
        }
        else
        {
            var line = box.Lines[c.Line];
            int part = IntMath.Min(line.Count, ctx.View<IInventoryView>().Def(line.Item)!.StackMax);
            // Removing a line shifts every later line index down by one.
            if (part == line.Count) box.Lines.RemoveAt(c.Line);
            else box.Lines[c.Line] = line with { Count = line.Count - part };  // a part of a stack: the rest stays, in order
            ctx.Issue(new GrantItemCommand(me, line.Item, (ushort)part, ItemSource.Market, _t.Defs[m].Hash));
        }
        // The box is dropped once it holds no coins and no lines.
        book.DropIfEmpty(c.Owner);
        _t.Journal.Add(new MarketOwnerChangedEvent(_t.Defs[m].Hash, c.Owner));
    }

    // ---------------- load (host; the host save section) ----------------

    /// <summary>A resumed host save replaces the books from a byte blob instead of re-issuing
    /// placements — a replay would re-pull bail coins that were already debited when the order was
    /// placed and would mint fresh order ids. Host only; a blob of another version or one that does
    /// not read whole is refused.</summary>
    private CommandResult ValidateLoad(CommandReadContext ctx, LoadMarketCommand c)
    {
        // Only player 0 may send this.
        if (c.Player != 0) return CommandResult.Reject("market.host-only");
        // Only books without orders are replaced.
        if (_t.AnyOrders()) return CommandResult.Reject("market.bad-save");
        try
        {
            var r = new SimReader(c.Data);
            if (r.ReadInt32() != 1) return CommandResult.Reject("market.bad-save");
            // This is a trial read only. The result is thrown away and execute parses the blob
            // again.
            _t.ReadBooks(ref r, ctx.Tick);
            // Trailing bytes count as a bad blob.
            return r.Remaining == 0 ? CommandResult.Accept : CommandResult.Reject("market.bad-save");
        }
        catch (SimFormatException) { return CommandResult.Reject("market.bad-save"); }
    }

    private void ExecuteLoad(CommandContext ctx, LoadMarketCommand c)
    {
        var r = new SimReader(c.Data);
        r.ReadInt32(); // version, validated
        (_t.NextOrderId, _t.Books) = _t.ReadBooks(ref r, ctx.Tick);
        // Loaded books may hold crossing orders, so all of them are queued for matching.
        for (int i = 0; i < _t.Books.Length; i++) _t.Books[i].Dirty = true; // matched by the next tick's "match"
    }

    // ---------------- systems ----------------

    private static void Update(SystemContext ctx)
    {
        var t = ctx.Write<MarketTable>();
        var bodies = ctx.Read<IBodyView>();
        var health = ctx.Read<IHealthView>();
        for (int row = 0; row < t.Slots; row++)
        {
            // Generation 0 marks an unused row.
            if (t.Gen[row] == 0) continue;
            // A dead body, or a generation miss (a new tenant), drops the row.
            if (!ctx.Entities.IsAlive(new EntityId((uint)row, t.Gen[row]))) { t.Remove(row); continue; }
            if (t.OpenMarketCol[row] == 0) continue;
            // The walk-away interval: a player who has left the stall's reach closes the box.
            if (NpcReach.Left(ctx.Entities, bodies, health, row, t.OpenNpc[row], ctx.Tick, 6000))
                t.Close(row);
        }
    }

    /// <summary>
    /// Price comes first: a higher price ranks better for buys and a lower one for sells. Ties go
    /// to the earlier tick, then the smaller id, so the order is always total.
    /// </summary>
    private static bool Better(in MarketOrder a, in MarketOrder b)
    {
        if (a.Price != b.Price) return a.Side == MarketSide.Buy ? a.Price > b.Price : a.Price < b.Price;
        if (a.PlacedTick != b.PlacedTick) return a.PlacedTick < b.PlacedTick;
        return a.OrderId < b.OrderId;
    }

    private static void Match(SystemContext ctx)
    {
        var t = ctx.Write<MarketTable>();
        // Expiry only runs on every 50th tick. An order can therefore stay open up to 49 ticks
        // past its ExpiresTick.
        bool expireNow = ctx.Tick % 50 == 0;
        for (int m = 0; m < t.Books.Length; m++)
        {
            var book = t.Books[m];
            if (expireNow)
                for (int i = book.Orders.Count - 1; i >= 0; i--)
                    if (book.Orders[i].ExpiresTick <= ctx.Tick)
                        CloseOrder(t, m, i, MarketClose.Expired);
            // Expiry above runs even for books that are not dirty. Only matching is skipped.
            if (!book.Dirty) continue; // an idle book has nothing new to match
            book.Dirty = false;
            // Ascending item order pins the event order.
            var items = new System.Collections.Generic.SortedSet<uint>();
            foreach (var o in book.Orders) items.Add(o.Item);
            foreach (var item in items) MatchItem(t, m, item);
        }
    }

    /// <summary>Match one item within one book until the best buy stops crossing the best sell; the
    /// older of the two orders sets the price.</summary>
    private static void MatchItem(MarketTable t, int m, uint item)
    {
        var book = t.Books[m];
        var def = t.Defs[m];
        while (true)
        {
            int b = -1, s = -1;
            for (int i = 0; i < book.Orders.Count; i++)
            {
                var o = book.Orders[i];
                if (o.Item != item) continue;
                if (o.Side == MarketSide.Buy) { if (b < 0 || Better(o, book.Orders[b])) b = i; }
                else if (s < 0 || Better(o, book.Orders[s])) s = i;
            }
            // Matching stops as soon as one side has no orders for this item.
            if (b < 0 || s < 0) return;
            var bo = book.Orders[b];
            var so = book.Orders[s];
            // An equal price still crosses. Only a best buy strictly below the best sell stops
            // matching.
            if (bo.Price < so.Price) return;
            // Order ids only grow, so the smaller id is the older order, and its price is used.
            // With a sell at 100 (id 3) and a buy at 120 (id 9), the trade runs at 100. With a buy
            // at 120 (id 5) and a sell at 100 (id 9), it runs at 120.
            long price = bo.OrderId < so.OrderId ? bo.Price : so.Price; // the older order sets the price
            int qty = IntMath.Min(bo.Left, so.Left);
            // The tax comes only out of the seller's proceeds. The buyer's escrow already covers
            // the full value.
            long value = price * qty, tax = def.Tax(value);
            // The buyer escrowed bo.Price per unit when placing, so the gap to the trade price is
            // returned. In the first example above, 7 units give a refund of (120 - 100) * 7 =
            // 140.
            long buyerRefund = (bo.Price - price) * qty;
            // Proceeds to the seller's box; the buyer's goods AND price difference to theirs (both
            // exact, so nothing strands until collection — only collection can hit the over-cap rule).
            var boxB = book.EnsureBox(bo.Owner);
            boxB.AddItems(item, qty);
            boxB.Coins += buyerRefund;
            book.EnsureBox(so.Owner).Coins += value - tax;
            book.Orders[b] = bo with { Filled = bo.Filled + qty };
            book.Orders[s] = so with { Filled = so.Filled + qty };
            t.Journal.Add(new MarketFillEvent(def.Hash, item, bo.OrderId, so.OrderId, bo.Owner, so.Owner,
                qty, price, tax, buyerRefund));
            t.Journal.Add(new MarketBookChangedEvent(def.Hash, item));
            t.Journal.Add(new MarketOwnerChangedEvent(def.Hash, bo.Owner));
            t.Journal.Add(new MarketOwnerChangedEvent(def.Hash, so.Owner));
            // Removing at the higher index first keeps the lower index valid. Both orders can be
            // filled by the same trade.
            int hi = IntMath.Max(b, s), lo = IntMath.Min(b, s); // remove the later index first
            if (book.Orders[hi].Left == 0) CloseOrder(t, m, hi, MarketClose.Filled);
            if (book.Orders[lo].Left == 0) CloseOrder(t, m, lo, MarketClose.Filled);
        }
    }

    private static void Publish(SystemContext ctx)
    {
        var t = ctx.Write<MarketTable>();
        // The journal is drained every tick, so events are published once and never build up.
        for (int i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
        t.Journal.Clear();
    }
}
