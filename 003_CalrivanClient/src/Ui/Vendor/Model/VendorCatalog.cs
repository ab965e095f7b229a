/*
 * Indexes vendor, item and NPC defs by hash, so the vendor UI can look up stock, sell prices,
 * stack limits, durability and repair costs. Lookups of unknown hashes return fallback values (0,
 * 1, -1 or false) instead of throwing. A lazily built shipped catalog is available for callers
 * that pass none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obririx.Sim;
using Obririx.Sim.Kernel;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Vendor.Model;

/// <summary>Immutable runtime view of the vendor/item defs the UI needs. Not authority;
/// built from the loaded defs.</summary>
public sealed class VendorCatalog
{
    readonly Dictionary<uint, VendorDef> _vendors = new();
    readonly Dictionary<uint, ItemDef> _items = new();
    readonly Dictionary<uint, uint> _npcVendor = new();

    public VendorCatalog(IEnumerable<VendorDef> vendors, IEnumerable<ItemDef> items,
        IEnumerable<NpcDef>? npcs = null)
    {
        // A later def with the same hash overwrites an earlier one.
        foreach (var v in vendors) _vendors[v.Hash] = v;
        foreach (var i in items) _items[i.Hash] = i;
        // The NPC's vendor id is hashed with ContentId.Hash so it matches the keys of _vendors.
        foreach (var n in npcs ?? [])
            if (n.Vendor is { } vendorId) _npcVendor[n.Hash] = ContentId.Hash(vendorId);
    }

    /// <summary>Talk-open needs the NPC→vendor mapping; built from the same defs.</summary>
    public uint VendorOfNpc(uint npcDef) => _npcVendor.TryGetValue(npcDef, out var v) ? v : 0;

    public static VendorCatalog Of(DefDb defs) => new(
        HgContent.Vendors(defs), HgContent.Items(defs), HgContent.Npcs(defs));

    public static VendorCatalog Shipped => s_shipped.Value;

    public bool TryVendor(uint hash, out VendorDef vendor) => _vendors.TryGetValue(hash, out vendor!);
    public bool TryItem(uint hash, out ItemDef item) => _items.TryGetValue(hash, out item!);

    /// <summary>
    /// Always at least 1, even for unknown items or a def whose StackMax is 0 or below.
    /// </summary>
    public int StackMax(uint item) => TryItem(item, out var d) ? Math.Max(1, d.StackMax) : 1;

    /// <summary>
    /// Returns -1 for unknown or unsellable items; NetVendorSource stores this in BagOffer.
    /// </summary>
    public long SellPrice(VendorDef vendor, uint item, int count)
        => TryItem(item, out var d) && d.Sellable ? vendor.SellPrice(d.BaseValue, count) : -1;

    public int MaxDurability(uint item) => TryItem(item, out var d) ? d.MaxDurability : 0;

    public long RepairCost(VendorDef vendor, uint item, int durability)
    {
        // Returns -1 when the vendor does not repair, the item is unknown or the item has no
        // durability.
        if (vendor.RepairBp <= 0 || !TryItem(item, out var d) || d.MaxDurability <= 0) return -1;
        // The missing durability is passed on. For example, max 100 and current 70 pass 30.
        return DurabilityRules.RepairCost(d.BaseValue, d.MaxDurability,
            d.MaxDurability - durability, vendor.RepairBp);
    }

    /// <summary>
    /// Colons become dots, so "a:b" gives "vendor.a.b".
    /// </summary>
    public static string NameKey(string vendorId) => "vendor." + vendorId.Replace(':', '.');

    /// <summary>
    /// Built on the first read of Shipped and reused after that.
    /// </summary>
    static readonly Lazy<VendorCatalog> s_shipped = new(() =>
    {
        // Only I/O and format errors fall back to an empty catalog; any other exception propagates
        // from Shipped.
        try { return Of(HgContent.Shipped); }
        catch (Exception ex) when (ex is IOException or FormatException or SimFormatException)
        { return new([], []); }
    });
}
