using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Vendor.Model;

public sealed record VendorLine(int Index, uint Def, long Price, int Left)
{
    /// <summary>
    /// Matches the ushort.MaxValue wire value for unlimited stock.
    /// </summary>
    public const int Unlimited = -1;
}
public sealed record VendorSale(int Index, uint Def, int Count, long ItemId, long Price);

/// <summary>Presentation rules for the vendor/smith screen: limits, refusal reasons and
/// a state dump. The server stays the authority.</summary>
public sealed class VendorModel
{
    public const string Poor = "ui.vendor.poor";
    public const string SoldOut = "ui.vendor.sold_out";
    public const string BagFull = "ui.vendor.bag_full";
    public const string WillNotBuy = "ui.vendor.will_not_buy";
    public const string Nothing = "ui.vendor.nothing_to_repair";
    /// <summary>Durability sight pips per item.</summary>
    public const int PipCount = 5;
    public static int Pips(int durability, int max) => Client.Ui.Items.DurabilityPipRule.Lit(durability, max);
    public long RepairAllCost => Source.Repairs.Sum(r => r.Cost);
    /// <summary>
    /// A null line means repair all; only that case reports nothing to repair.
    /// </summary>
    public string RepairBlock(RepairLine? line)
        => line == null && Source.Repairs.Count == 0 ? Nothing
           : (line?.Cost ?? RepairAllCost) <= Source.Coins ? ""
           : Poor;

    /// <summary>The nearly broken piece with the lowest durability fraction, for the
    /// "repair it?" offer. <c>Pieces</c>: (slot, durability, max).</summary>
    public static (int Slot, int Durability, int Max)? Worst(
        IReadOnlyList<(int Slot, int Durability, int Max)> pieces)
    {
        (int Slot, int Durability, int Max)? worst = null;
        foreach (var gear in pieces)
        {
            if (!Client.Ui.Items.DurabilityPipRule.NearlyBroken(gear.Durability, gear.Max)) continue;
            // durability/max ascending = lowest fraction, without any float.
            if (worst is { } w && (long)gear.Durability * w.Max >= (long)w.Durability * gear.Max)
                continue;
            worst = gear;
        }

        return worst;
    }

    public VendorModel(IVendorSource source, VendorCatalog catalog)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
    }

    public IVendorSource Source { get; }
    public VendorCatalog Catalog { get; }

    public bool IsOpen => Source.Vendor != 0;
    public bool IsSmith => Catalog.TryVendor(Source.Vendor, out var v) && v.RepairBp > 0;

    /// <summary>Def id of the open vendor; the title key is derived from it.</summary>
    public string VendorId => Catalog.TryVendor(Source.Vendor, out var v) ? v.Id : "";
    public string TitleKey => !IsOpen ? "" : VendorCatalog.NameKey(VendorId);
    public VendorLine? Line(int index) => index is >= 0 && index < Source.Stock.Count ? Source.Stock[index] : null;
    /// <summary>
    /// A negative count totals 0.
    /// </summary>
    public static long Total(VendorLine line, int count) => line.Price * Math.Max(0, count);

    /// <summary>Server authority is the purse. Stack cap still wins; an unknown item gets 1.</summary>
    public int MaxBuy(VendorLine line)
    {
        // Example: stack 20, 5 left, price 40 and 100 coins give min(20, 5, 2) = 2. A zero price
        // sets no coin limit.
        long max = Catalog.StackMax(line.Def);
        if (line.Left != VendorLine.Unlimited) max = Math.Min(max, line.Left);
        if (line.Price > 0) max = Math.Min(max, Source.Coins / line.Price);
        // Never below 1 even when sold out or unaffordable; BuyBlock is what reports those.
        return (int)Math.Clamp(max, 1, ushort.MaxValue);
    }

    /// <summary>Explicit refusal reasons; "" only when sending is already legal.</summary>
    public string BuyBlock(VendorLine line, int count)
    {
        // Checks run in order: sold out, then coins, then bag space.
        if (line.Left == 0) return SoldOut;
        if (Total(line, count) > Source.Coins) return Poor;
        return Fits(line.Def, count) ? "" : BagFull;
    }

    public static string SellBlock(BagOffer offer) => offer.Sellable ? "" : WillNotBuy;
    public string BuybackBlock(VendorSale sale)
        => sale.Price > Source.Coins ? Poor
           : Fits(sale.Def, sale.Count) ? ""
           : BagFull;

    /// <summary>Shop confirmation threshold — against the real Total, never all-of-stack.</summary>
    public static bool AsksFirst(long total) => total >= 1000;

    /// <summary>Conservative: any free slot OR any same-def room fits.</summary>
    public bool Fits(uint def, int count)
    {
        // A free slot accepts any count. Otherwise one existing stack must hold the whole count.
        // Example: stack max 20 and a stack of 15 fit 5 more but not 6.
        if (Source.BagFree > 0) return true;
        var max = Catalog.StackMax(def);
        return Source.Bag.Any(o => o.Def == def && o.Count + count <= max);
    }

    /// <summary>Deterministic state dump for playtest capture.</summary>
    public string StateText()
    {
        if (!IsOpen) return "closed";
        // "-" marks unlimited stock; unsellable bag items show @-1.
        var stock = string.Join(",", Source.Stock.Select(l => $"{ItemText(l.Def)}:{(l.Left == VendorLine.Unlimited ? "-" : (object)l.Left)}@{l.Price}"));
        var back = string.Join(",", Source.Buyback.Select(s => $"{ItemText(s.Def)}x{s.Count}@{s.Price}"));
        var bag = string.Join(",", Source.Bag.Select(o => $"{o.Slot}={ItemText(o.Def)}x{o.Count}@{(o.Sellable ? o.Price : -1)}"));
        return $"vendor={VendorId} coins={Source.Coins} stock=[{stock}] buyback=[{back}] bag=[{bag}] free={Source.BagFree}";
    }

    /// <summary>
    /// Basis points truncated to a whole percent. Example: 2599 gives 25.
    /// </summary>
    public int SellBackPercent => Catalog.TryVendor(Source.Vendor, out var v) ? v.SellBackBp * 100 / 10000 : 0;

    string ItemText(uint def) => Catalog.TryItem(def, out var i) ? i.Id : "#" + def;
}
