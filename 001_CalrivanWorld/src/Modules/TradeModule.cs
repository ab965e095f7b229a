using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed class TradeModule : IModule
{
    public const string Id = "trade";

    public ModuleManifest Manifest { get; } =
        new(Id, 1, ["bodies", "combat", "inventory", "tuning", "wallet"]);

    readonly TradeTable _t = new();

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<ITradeView, TradeTable>(_t);

        b.Command("hg.trade-request", ValidateRequest, ExecuteRequest,
            static (w, c) => w.WriteEntity(c.To),
            static (ref SimReader r) => new TradeRequestCommand(r.ReadEntity()));

        b.Command("hg.trade-answer", ValidateAnswer, ExecuteAnswer,
            static (w, c) => { w.WriteEntity(c.From); w.WriteBool(c.Accept); },
            static (ref SimReader r) => new TradeAnswerCommand(r.ReadEntity(), r.ReadBool()));

        b.Command("hg.trade-offer", ValidateOffer, ExecuteOffer,
            static (w, c) => { w.WriteInt64(c.Coins); InventoryModule.WriteLines(w, c.Lines ?? []); },
            static (ref SimReader r) => new TradeOfferCommand(r.ReadInt64(), InventoryModule.ReadLines(ref r)));

        b.Command("hg.trade-confirm", ValidateConfirm, ExecuteConfirm,
            static (w, c) => w.WriteUInt16(c.Revision),
            static (ref SimReader r) => new TradeConfirmCommand(r.ReadUInt16()));

        b.Command("hg.trade-cancel", ValidateCancel, ExecuteCancel,
            static (w, _) => { },
            static (ref SimReader _) => new TradeCancelCommand());

        b.Command("hg.trade-limit", ValidateLimit, ExecuteLimit,
            static (w, c) => { w.WriteEntity(c.Character); w.WriteBool(c.Limited); },
            static (ref SimReader r) => new SetTradeLimitCommand(r.ReadEntity(), r.ReadBool()));

        b.System("update", Phase.Simulate, Update)
         .Reads<IBodyView>().Reads<IHealthView>().Writes<TradeTable>()
         .After("combat/import-character");
        b.System("publish", Phase.Publish, Publish)
         .Writes<TradeTable>();

        b.SaveSection(1, w => _t.Write(w), (ref SimReader r, int v) => _t.Read(ref r, v));
    }

    /// <summary>
    /// Checking that the slot still holds this exact entity rejects stale ids whose slot was
    /// reused.
    /// </summary>
    static bool IsOtherPlayer(CommandReadContext ctx, IBodyView bodies, EntityId e, EntityId me) =>
        !e.IsNone && e != me && ctx.IsAlive(e) && (int)e.Index < bodies.SlotCount &&
        bodies.EntityAt((int)e.Index) == e && bodies.Kind[(int)e.Index] == BodyKind.Player;

    static bool EitherDown(CommandReadContext ctx, EntityId a, EntityId b)
    {
        var health = ctx.View<IHealthView>();
        return health.IsDown((int)a.Index, ctx.Tick) || health.IsDown((int)b.Index, ctx.Tick);
    }

    // --- request ---

    CommandResult ValidateRequest(CommandReadContext ctx, TradeRequestCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        if (!IsOtherPlayer(ctx, bodies, c.To, me)) return CommandResult.Reject("trade.no-target");
        if (_t.Limited(me) || _t.Limited(c.To))
            return CommandResult.Reject("trade.new-account");
        if (EitherDown(ctx, me, c.To)) return CommandResult.Reject("trade.down");
        if (!BodyRange.Within(bodies, (int)me.Index, (int)c.To.Index, 5000))
            return CommandResult.Reject("trade.out-of-range");

        var mine = _t.Stage(me, out var mp);
        if (mine == TradeStage.Open || (mine == TradeStage.Asked && mp != c.To))
            return CommandResult.Reject("trade.busy");
        var theirs = _t.Stage(c.To, out var p);
        // The target must be free, or already asking or asked by this player but not yet trading.
        return theirs == TradeStage.None || (p == me && theirs != TradeStage.Open)
            ? CommandResult.Accept
            : CommandResult.Reject("trade.busy");
    }

    void ExecuteRequest(CommandContext ctx, TradeRequestCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var a = _t.Ensure(me);
        var b = _t.Ensure(c.To);
        // Validation lets Asked through only when the asker is c.To, so two crossed requests open
        // the trade instead of leaving two asks.
        if (_t.StageCol[a] == TradeStage.Asked)  // their ask, crossed: just accept
        {
            _t.Pair(a, b, TradeStage.Open);
            return;
        }
        // An ask to a different player is cancelled before the new one; repeating an ask to the
        // same player only renews its expiry.
        if (_t.StageCol[a] == TradeStage.Asking && _t.Partner[a] != c.To)
            _t.End(a, TradeEnd.Cancelled);
        _t.Pair(a, b, TradeStage.Asking, ctx.Tick + 1500);
    }

    // --- answer ---

    CommandResult ValidateAnswer(CommandReadContext ctx, TradeAnswerCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var me)) return CommandResult.Reject("body.not-joined");
        if (_t.Stage(me, out var partner) != TradeStage.Asked || partner != c.From)
            return CommandResult.Reject("trade.not-asked");
        if (!c.Accept) return CommandResult.Accept;  // declining needs none of this
        if (_t.Limited(me) || _t.Limited(c.From))
            return CommandResult.Reject("trade.new-account");
        if (EitherDown(ctx, me, c.From)) return CommandResult.Reject("trade.down");
        return BodyRange.Within(bodies, (int)me.Index, (int)c.From.Index, 5000)
            ? CommandResult.Accept
            : CommandResult.Reject("trade.out-of-range");
    }

    void ExecuteAnswer(CommandContext ctx, TradeAnswerCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int i = (int)me.Index;
        if (c.Accept) _t.Pair(i, (int)c.From.Index, TradeStage.Open);
        else _t.End(i, TradeEnd.Declined);
    }

    // --- offer placement ---

    string? Trader(CommandReadContext ctx, int player, out EntityId me, out EntityId partner)
    {
        partner = EntityId.None;
        return !ctx.View<IBodyView>().TryGetPlayer(player, out me)
            ? "body.not-joined"
            : _t.Stage(me, out partner) != TradeStage.Open
                ? "trade.not-open"
                : null;
    }

    CommandResult ValidateOffer(CommandReadContext ctx, TradeOfferCommand c)
    {
        if (Trader(ctx, c.Player, out var me, out _) is { } why) return CommandResult.Reject(why);
        if (c.Lines == null || c.Lines.Length > 8)
            return CommandResult.Reject("trade.bad-offer");
        // Offered coins are capped at 1,000,000,000, so the balance sums in CheckTransfer stay far
        // inside a long.
        if (c.Coins < 0 || c.Coins > 1_000_000_000L) return CommandResult.Reject("wallet.bad-amount");
        if (c.Coins > ctx.View<IWalletView>().Coins(me))
            return CommandResult.Reject("wallet.overdraw");

        var bag = ctx.View<IInventoryView>();
        for (int i = 0; i < c.Lines.Length; i++)
        {
            var l = c.Lines[i];
            if (l.Slot >= 24) return CommandResult.Reject("inventory.foreign-slot");
            for (int j = 0; j < i; j++)
                if (c.Lines[j].Slot == l.Slot) return CommandResult.Reject("trade.bad-offer");
            var s = bag.At(me, l.Slot);
            if (s.IsEmpty || s.Def != l.Def || s.ItemId != l.ItemId || l.Count < 1 || l.Count > s.Count)
                return CommandResult.Reject("inventory.stale-item");
            if (!Ports.TradeRules.Tradable(s, bag.Def(s.Def)))
                return CommandResult.Reject("trade.untradable");
        }
        return CommandResult.Accept;
    }

    void ExecuteOffer(CommandContext ctx, TradeOfferCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int i = (int)me.Index, other = (int)_t.Partner[i].Index;
        // Clearing first drops lines left over from a longer earlier offer.
        _t.ClearOffer(i);
        // The partner must confirm again after any change to this side's offer.
        _t.Ok[other] = false;  // a change resets the other's confirm
        _t.Coins[i] = c.Coins;
        // Each slot owns eight consecutive entries in Lines starting at i * 8, which is why an
        // offer may hold at most eight lines.
        c.Lines.CopyTo(_t.Lines.AsSpan(i * 8, 8));
        _t.LineCount[i] = c.Lines.Length;
        // Bump moves the revision that a confirm must quote, so a confirm sent before this change
        // is rejected.
        _t.Bump(i, other);
    }

    // --- confirm ---

    CommandResult ValidateConfirm(CommandReadContext ctx, TradeConfirmCommand c)
    {
        if (Trader(ctx, c.Player, out var me, out var other) is { } why)
            return CommandResult.Reject(why);
        // The client quotes the revision it saw; a mismatch means the offer changed after the
        // player looked at it.
        if (c.Revision != _t.Revision(me))
            return CommandResult.Reject("trade.changed");  // the stale-confirm guard
        if (_t.Limited(me) || _t.Limited(other))
            return CommandResult.Reject("trade.new-account");
        int i = (int)me.Index, j = (int)other.Index;
        if (_t.Coins[i] == 0 && _t.Coins[j] == 0 && _t.LineCount[i] == 0 && _t.LineCount[j] == 0)
            return CommandResult.Reject("trade.empty");

        return CheckTransfer(ctx, i, j);
    }

    CommandResult CheckTransfer(CommandReadContext ctx, int i, int j)
    {
        // dry run: coin balances and caps here, the item swap through its own rule
        var wallets = ctx.View<IWalletView>();
        var me = _t.EntityOf(i);
        var other = _t.EntityOf(j);
        long mine = _t.Coins[i], theirs = _t.Coins[j];
        long mineNow = wallets.Coins(me), theirsNow = wallets.Coins(other);
        // Balances are checked again here because wallets may have changed since the offers were
        // placed.
        if (mineNow < mine || theirsNow < theirs)
            return CommandResult.Reject("wallet.overdraw");
        // Checks each final balance, not the intermediate ones, because Complete debits before it
        // credits.
        if (mineNow - mine + theirs > 1_000_000_000L || theirsNow - theirs + mine > 1_000_000_000L)
            return CommandResult.Reject("wallet.over-cap");
        if (_t.LineCount[i] == 0 && _t.LineCount[j] == 0) return CommandResult.Accept;  // coins only

        // The item swap is checked through its own command without applying it.
        return ctx.Check(new TradeSwapCommand(me, other,
            _t.OfferOf(i), _t.OfferOf(j)));
    }

    void ExecuteConfirm(CommandContext ctx, TradeConfirmCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int i = (int)me.Index, j = (int)_t.Partner[i].Index;
        _t.Ok[i] = true;
        // The second confirmer completes the trade; the first only marks itself ready.
        if (_t.Ok[j])
        {
            Complete(ctx, i, j);
            return;
        }
        // first confirmer: a change event for both sides
        _t.Journal.Add(new TradeChangedEvent(_t.EntityOf(i)));
        _t.Journal.Add(new TradeChangedEvent(_t.EntityOf(j)));
    }

    // debits first, then the item swap, then the credits
    void Complete(CommandContext ctx, int i, int j)
    {
        var me = _t.EntityOf(i);
        var other = _t.EntityOf(j);
        long mine = _t.Coins[i], theirs = _t.Coins[j];
        int mn = _t.LineCount[i], on = _t.LineCount[j];

        // Debiting first keeps each wallet under the cap at every step. With 999,999,900 held, 500
        // given and 300 received, the final balance is 999,999,700, but crediting first would
        // briefly reach 1,000,000,200.
        if (mine > 0)
            ctx.Issue(new CoinsTakeCommand(me, mine, CoinReason.Trade));
        if (theirs > 0)
            ctx.Issue(new CoinsTakeCommand(other, theirs, CoinReason.Trade));
        if (mn + on > 0)
            ctx.Issue(new TradeSwapCommand(me, other, _t.OfferOf(i), _t.OfferOf(j)));
        if (mine > 0)
            ctx.Issue(new CoinsAddCommand(other, mine, CoinReason.Trade));
        if (theirs > 0)
            ctx.Issue(new CoinsAddCommand(me, theirs, CoinReason.Trade));

        _t.Journal.Add(new TradeCompletedEvent(++_t.LastTradeId, me, other,
            mine, mn, theirs, on));
        _t.End(i, TradeEnd.Completed);
    }

    // --- cancel ---

    CommandResult ValidateCancel(CommandReadContext ctx, TradeCancelCommand c)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me))
            return CommandResult.Reject("body.not-joined");
        return _t.Stage(me, out _) == TradeStage.None
            ? CommandResult.Reject("trade.not-open")
            : CommandResult.Accept;
    }

    void ExecuteCancel(CommandContext ctx, TradeCancelCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        int i = (int)me.Index;
        // Withdrawing while being asked counts as declining the ask.
        _t.End(i, _t.StageCol[i] == TradeStage.Asked
            ? TradeEnd.Declined
            : TradeEnd.Cancelled);
    }

    // --- new-account limit ---
    // the host (player 0) may set it for anyone; others only with test hooks
    // and only for their own character
    static CommandResult ValidateLimit(CommandReadContext ctx, SetTradeLimitCommand c)
    {
        if (c.Player != 0)
        {
            if (!ctx.View<ITuningView>().Tuning.TestHooks)
                return CommandResult.Reject("trade.host-only");
            if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me) || me != c.Character)
                return CommandResult.Reject("trade.host-only");
        }
        // Preview accepts without checking the character is alive.
        return ctx.IsPreview || ctx.IsAlive(c.Character)
            ? CommandResult.Accept
            : CommandResult.Reject("body.no-entity");
    }

    void ExecuteLimit(CommandContext ctx, SetTradeLimitCommand c)
    {
        // Ensure may create a row that Update then keeps only while the limit is set.
        int i = _t.Ensure(c.Character);
        _t.Limit[i] = c.Limited;
        // Limiting a character ends any ask or trade it is part of.
        if (c.Limited && _t.StageCol[i] != TradeStage.None) _t.End(i, TradeEnd.Cancelled);
    }

    // --- ends: gone, expired, down, out of range ---

    static void Update(SystemContext ctx)
    {
        var t = ctx.Write<TradeTable>();
        var bodies = ctx.Read<IBodyView>();
        var combat = ctx.Read<IHealthView>();
        // This is 6000 squared, wider than the 5000 used when asking and accepting, so a pair near
        // that edge isn't ended at once.
        const long maxSq = 36_000_000L;

        for (int i = 0; i < t.Slots; i++)
        {
            // A zero generation marks an unused row.
            if (t.Gen[i] == 0) continue;
            if (!ctx.Entities.IsAlive(t.EntityOf(i)))
            {
                if (t.StageCol[i] != TradeStage.None) t.End(i, TradeEnd.Gone);
                t.Remove(i);
                continue;
            }
            // A row with no trade stays only while it carries the new-account limit.
            if (t.StageCol[i] == TradeStage.None)
            {
                // the limit alone keeps a row alive
                if (!t.Limit[i]) t.Remove(i);
                continue;
            }
            var other = t.Partner[i];
            int j = (int)other.Index;
            // The generation check catches a partner slot that now holds another entity, or a
            // partner no longer paired back with this row.
            if (!ctx.Entities.IsAlive(other) || !t.PairedWith(j, other.Generation, i))
            {
                t.End(i, TradeEnd.Gone);
                continue;
            }
            // Only asks expire; an open trade has no time limit.
            if (t.StageCol[i] != TradeStage.Open && t.Until[i] <= ctx.Tick)
            {
                t.End(i, TradeEnd.Expired);
                continue;
            }
            if (combat.IsDown(i, ctx.Tick) || combat.IsDown(j, ctx.Tick))
            {
                t.End(i, TradeEnd.Down);
                continue;
            }
            if (BodyRange.DistSq(bodies, i, j) > maxSq) t.End(i, TradeEnd.TooFar);
        }
    }

    static void Publish(SystemContext ctx)
    {
        var t = ctx.Write<TradeTable>();
        for (int i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
        // Clearing after publishing sends each event once.
        t.Journal.Clear();
    }
}
