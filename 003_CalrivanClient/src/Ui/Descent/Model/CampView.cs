using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Descent.Model;

/// <summary>
/// One durable pot as shown: its kind, remaining price, what the player has
/// put in of it this camp, the chips the <i>next</i> press will put in, and
/// whether it is done for the run. <see cref="ChipAmount"/> is what the
/// client would send — the host still clamps again.
/// </summary>
public sealed record CampPotView(
    int Index,
    PotBuy Buy,
    int Price,
    int Filled,
    int Given,
    bool Bought,
    int ChipAmount)
{
    /// <summary>
    /// ChipAmount is already 0 when the camp is closed, the pot is bought or filled, or no embers
    /// are held. Only the Buy check is new here.
    /// </summary>
    public bool CanChip => !Bought && Buy != PotBuy.None && ChipAmount > 0;
}

/// <summary>
/// What the player may do at the visit, and with how many embers.
/// </summary>
public sealed record CampView(
    bool Open,
    int Camp,
    uint Embers,
    int RerollPrice,
    IReadOnlyList<CampOfferView> Offers,
    IReadOnlyList<CampPotView> Pots,
    IReadOnlyList<string?> Slots,
    bool Aura)
{
    public bool CanReroll => Open && Embers >= RerollPrice;
    /// <summary>
    /// This is true for an empty list. Of always builds six slots.
    /// </summary>
    public bool SlotsFull => Slots.All(id => id is not null);
}

public static class CampRules
{
    /// <summary>
    /// Returns null unless both packets are present. It expects at least three offers, two pots and
    /// six modifier slots; shorter arrays throw on indexing.
    /// </summary>
    public static CampView? Of(RunCampPacket? camp, RunStatePacket? run)
    {
        if (camp is not { } c || run is not { } r)
            return null;
        var offers = new CampOfferView[3];
        for (var i = 0; i < offers.Length; i++)
        {
            var offer = c.Offers[i];
            // Hash 0 is an empty offer and maps to null. An unknown hash still shows, under
            // UnknownModifierKey.
            var modifier = offer.Modifier == 0 ? null : RunCatalog.ModifierId(offer.Modifier) ?? RunCatalog.UnknownModifierKey;
            // The last flag needs an open camp and embers covering the price.
            offers[i] = new CampOfferView(i, modifier, (int)offer.Price, offer.Sold, c.Open && r.Embers >= offer.Price);
        }
        var pots = new CampPotView[2];
        for (var i = 0; i < pots.Length; i++)
        {
            var pot = c.Pots[i];
            // The chips the next press puts in: the pot's remaining price at
            // most, and what the embers in hand can cover at most. Shown, never
            // invented at submit — the host clamps again on its own numbers.
            var amount = c.Open ? ChipAmount(pot.Price, pot.Filled, r.Embers, c.Heads) : 0;
            pots[i] = new CampPotView(i, pot.Buy, (int)pot.Price, (int)pot.Filled, (int)pot.Given,
                pot.Bought, pot.Bought ? 0 : amount);
        }
        var slots = new string?[6];
        for (var i = 0; i < slots.Length; i++)
            slots[i] = r.Modifiers[i] == 0 ? null : RunCatalog.ModifierId(r.Modifiers[i]) ?? RunCatalog.UnknownModifierKey;
        return new CampView(c.Open, (int)c.Camp, r.Embers, (int)c.RerollPrice, offers, pots, slots, c.Aura);
    }

    /// <summary>
    /// How many embers one press of a pot's chip control carries to the host:
    /// the pot's remaining price at most, one head's share of the whole price
    /// at most, and never more than <paramref name="embers"/>.
    /// </summary>
    public static int ChipAmount(int price, int filled, uint embers, int heads)
    {
        var remaining = Math.Max(0, price - filled);
        // Zero or negative heads count as one, so coverable becomes the whole price.
        var perEmber = Math.Max(1, heads);
        // Ceiling division lets the heads' shares cover the whole price. Example: price 10, filled
        // 4, embers 3, heads 3 gives remaining 6, coverable 4, ask 4, result 3.
        var coverable = (price + perEmber - 1) / perEmber;
        var ask = Math.Min(remaining, coverable);
        return (int)Math.Min(ask, embers);
    }

    /// <summary>En key of a pot kind's name.</summary>
    public static string PotKey(PotBuy buy) => "descent.pot." + buy.ToString().ToLowerInvariant();

    /// <summary>En key translating a reject code into player words.</summary>
    public static string RejectKey(string code) => code switch
    {
        "descent.no-camp" => "descent.camp.reject.no_camp",
        "descent.no-embers" => "descent.camp.reject.no_embers",
        "descent.no-offer" => "descent.camp.reject.no_offer",
        "descent.no-slot" => "descent.camp.reject.no_slot",
        "descent.no-pot" => "descent.camp.reject.no_pot",
        _ => "descent.camp.reject.other",
    };

    /// <summary>The scene tree's reading of one camp state.</summary>
    public static string StateText(CampView? v)
    {
        if (v is null)
            return "camp=0";
        var held = 0;
        foreach (var id in v.Slots)
            if (id is not null)
                held++;
        var sb = new StringBuilder();
        // Invariant culture keeps the numbers identical on every locale.
        sb.Append(CultureInfo.InvariantCulture,
            $"camp={v.Camp} open={(v.Open ? 1 : 0)} embers={v.Embers} reroll={v.RerollPrice} held={held} full={(v.SlotsFull ? 1 : 0)} offers=");
        for (var i = 0; i < v.Offers.Count; i++)
        {
            var o = v.Offers[i];
            if (i > 0) sb.Append(',');
            // Each offer reads id:price, with "-" for an empty offer and :S once sold.
            sb.Append(o.Modifier ?? "-").Append(':').Append(o.Price.ToString(CultureInfo.InvariantCulture)).Append(o.Sold ? ":S" : "");
        }
        sb.Append(" pots=");
        for (var i = 0; i < v.Pots.Count; i++)
        {
            var p = v.Pots[i];
            if (i > 0) sb.Append(',');
            // Each pot reads kind:filled/price:given, e.g. kind:4/10:2, with :B once bought.
            sb.Append(CultureInfo.InvariantCulture,
                $"{p.Buy.ToString().ToLowerInvariant()}:{p.Filled}/{p.Price}:{p.Given}{(p.Bought ? ":B" : "")}");
        }
        return sb.ToString();
    }
}
