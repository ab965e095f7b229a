using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Vendor.Model;

/// <summary>
/// Coin display (§5 of <c>08-vendors-and-crafting.md</c>): the <b>minor</b>
/// unit is the silver coin (`coin.silver`), and one gold coin is a hundred of
/// them. A wealth shows as gold and silver (`1 240` shows as "12 g 40 s", §5.6).
///
/// <para>No state, fixed at build time (§10.2).</para>
/// </summary>
public static class CoinText
{
    /// <summary>One gold coin as silver coins.</summary>
    public const int SilverPerGold = 100;

    /// <summary>§5's rule: a price at or above this many silver coins (ten
    /// gold) is a high-value call.</summary>
    public const long ConfirmAtSilver = 1_000;

    /// <summary>A wealth in minor units as (gold, silver) - for a row's
    /// two-unit display and its `x.xx g` tooltip.</summary>
    public static (long Gold, long Silver) Split(long silver)
    {
        // A negative wealth shows as nothing: -5 gives (0, 0), "0 s".
        if (silver < 0) silver = 0;
        // 1 240 gives (12, 40).
        return (silver / SilverPerGold, silver % SilverPerGold);
    }

    /// <summary>`"1 240"` shows as "12 g 40 s"; under a gold it is plain
    /// silver ("30 s"), and an even gold amount drops the silver ("10 g").</summary>
    public static string Format(long silver)
    {
        var (g, s) = Split(silver);
        // Under a gold: 30 gives "30 s", and 0 gives "0 s".
        if (g == 0) return s.ToString(CultureInfo.InvariantCulture) + " s";
        var coins = g.ToString(CultureInfo.InvariantCulture) + " g";
        // 1 000 gives "10 g", and 1 240 gives "12 g 40 s".
        return s == 0 ? coins : coins + " " + s.ToString(CultureInfo.InvariantCulture) + " s";
    }
}

/// <summary>An in-memory vendor for tests and the demo scene: one vendor's
/// stock, a small bag, worn gear and a buyback list, refusing with the same
/// reject codes as the real source.</summary>
public sealed class FakeVendorSource : IVendorSource
{
    /// <summary>The sample vendor's strid (`content/vendors/tardale-millbridge-general.ron`).</summary>
    public const string DefaultVendor = "tardale:millbridge_general";
    /// <summary>The demo bag's size.</summary>
    public const int BagSlots = 24;

    private readonly VendorCatalog _catalog;
    private readonly VendorDef? _def;
    // Per stock line, how many are left ever - the set_inventory lifetime
    // limit's running state. -1: unlimited.
    private readonly int[] _left;
    private bool _open;

    private readonly (uint Def, int Count, long ItemId)[] _slots = new (uint, int, long)[BagSlots];
    private readonly List<VendorSale> _buyback = new();
    private readonly List<VendorLine> _stock = new();
    private readonly List<BagOffer> _bag = new();
    private readonly List<RepairLine> _repairs = new();
    // Worn gear by equipment slot, and wear by item id.
    private readonly (uint Def, long ItemId)[] _gear = new (uint, long)[9];
    private readonly Dictionary<long, int> _wear = new();
    private long _nextItemId = 9_000;

    public FakeVendorSource(VendorCatalog catalog, string vendor = DefaultVendor, long coins = 1_240)
    {
        _catalog = catalog ?? throw new System.ArgumentNullException(nameof(catalog));
        // An unknown vendor leaves _def null, _left empty and the source closed, so Vendor is 0
        // and every action returns false.
        _def = catalog.TryVendor(ContentId.Hash(vendor), out var v) ? v : null;
        _left = new int[_def?.Stock.Count ?? 0];
        for (var i = 0; i < _left.Length; i++)
            _left[i] = _def!.Stock[i].Limit is 0 ? -1 : _def.Stock[i].Limit;
        Coins = coins;
        // §9.5: trophies, a worn hood, worn gear, an unsellable fang and some junk.
        Put(0, "tardale:rootwolf_pelt", 37);
        Put(1, "tardale:rootwolf_sinew", 4);
        Put(2, "tardale:rootwolf_fang", 1);
        Put(3, "base:head_hood", 1);
        // Put must run first: the hood gets its item id there, and wear is keyed by that id.
        _wear[_slots[3].ItemId] = 50;
        // Fixed gear ids sit below the 9 000 that bag ids start from, so they never collide.
        Wear(0, "base:sword", 8001, 30);
        Wear(4, "base:chest_linen", 8002, 80);
        // Bag slot 4, not equipment slot 4. The two are separate arrays.
        Put(4, "tardale:spore_dust", 9);
        Put(5, "tardale:salt", 3);
        Unsellable.Add(ContentId.Hash("tardale:rootwolf_fang"));
        _open = _def is not null;
        Rebuild();
    }

