/*
 * Defines a market's fee and tax rules, read from JSON with defaults and range checks. It also
 * defines order records, item-count lines and the commands that open, close and place orders at a
 * market through an NPC.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record MarketDef(
    string Id, string Name, int ListingFeeBp, int SalesTaxBp, long ExpiryTicks) : IDef
{
    public const string TypeName = "market";
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>
    /// Basis points over 10,000 with truncation; a nonzero rate charges at least 1, so a total of
    /// 50 at 100 bp gives 0, raised to 1.
    /// </summary>
    public long Fee(long total) => ListingFeeBp == 0 ? 0L : IntMath.Max(1L, total * ListingFeeBp / 10_000L);
    /// <summary>
    /// Truncates with no minimum, so a gross of 30 at 300 bp gives 0.
    /// </summary>
    public long Tax(long gross) => gross * SalesTaxBp / 10_000L;

    /// <summary>
    /// The field order fixes the written bytes, so reordering these writes changes the output.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id); w.WriteString(Name);
        w.WriteInt32(ListingFeeBp); w.WriteInt32(SalesTaxBp); w.WriteInt64(ExpiryTicks);
    }

    public static MarketDef Parse(JsonElement e)
    {
        // Rejects keys outside this list; absent optional fields take the defaults below.
        DefJson.Only(e, "id", "name", "listing_fee_bp", "sales_tax_bp", "expiry_ticks");
        var m = new MarketDef(DefJson.Str(e, "id"), DefJson.Str(e, "name"),
            e.TryGetProperty("listing_fee_bp", out _) ? DefJson.Int(e, "listing_fee_bp") : 100,
            e.TryGetProperty("sales_tax_bp", out _) ? DefJson.Int(e, "sales_tax_bp") : 300,
            e.TryGetProperty("expiry_ticks", out var n) ? n.GetInt64() : 30_240_000L);
        m.Validate();
        return m;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new FormatException($"market id '{Id}' is not <pack>:<name>");
        if (Name.Length == 0) throw new FormatException($"market {Id}: name must be set");
        // Both rates are capped at 1000 bp, that is 10%.
        if (ListingFeeBp is < 0 or > 1000) throw new FormatException($"market {Id}: listing_fee_bp must be 0 to 1000");
        if (SalesTaxBp is < 0 or > 1000) throw new FormatException($"market {Id}: sales_tax_bp must be 0 to 1000");
        if (ExpiryTicks < 1) throw new FormatException($"market {Id}: expiry_ticks must be positive");
    }
}

public readonly record struct MarketOrder(
    long OrderId, MarketSide Side, uint Item, long Price, int Qty, int Filled, long Owner, long PlacedTick, long ExpiresTick)
{
    /// <summary>
    /// Quantity still unfilled, for example 10 ordered with 4 filled leaves 6.
    /// </summary>
    public int Left => Qty - Filled;
}

public readonly record struct MarketBoxLine(uint Item, int Count);

public sealed record MarketOpenCommand(EntityId Npc) : Command;

public sealed record MarketCloseCommand : Command;

public sealed record MarketPlaceCommand(
    EntityId Npc, long Owner, MarketSide Side, uint Item, long Price, int Qty) : Command;
