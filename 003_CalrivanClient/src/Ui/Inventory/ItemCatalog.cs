/*
 * Maps item content hashes, the only names items carry on the wire, to item definitions and turns
 * them into display rows. The shipped catalog loads lazily from shipped content; on an IO or
 * format error it warns and falls back to an empty catalog. Every lookup has a fallback for
 * unknown hashes, so rows can always be shown. Piece refines a base view for forged pieces with
 * band, maker's mark, durability and property bonus. ItemTooltipInfo uses the catalog to add
 * crafting uses and a sale price to tooltip rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Obririx.Sim.Kernel;
using Godot;
using Calrivan.Client.Ui.Items;
using Calrivan.World;
using Calrivan.World.Ports;
using ItemKind = Calrivan.Client.Ui.Items.ItemKind;
using ItemRarity = Calrivan.Client.Ui.Items.ItemRarity;
using ItemSlot = Calrivan.World.Ports.ItemSlot;

namespace Calrivan.Client.Ui.Inventory;

/// <summary>Item defs keyed by <c>ContentId</c> hash; the wire names items by hash alone.</summary>
public sealed class ItemCatalog
{
    /// <summary>The key every row shows when the named item is not in the catalog.</summary>
    public const string Unknown = "item.unknown";

    /// <summary>
    /// Loaded on first use of Shipped; with an empty fallback catalog every item resolves to the
    /// unknown forms.
    /// </summary>
    private static readonly Lazy<ItemCatalog> s_shipped = new(delegate
    {
        try
        {
            DefDb db = HgContent.Shipped;
            return new ItemCatalog(
                HgContent.Items(db),
                HgContent.Species(db).Select(s => s.Id),
                db.All<PropertyDef>("loadout"));
        }
        catch (Exception error) when (error is IOException or FormatException or SimFormatException)
        {
            GD.PushWarning("item catalog: " + error.Message);
            return new ItemCatalog(Array.Empty<ItemDef>());
        }
    });

    private readonly Dictionary<uint, ItemDef> _defs = new();
    private readonly Dictionary<uint, string> _species = new();
    private readonly Dictionary<uint, PropertyDef> _properties = new();

    public ItemCatalog(
        IEnumerable<ItemDef> defs,
        IEnumerable<string>? species = null,
        IEnumerable<PropertyDef>? properties = null)
    {
        foreach (ItemDef def in defs)
        {
            // Later definitions with the same hash replace earlier ones.
            _defs[def.Hash] = def;
        }

        foreach (PropertyDef property in properties ?? Array.Empty<PropertyDef>())
        {
            _properties[property.Hash] = property;
        }

        foreach (string id in species ?? Array.Empty<string>())
        {
            // Colons become dots, so an id "x:y" gets the key "monster.x.y".
            _species[ContentId.Hash(id)] = "monster." + id.Replace(':', '.');
        }
    }

    public static ItemCatalog Shipped => s_shipped.Value;

    /// <summary>Drop and trap loot are credited to the species that rolled them (source = monster hash).</summary>
    public string SourceKeyOf(uint source)
    {
        // Zero means the party; a nonzero hash with no known species gives the unknown-source key.
        return source == 0 ? "ui.loot.from_party" : SpeciesKeyOf(source) is { Length: > 0 } key ? key : "ui.loot.from_unknown";
    }

    public string SpeciesKeyOf(uint species) => _species.TryGetValue(species, out string? key) ? key : "";

    public bool TryGet(uint hash, out ItemDef def) => _defs.TryGetValue(hash, out def!);

    /// <summary>
    /// Unknown hashes show as "#" plus the hash in decimal.
    /// </summary>
    public string IdOf(uint hash) => TryGet(hash, out ItemDef def) ? def.Id : "#" + hash.ToString(CultureInfo.InvariantCulture);

    public string IconKeyOf(uint hash) => TryGet(hash, out ItemDef def) ? def.IconKey : "";

    public string NameKeyOf(uint hash) => TryGet(hash, out ItemDef def) ? def.NameKey : Unknown;

    /// <summary>The word in the name: row tint, message tint, tooltip speck.</summary>
    public ItemRarity RarityOf(uint hash) => TryGet(hash, out ItemDef def) && def.Rarity == Calrivan.World.Ports.ItemRarity.Fine ? ItemRarity.Fine : ItemRarity.Common;

    /// <summary>The materials that carry a property, in a stable order.</summary>
    public IEnumerable<ItemDef> PropertyMaterials =>
        _defs.Values.Where(d => d != null && d.Kind == Calrivan.World.Ports.ItemKind.Material && d.Property != null).OrderBy(d => d.Id, StringComparer.Ordinal);

    /// <summary>
    /// Rare-grade materials, ordered by id with ordinal comparison for a stable order.
    /// </summary>
    public IEnumerable<ItemDef> RareParts =>
        _defs.Values.Where(d => d != null && d.Kind == Calrivan.World.Ports.ItemKind.Material && d.Grade == MaterialGrade.Rare).OrderBy(d => d.Id, StringComparer.Ordinal);

    /// <summary>
    /// Empty when the item is unknown or carries no property.
    /// </summary>
    public string PropertyKeyOf(uint hash) => TryGet(hash, out ItemDef def) && def.Property is { } id ? "property." + id.Replace(':', '.') : "";

    public ItemView View(uint hash, int count)
    {
        if (!TryGet(hash, out ItemDef def))
        {
            // Unknown items show as a common material that stacks to 1, with no slot, icon or
            // stats.
            return new ItemView(IdOf(hash), Unknown, ItemKind.Material, ItemRarity.Common, count, 1, "", "", Array.Empty<ItemStat>());
        }

        // Any world kind not listed, including Material, shows as a material.
        ItemKind kind = def.Kind switch
        {
            Calrivan.World.Ports.ItemKind.Gear => ItemKind.Gear,
            Calrivan.World.Ports.ItemKind.Consumable => ItemKind.Consumable,
            Calrivan.World.Ports.ItemKind.Key => ItemKind.Key,
            _ => ItemKind.Material,
        };
        return new ItemView(
            def.Id, def.NameKey, kind, RarityOf(hash), count, def.StackMax,
            def.Slot is { } slot ? SlotId(slot) : "", def.IconKey, Stats(def.Gear));
    }

    /// <summary>Budget, maker's mark, effective stats: the band is what makes a forged thing differ.</summary>
    public ItemView Piece(ItemView view, uint hash, byte band, uint property, long maker)
    {
        // Band 0 marks an unforged item, so the base view is returned unchanged.
        if (band == 0 || !TryGet(hash, out ItemDef def))
        {
            return view;
        }

        view = view with { Band = band, MakersMark = maker != 0 };
        // Example: base max 100 at durability 70 has spent 30; if the piece max is 150 it shows
        // 120. Durability never drops below 0.
        if (view.MaxDurability > 0)
        {
            // The wear already taken on the rack is kept, at the piece's longer life.
            int spent = view.MaxDurability - view.Durability;
            int max = PieceRules.MaxDurability(def.MaxDurability, band);
            view = view with { MaxDurability = max, Durability = Math.Max(0, max - spent) };
        }

        if (band < 1 || !_properties.TryGetValue(property, out PropertyDef? prop))
        {
            return view;
        }

        ItemView named = view with { PropertyKey = "property." + prop.Id.Replace(':', '.') };
        GearStats gear = def.Gear;
        GearStats bonus = prop.Bonus;
        // Shown stats are the item's gear stats plus the property bonus.
        GearStats total = GearStats.Sum(ref gear, ref bonus);
        named = named with { Stats = Stats(total) };
        return named;
    }

    public static string SlotId(ItemSlot slot)
    {
        // Any slot not listed shows as "cloak".
        return slot switch
        {
            ItemSlot.MainHand => "weapon1",
            ItemSlot.OffHand => "offhand",
            ItemSlot.Ranged => "weapon2",
            ItemSlot.Head => "head",
            ItemSlot.Chest => "chest",
            ItemSlot.Legs => "legs",
            ItemSlot.Hands => "hands",
            ItemSlot.Feet => "feet",
            _ => "cloak",
        };
    }

    public static ItemSlot? SlotOf(string id)
    {
        // Scans the slots from MainHand to Cloak through SlotId; an id no slot produces gives
        // null.
        for (ItemSlot slot = ItemSlot.MainHand; slot <= ItemSlot.Cloak; slot++)
        {
            if (SlotId(slot) == id)
            {
                return slot;
            }
        }

        return null;
    }

    /// <summary>Zero stats stay out: a shield has no Lore and nothing is lost by the row not saying so.</summary>
    public static IReadOnlyList<ItemStat> Stats(in GearStats g)
    {
        // Rows keep this fixed order whatever values are present.
        List<ItemStat> lines = new();
        Add("stat.might", g.Might);
        Add("stat.finesse", g.Finesse);
        Add("stat.lore", g.Lore);
        Add("stat.vigour", g.Vigour);
        Add("stat.health", g.Health);
        Add("stat.stamina", g.Stamina);
        Add("stat.armour", g.ArmourPerMille);
        Add("stat.poise", g.Poise);
        Add("stat.rot_resistance", g.RotResistance);
        Add("stat.crit", g.CritPerMille);
        Add("stat.weight", g.Weight);
        return lines;

        void Add(string key, int value)
        {
            if (value != 0)
            {
                lines.Add(new ItemStat(key, value));
            }
        }
    }
}

/// <summary>The tooltip halves the inventory model cannot: crafting uses and the sell price the item names.</summary>
public sealed class ItemTooltipInfo
{
    public static ItemTooltipInfo Shipped { get; } = new(Calrivan.Client.Ui.Craft.Model.ItemUses.Shipped, ItemCatalog.Shipped);

    private readonly Calrivan.Client.Ui.Craft.Model.ItemUses _uses;
    private readonly ItemCatalog _items;

    public ItemTooltipInfo(Calrivan.Client.Ui.Craft.Model.ItemUses uses, ItemCatalog items)
    {
        _uses = uses;
        _items = items;
    }

    /// <summary>Crafting uses for everything but gear; a price, or a not-sold note, for everything.</summary>
    public IReadOnlyList<TooltipRow> Add(IReadOnlyList<TooltipRow> rows, ItemView item, Calrivan.Client.Localization.Contracts.ILocalizer text)
    {
        // Re-hashes the view's id to find the definition; unknown items get their rows back
        // unchanged.
        uint hash = ContentId.Hash(item.Id);
        if (!_items.TryGet(hash, out ItemDef def))
        {
            return rows;
        }

        List<TooltipRow> lines = new(rows);
        // Uses go right after the subtitle, in the order given; with no subtitle, Index gives 0,
        // so they start at position 1.
        int at = Index(rows, TooltipRowKind.Subtitle) + 1;
        if (item.Kind != ItemKind.Gear)
        {
            foreach ((string header, string value) in _uses.Of(hash, text))
            {
                lines.Insert(at++, new TooltipRow(TooltipRowKind.Use, header, value, 0, "ink", "", "ink-muted"));
            }
        }

        // The price row, or the not-sold note, always goes last.
        lines.Add(Price(def, item.Count, text));
        return lines;
    }

    private static TooltipRow Price(ItemDef def, int count, Calrivan.Client.Localization.Contracts.ILocalizer text)
    {
        if (!def.Sellable)
        {
            return new TooltipRow(TooltipRowKind.Note, text.Get("ui.tooltip.not_sold"), "", 0, "ink-muted", "", "ink-muted");
        }

        // A quarter of base value times count, truncated: base 10 and count 3 gives 30·2500/10000
        // = 7 copper. Long math keeps large stacks from overflowing.
        long copper = (long)def.BaseValue * count * 2500L / 10000L;
        string caption = count > 1 ? text.Get("ui.tooltip.sells_for_n", count) : text.Get("ui.tooltip.sells_for");
        return new TooltipRow(
            TooltipRowKind.Price,
            caption,
            Calrivan.Client.Ui.Vendor.Model.CoinText.Format(copper),
            0,
            "ink",
            "",
            "ink-muted");
    }

    /// <summary>
    /// Returns 0 when no row has the kind.
    /// </summary>
    private static int Index(IReadOnlyList<TooltipRow> rows, TooltipRowKind kind)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Kind == kind)
            {
                return i;
            }
        }

        return 0;
    }
}