    /// <summary>Variants the bag holds that this vendor will not take - the
    /// 2C.7 fixture in miniature (§9.5): the row greys with the verb.</summary>
    public HashSet<uint> Unsellable { get; } = new();

    /// <summary>
    /// 0 means no vendor, either closed or unknown, and every action checks it first.
    /// </summary>
    public uint Vendor => _open && _def is not null ? _def.Hash : 0;
    public long Coins { get; private set; }
    public IReadOnlyList<VendorLine> Stock => _stock;
    public IReadOnlyList<VendorSale> Buyback => _buyback;
    public IReadOnlyList<BagOffer> Bag => _bag;
    public IReadOnlyList<RepairLine> Repairs => _repairs;
    public uint WornDef(int slot) => _gear[slot].Def;
    /// <inheritdoc/>
    public int WornDurability(int slot) =>
        _gear[slot].Def != 0 && _catalog.MaxDurability(_gear[slot].Def) is var max and > 0
            ? max - _wear.GetValueOrDefault(_gear[slot].ItemId) : -1;
    public int BagFree { get; private set; }

    /// <summary>How often the panel sat closed - the "closeable, mid-buy"
    /// check reads it: closing the panel must not touch the wallet.</summary>
    public int Closes { get; private set; }

    public event System.Action? Changed;
    public event System.Action<string>? Rejected;

    public void Open()
    {
        _open = _def is not null;
        Rebuild();
        Changed?.Invoke();
    }

    public void SetCoins(long coins) { Coins = coins; Rebuild(); Changed?.Invoke(); }

    public bool Buy(int line, int count)
    {
        if (Vendor == 0 || line < 0 || line >= _stock.Count) return false;
        var l = _stock[line];
        // Bounded by stack size because Grant places the whole count in one stack or slot.
        if (count < 1 || count > _catalog.StackMax(l.Def)) return Refuse("vendor.bad-count");
        if (l.Left != -1 && l.Left < count) return Refuse("vendor.out-of-stock");
        // Every refusal comes before Grant, which changes the bag. Coins move only once the grant
        // succeeds.
        if (l.Price * count > Coins) return Refuse("wallet.overdraw");
        if (!Grant(l.Def, count, 0)) return Refuse("inventory.bag-full");
        Coins -= l.Price * count;
        // The line's Left is a copy taken at the last Rebuild. Done rebuilds so it catches up.
        if (_left[line] != -1) _left[line] -= count;
        return Done();
    }

    public bool Sell(int slot, int count)
    {
        // The uint cast rejects negative and too-large slots in one compare.
        if (Vendor == 0 || (uint)slot >= BagSlots || _slots[slot].Def == 0) return false;
        var s = _slots[slot];
        if (count < 1 || count > s.Count) return Refuse("vendor.bad-count");
        // Unsellable overrides the catalog with -1. Below 0 means not sellable, and 0 means worth
        // too little.
        var price = Unsellable.Contains(s.Def) ? -1 : _catalog.SellPrice(_def, s.Def, count);
        if (price < 0) return Refuse("vendor.not-sellable");
        if (price < 1) return Refuse("vendor.worth-too-little");
        // Selling the whole stack empties the slot. A partial sale keeps the item id.
        _slots[slot] = s.Count == count ? default : (s.Def, s.Count - count, s.ItemId);
        Coins += price;
        // Newest first, capped at ten with the oldest dropped. Index is renumbered in Rebuild.
        _buyback.Insert(0, new VendorSale(0, s.Def, count, s.ItemId, price));
        if (_buyback.Count > 10) _buyback.RemoveAt(_buyback.Count - 1);
        return Done();
    }

    public bool BuyBack(int index)
    {
        if (Vendor == 0 || index < 0 || index >= _buyback.Count) return false;
        var e = _buyback[index];
        // Bought back at the price it sold for. Its item id returns with it, so its wear still
        // applies.
        if (e.Price > Coins) return Refuse("wallet.overdraw");
        if (!Grant(e.Def, e.Count, e.ItemId)) return Refuse("inventory.bag-full");
        Coins -= e.Price;
        _buyback.RemoveAt(index);
        return Done();
    }

