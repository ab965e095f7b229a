using System.Runtime.CompilerServices;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A vendor shelf, loaded from its def JSON.</summary>
/// <param name="Stock">Catalogue order is canonical: it orders the canonical bytes.</param>
/// <param name="RestockTicks">The restock interval, in ticks.</param>
/// <param name="SellBackBp">What the vendor pays on the dollar, 0–10000.</param>
public sealed record VendorDef(string Id, IReadOnlyList<VendorStock> Stock, int RestockTicks,
    int SellBackBp) : IDef
{
    public const string TypeName = "vendor";

    /// <summary>The restock interval used when the def leaves it out.</summary>
    public const int DefaultRestockTicks = 180_000;

    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>What this vendor charges on the dollar for repairs, 0–10000. Distinct from SellBackBp
    /// (what it pays you). Defaults to 0 when the field is absent from the def JSON.</summary>
    public int RepairBp { get; init; }

    /// <summary>The stock index for an item, -1 when the vendor doesn't carry it. Linear: 32 lines max.</summary>
    public int IndexOf(uint item)
    {
        for (var i = 0; i < Stock.Count; i++)
            if (Stock[i].Item == item) return i;
        return -1;
    }

    /// <summary>The haggle: <c>baseValue·count·SellBackBp/10000</c>, truncating the quotient.</summary>
    public long SellPrice(int baseValue, int count)
        => (long)baseValue * count * SellBackBp / 10_000;

    public void WriteCanonical(SimWriter w)
    {
        // The field order here is the byte format; reordering it changes every vendor's canonical
        // bytes.
        w.WriteString(Id);
        w.WriteInt32(RestockTicks);
        w.WriteInt32(SellBackBp);
        w.WriteInt32(RepairBp);
        w.WriteInt32(Stock.Count);
        // Lines are written in catalogue order by ItemId, not by hash. A null Requires is written
        // as an empty string.
        foreach (var s in Stock) { w.WriteString(s.ItemId); w.WriteInt32(s.Price); w.WriteInt32(s.Limit); w.WriteString(s.Requires ?? ""); }
    }

    public static VendorDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "stock", "restock_ticks", "sell_back_bp", "repair_bp");
        var id = DefJson.Str(e, "id");
        if (!e.TryGetProperty("stock", out var sp) || sp.ValueKind != JsonValueKind.Array)
            throw new FormatException($"vendor {id}: stock must be an array");
        var st = new List<VendorStock>();
        foreach (var s in sp.EnumerateArray())
        {
            DefJson.Only(s, "item", "price", "limit", "requires");
            var it = DefJson.Str(s, "item");
            st.Add(new VendorStock(ContentId.Hash(it), it, DefJson.Int(s, "price"),
                s.TryGetProperty("limit", out var l) ? DefJson.Int(s, "limit") : 0,
                s.TryGetProperty("requires", out var r) ? DefJson.Str(s, "requires") : null));
        }

        // An absent sell_back_bp means 2500, and an absent repair_bp means 0.
        var d = new VendorDef(id, st,
            e.TryGetProperty("restock_ticks", out var rp) ? DefJson.Int(e, "restock_ticks") : DefaultRestockTicks,
            e.TryGetProperty("sell_back_bp", out var sbp) ? DefJson.Int(e, "sell_back_bp") : 2500)
        { RepairBp = e.TryGetProperty("repair_bp", out var rb) ? DefJson.Int(e, "repair_bp") : 0 };
        // Every parsed def passes these checks. A def built directly through the constructor is
        // only checked if Validate is called.
        d.Validate();
        return d;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new FormatException($"vendor id '{Id}' is not <pack>:<name>");
        // The cap keeps IndexOf's linear scan and the quadratic duplicate check below short.
        if (Stock.Count > 32) throw new FormatException($"vendor {Id}: at most 32 stock lines");
        if (RestockTicks is < 1) throw new FormatException($"vendor {Id}: restock_ticks must be positive");
        if (SellBackBp is < 0 or > 10_000) throw new FormatException($"vendor {Id}: sell_back_bp must be 0 to 10000");
        if (RepairBp is < 0 or > 10_000) throw new FormatException($"vendor {Id}: repair_bp must be 0 to 10000");
        for (var i = 0; i < Stock.Count; i++)
        {
            var s = Stock[i];
            if (!ContentId.IsValid(s.ItemId)) throw new FormatException($"vendor {Id}: item '{s.ItemId}' is not <pack>:<name>");
            if (s.Price is < 1 or > 10_000_000) throw new FormatException($"vendor {Id}: {s.ItemId} price must be 1 to 10000000");
            // An absent limit parses as 0, which passes.
            if (s.Limit is < 0 or > 65_534) throw new FormatException($"vendor {Id}: {s.ItemId} limit must be 0 to 65534");
            // IndexOf returns the first line with this Item, so any other index means an earlier
            // line has the same hashed Item. Two different ItemIds that hash alike are rejected
            // here too.
            if (IndexOf(s.Item) != i) throw new FormatException($"vendor {Id}: {s.ItemId} is stocked twice");
            if (s.Requires is { } r && !ContentId.IsValid(r)) throw new FormatException($"vendor {Id}: {s.ItemId} requires '{r}', not <pack>:<name>");
        }
    }
}
