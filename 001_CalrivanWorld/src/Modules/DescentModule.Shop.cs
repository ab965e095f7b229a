/*
 * Runs the camp shop. Buying an offer, rerolling the offers and chipping embers into a pot all
 * first pass Shopper: a joined player, a run body, and an open camp. Offers, sold flags, rerolls
 * and embers are kept per body, while the two pots are shared by the party. After a buy or a test
 * setting of modifiers, the body's totals are sent to it again; an aura pot resends them to every
 * run body. A test-hook command sets modifiers directly, and a fixed-phase system closes the camp
 * once every run player has left the landing.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The camp shop: three commands a shopper issues (buy a stock, reroll it, chip embers
/// into a prize pot), and the one upkeep rule that outlives them — the camp closes once
/// no joined body is on its landing.
/// </summary>
internal sealed partial class DescentModule
{
    private void BuildShop(IModuleBuilder b)
    {
        b.Command<BuyModifierCommand>("hg.buy-modifier", ValidateBuy, ExecuteBuy,
            encode: static (w, c) =>
            {
                w.WriteInt32(c.Offer);
                w.WriteInt32(c.Slot);
            },
            decode: static (ref SimReader r) => new BuyModifierCommand(r.ReadInt32(), r.ReadInt32()));
        b.Command<RerollOffersCommand>("hg.reroll-offers", ValidateReroll, ExecuteReroll,
            encode: static (_, _) => { },
            decode: static (ref SimReader _) => new RerollOffersCommand());
        b.Command<ChipInCommand>("hg.chip-in", ValidateChipIn, ExecuteChipIn,
            encode: static (w, c) =>
            {
                w.WriteInt32(c.Pot);
                w.WriteInt32(c.Embers);
            },
            decode: static (ref SimReader r) => new ChipInCommand(r.ReadInt32(), r.ReadInt32()));
        // The test-hook command sends the list length, then each id. Decode refuses lengths
        // outside 0 to 6 to match the six modifier slots.
        b.Command<TestModifiersCommand>("hg.run-test-modifiers", ValidateTestModifiers, ExecuteTestModifiers,
            encode: static (w, c) =>
            {
                w.WriteInt32(c.Modifiers.Length);
                foreach (var m in c.Modifiers) w.WriteUInt32(m);
            },
            decode: static (ref SimReader r) =>
            {
                int n = r.ReadInt32();
                // unbounded count could allocate an arbitrarily large array
                if (n is < 0 or > 6)
                    throw new SimFormatException("descent: test modifiers past the slots");
                var ids = new uint[n];
                for (int i = 0; i < n; i++) ids[i] = r.ReadUInt32();
                return new TestModifiersCommand(ids);
            });

        // The stairs system orders itself after this one by its name "descent/camp".
        b.System("camp", Phase.Fixed, CloseWhenLeft)
            .Reads<IBodyView>()
            .Writes<DescentTable>()
            .After("bodies/aftermath").After("descent/embers");
    }

    /// <summary>Checks the shopper: known, a body of theirs, and a camp to be at.</summary>
    private string? Shopper(CommandReadContext ctx, int player, out EntityId body)
    {
        // Refusals come in order: not joined, not a run body, then no open camp.
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out body)) return "body.not-joined";
        if (!_t.IsRunBody(body)) return "descent.not-run-body";
        if (!_t.CampIsOpen) return "descent.no-camp";
        return null;
    }

    private CommandResult ValidateBuy(CommandReadContext ctx, BuyModifierCommand command)
    {
        string? refuse = Shopper(ctx, command.Player, out var e);
        if (refuse is not null) return CommandResult.Reject(refuse);
        // There are three offers, indexed 0 to 2; an offer id of 0 marks an empty offer.
        if (command.Offer is < 0 or >= 3)
            return CommandResult.Reject("descent.no-offer");
        if (_t.Offer(e, command.Offer) == 0) return CommandResult.Reject("descent.no-offer");
        if (_t.OfferSold(e, command.Offer)) return CommandResult.Reject("descent.no-offer");
        // An explicit slot from 0 to 5 is accepted even if it already holds a modifier, and
        // ExecuteBuy writes over it.
        if (SlotFor(e, command.Slot) < 0) return CommandResult.Reject("descent.no-slot");
        if (_t.Embers(e) < _t.OfferPrice(e, command.Offer))
            return CommandResult.Reject("descent.no-embers");
        return CommandResult.Accept;
    }

    /// <summary>The requested slot, or the first free one for a slot of -1.</summary>
    private int SlotFor(EntityId e, int slot)
    {
        if (slot != -1)
            return slot is >= 0 and < 6 ? slot : -1;
        // A slot holding 0 is free. With slots [5, 0, 7, ...] the first free slot is 1, and it is
        // -1 when all six are filled.
        for (int i = 0; i < 6; i++)
            if (_t.Modifier(e, i) == 0) return i;
        return -1;
    }

    private void ExecuteBuy(CommandContext ctx, BuyModifierCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        int slot = SlotFor(e, c.Slot);
        int price = _t.OfferPrice(e, c.Offer);
        ref var row = ref _t.Bodies.Get(e);
        row.Embers -= price;
        row.Modifiers[slot] = row.Camp.Offers[c.Offer];
        // Sold is a bitmask by offer index: offer 2 sets bit value 4, which ValidateBuy later
        // reads through OfferSold.
        row.Camp.Sold |= (byte)(1 << c.Offer);
        if (_t.Modifiers(e, out var msg)) ctx.Send(e, msg);
    }

    private CommandResult ValidateTestModifiers(CommandReadContext ctx, TestModifiersCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var e)) return CommandResult.Reject("body.not-joined");
        if (!_t.IsRunBody(e)) return CommandResult.Reject("descent.not-run-body");
        if (c.Modifiers.Length > 6) return CommandResult.Reject("descent.no-slot");
        foreach (var id in c.Modifiers)
            if (id != 0 && _t.Book!.Of(id) is null) return CommandResult.Reject("descent.no-offer");
        return CommandResult.Accept;
    }

    private void ExecuteTestModifiers(CommandContext ctx, TestModifiersCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        ref var row = ref _t.Bodies.Get(e);
        for (int i = 0; i < 6; i++)
            row.Modifiers[i] = i < c.Modifiers.Length ? c.Modifiers[i] : 0;
        if (_t.Modifiers(e, out var msg)) ctx.Send(e, msg);
    }

    private CommandResult ValidateReroll(CommandReadContext ctx, RerollOffersCommand command)
    {
        string? refuse = Shopper(ctx, command.Player, out var e);
        if (refuse is not null) return CommandResult.Reject(refuse);
        if (_t.Embers(e) < _t.RerollPrice(e)) return CommandResult.Reject("descent.no-embers");
        return CommandResult.Accept;
    }

    private void ExecuteReroll(CommandContext ctx, RerollOffersCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        // The price is read before the reroll counter goes up, then the offers are drawn again for
        // the same row.
        int price = _t.RerollPrice(e);
        ref var row = ref _t.Bodies.Get(e);
        row.Embers -= price;
        row.Camp.Rerolls++;
        _t.DrawOffers(ref row);
    }

    private CommandResult ValidateChipIn(CommandReadContext ctx, ChipInCommand command)
    {
        string? refuse = Shopper(ctx, command.Player, out var e);
        if (refuse is not null) return CommandResult.Reject(refuse);
        if (command.Pot is < 0 or >= 2)
            return CommandResult.Reject("descent.no-pot");
        if (_t.Pots[command.Pot].Buy == PotBuy.None) return CommandResult.Reject("descent.no-pot");
        if (_t.Pots[command.Pot].Bought) return CommandResult.Reject("descent.no-pot");
        if (command.Embers < 1) return CommandResult.Reject("descent.bad-chip-in");
        // The player needs only what the pot still lacks. For a price of 30 with 25 filled, a chip
        // of 10 needs just 5 embers.
        int need = IntMath.Min(command.Embers, Needs(command.Pot));
        if (_t.Embers(e) < need) return CommandResult.Reject("descent.no-embers");
        return CommandResult.Accept;
    }

    private int Needs(int pot) => _t.Pots[pot].Price - _t.Pots[pot].Filled;

    private void ExecuteChipIn(CommandContext ctx, ChipInCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        // The same cap as in validation, so nobody overpays and a pot never fills past its price.
        int paid = IntMath.Min(c.Embers, Needs(c.Pot));
        ref var row = ref _t.Bodies.Get(e);
        row.Embers -= paid;
        row.Camp.Given[c.Pot] += paid;
        ref var pot = ref _t.Pots[c.Pot];
        pot.Filled += paid;
        // A pot not yet full stays open for further chips.
        if (pot.Filled < pot.Price) return;

        pot.Bought = true;
        if (pot.Buy == PotBuy.Spark)
            _t.CopySparks = IntMath.Min(10,
                _t.CopySparks + 1);
        else if (pot.Buy == PotBuy.Aura)
        {
            // The aura changes every body's totals, so they go out again.
            _t.AuraBought = true;
            foreach (var body in _t.Bodies)
                if (_t.Modifiers(body, out var msg)) ctx.Send(body, msg);
        }
        // The event names the economy's ration hash only for a Ration pot, and 0 otherwise;
        // Publish sends it out later.
        _t.Journal.Add(new PotBoughtEvent(_t.CampIndex, pot.Buy,
            pot.Buy == PotBuy.Ration ? ContentId.Hash(_t.Economy!.Ration) : 0));
    }

    /// <summary>
    /// The camp's lifetime: open while any joined body is on its landing, closed from
    /// that tick on when none is.
    /// </summary>
    private static void CloseWhenLeft(SystemContext ctx)
    {
        var t = ctx.Write<DescentTable>();
        if (!t.CampIsOpen) return;
        var bodies = ctx.Read<IBodyView>();
        bool anyone = false;
        foreach (var e in t.Bodies)
        {
            int i = (int)e.Index;
            // Only bodies that are players in the body view count; other rows are skipped.
            if (i >= bodies.Kind.Length || bodies.Kind[i] != BodyKind.Player) continue;
            // A single player on the landing keeps the camp open this tick.
            if (t.Landing.Contains(bodies.X[i], bodies.Y[i])) return;
            anyone = true;
        }
        // The camp closes only when at least one run player exists and none is on the landing;
        // with no run players it stays open.
        if (anyone) t.CloseCamp();
    }
}