    public bool Repair(RepairLine? line)
    {
        if (Vendor == 0) return false;
        if (_def!.RepairBp <= 0) return Refuse("repair.not-smith");
        // Null repairs everything. Otherwise the match is by item id, not by the line's position.
        var sel = line is null ? _repairs.ToList() : _repairs.Where(r => r.ItemId == line.ItemId).ToList();
        if (sel.Count == 0) return Refuse("repair.nothing");
        var cost = sel.Sum(r => r.Cost);
        if (cost > Coins) return Refuse("wallet.overdraw");
        Coins -= cost;
        // Dropping the wear entry restores full durability. Done's rebuild then drops the line.
        foreach (var r in sel) _wear.Remove(r.ItemId);
        return Done();
    }

    public void Close()
    {
        // A second close counts nothing and the wallet is never touched.
        if (!_open) return;
        _open = false;
        Closes++;
        Rebuild();
        Changed?.Invoke();
    }

    public void Poll() { } // synthetic - the real tree's `[offers]` pass stands here (§10.3)

    private bool Done() { Rebuild(); Changed?.Invoke(); return true; }
    private bool Refuse(string code) { Rejected?.Invoke("reject." + code); return true; }

    /// <summary>A fixture item already worn by `wear` durability points.</summary>
    private void Wear(int slot, string def, long itemId, int wear)
    {
        _gear[slot] = (ContentId.Hash(def), itemId);
        _wear[itemId] = wear;
    }

    /// <summary>
    /// Only single items get an item id. Stacks carry 0.
    /// </summary>
    private void Put(int slot, string def, int count) =>
        _slots[slot] = (ContentId.Hash(def), count, count == 1 ? _nextItemId++ : 0);

    private bool Grant(uint def, int count, long itemId)
    {
        // Merge into a matching stack first, then a free slot.
        var max = _catalog.StackMax(def);
        // A stackable joins one stack with room for the whole count. Counts are never split across
        // stacks.
        if (max > 1)
            for (var i = 0; i < BagSlots; i++)
                if (_slots[i].Def == def && _slots[i].Count + count <= max)
                   { _slots[i].Count += count; return true; }
        for (var i = 0; i < BagSlots; i++)
            if (_slots[i].Def == 0)
            { _slots[i] = (def, count, max > 1 ? 0 : itemId == 0 ? _nextItemId++ : itemId); return true; }
        return false;
    }

    private void Rebuild()
    {
        _stock.Clear();
        _bag.Clear();
        BagFree = 0;
        if (Vendor != 0)
            for (var i = 0; i < _def!.Stock.Count; i++)
                _stock.Add(new VendorLine(i, _def.Stock[i].Item, _def.Stock[i].Price, _left[i]));
        // Keeps each sale's Index equal to its list position after inserts and removals.
        for (var i = 0; i < _buyback.Count; i++) _buyback[i] = _buyback[i] with { Index = i };
        for (var i = 0; i < BagSlots; i++)
        {
            var s = _slots[i];
            if (s.Def == 0) { BagFree++; continue; }
            // A closed vendor prices every row -1.
            var price = Vendor == 0 || Unsellable.Contains(s.Def) ? -1 : _catalog.SellPrice(_def, s.Def, s.Count);
            _bag.Add(new BagOffer(i, s.Def, s.Count, s.ItemId, price));
        }
        _repairs.Clear();
        // Repairs are listed only while a vendor that repairs is open.
        if (Vendor == 0 || _def!.RepairBp <= 0) return;
        // The source's own compacted order: worn first, then the bag.
        for (var i = 0; i < _gear.Length; i++) AddRepair(true, i, _gear[i].Def, _gear[i].ItemId);
        for (var i = 0; i < BagSlots; i++) AddRepair(false, i, _slots[i].Def, _slots[i].ItemId);
    }

    private void AddRepair(bool worn, int slot, uint def, long itemId)
    {
        var max = _catalog.MaxDurability(def);
        // Skips empty slots, stacks (no item id) and items without durability.
        if (def == 0 || itemId == 0 || max <= 0) return;
        // Only items with wear are listed. Durability floors at 0 if wear exceeds the max.
        if (_wear.GetValueOrDefault(itemId) is var wear and > 0) _repairs.Add(new RepairLine(
            _repairs.Count, worn, slot, def, itemId,
            System.Math.Max(0, max - wear), max, _catalog.RepairCost(_def, def, System.Math.Max(0, max - wear))));
    }
}
