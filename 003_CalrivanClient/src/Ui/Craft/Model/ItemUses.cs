using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.World;
using Calrivan.World.Ports;
using ItemKind = Calrivan.World.Ports.ItemKind;
namespace Calrivan.Client.Ui.Craft.Model;
/// <summary>
/// Draws "What this item is used for" from the same books the server reads.
/// Nothing is restated: a recipe input means rows of <see cref="CraftCatalog"/>,
/// a tool means the books folded by <see cref="CraftCatalog.ToolFor"/>, a
/// herb means <see cref="FoodBook.Of"/>. So the lines cannot drift from the
/// rule they describe.
/// </summary>
public sealed class ItemUses
{
    private readonly CraftCatalog _catalog;
    private readonly ItemCatalog _items;
    private readonly FoodBook _food;
    public ItemUses(CraftCatalog catalog, ItemCatalog items, FoodBook food)
        => (_catalog, _items, _food) = (catalog, items, food);
    /// <summary>The Shipped books: <c>UiHost</c> hands these to the Craft window.</summary>
    public static ItemUses Shipped => s_shipped.Value;
    public static FoodBook ShippedFood => s_shippedFood.Value;
    /// <summary>
    /// Built once on first use. A failed load caches FoodBook.Empty for the rest of the process and
    /// is not retried.
    /// </summary>
    private static readonly Lazy<FoodBook> s_shippedFood = new(() =>
    {
        try
        {
            return new FoodBook(HgContent.Shipped.All<FoodDef>("food"),
                HgContent.Shipped.All<BuffDef>("food"));
        }
        // Same two failures the Craft books fold: a missing table and a
        // malformed one, neither of which may break the window that asks.
        catch (Exception e) when (e is IOException or FormatException
            or InvalidOperationException)
        { return FoodBook.Empty; }
    });
    /// <summary>
    /// Reuses the shipped food book, so both statics share one FoodBook instance.
    /// </summary>
    private static readonly Lazy<ItemUses> s_shipped = new(
        () => new ItemUses(CraftCatalog.Shipped, ItemCatalog.Shipped, s_shippedFood.Value));
    /// <summary>The lines for one held item, as label/value rows.</summary>
    public List<(string Label, string Value)> Of(uint hash, ILocalizer text)
    {
        var lines = new List<(string, string)>();
        var food = _food.Of(hash);
        // Food is checked first and returns at once, so an item in the food book never also gets
        // gear, tool or material lines.
        if (food is not null) { AddFood(lines, food, text); return lines; }
        // An unknown hash gets an empty list, not an error.
        if (!_items.TryGet(hash, out var def)) return lines;
        if (def.Kind == ItemKind.Gear)
        {
            // One spoken pair per carried stat, signed like every panel.
            foreach (var stat in ItemCatalog.Stats(def.Gear))
                lines.Add((text.Get(stat.Key), Calrivan.Client.Ui.Items.StatDeltas.Signed(stat.Key, stat.Value)));
            // Zero or negative durability adds no durability row.
            if (def.MaxDurability > 0)
                lines.Add((text.Get("ui.tooltip.durability"),
                    def.MaxDurability.ToString(CultureInfo.InvariantCulture)));
        }
        else if (_catalog.ToolFor(hash) is { Count: > 0 } skills)
            lines.Add((text.Get("ui.recipes.tool",
                string.Join(", ", skills.Select(k => text.Get(CraftCatalog.SkillKey(k))))), ""));
        else if (def.Kind == ItemKind.Rune)
        {
            // Named by its half's form, not its place in the craft: one line
            // for either half, and lore text when the lexicon names it.
            var lore = _items.NameKeyOf(hash) + ".desc";
            var description = text.Get(lore);
            // A lookup that comes back as the key itself means the lexicon has no lore for this
            // rune, so the line is skipped.
            if (description != lore) lines.Add((description, ""));
            lines.Add((text.Get("ui.tooltip.use_rune"), ""));
        }
        else if (def.Kind == ItemKind.Key)
            lines.Add((text.Get("ui.tooltip.use_key"), ""));
        else if (def.Kind == ItemKind.Material)
        {
            // Each output is named once, however many recipes make it.
            var outputs = _catalog.Recipes
                .Where(x => x.Inputs.Any(i => i.Item == hash))
                .Select(x => text.Get(_items.NameKeyOf(x.OutputHash))).Distinct().ToList();
            // An input that no recipe uses still gets one line, the plain material text.
            lines.Add((outputs.Count > 0
                ? text.Get("ui.recipes.used_in", string.Join(", ", outputs))
                : text.Get("ui.recipes.material"), ""));
        }
        return lines;
    }
    /// <summary>An eaten herb: what it heals, and the buff it grants with its
    /// stats and duration. Every number is the book's, so the prose cannot
    /// outlive a retune.</summary>
    private void AddFood(List<(string Label, string Value)> lines, FoodDef food, ILocalizer text)
    {
        // HealPercent of 0 adds no heal line; HealTicks of 0 reads as an instant heal.
        if (food.HealPercent > 0)
            lines.Add((food.HealTicks > 0
                ? text.Get("ui.recipes.heals_over", food.HealPercent, Duration(food.HealTicks, text))
                : text.Get("ui.recipes.heals", food.HealPercent), ""));
        // Without a buff only the heal line shows, and food with neither yields an empty list.
        if (_food.Buff(food.BuffHash) is { } buff)
        {
            var granted = string.Join(", ", ItemCatalog.Stats(buff.Stats)
                .Select(s => text.Get(s.Key) + " " + StatDeltas.Signed(s.Key, s.Value)));
            // The buff id's colons become dots for the key, so an id "a:b" reads "buff.a.b".
            lines.Add((text.Get("ui.recipes.buff",
                text.Get("buff." + buff.Id.Replace(':', '.')),
                granted, Duration(food.BuffTicks, text)), ""));
        }
    }
    /// <summary>A duration in spoken time, from world ticks — whole minutes
    /// once it reads cleanly.</summary>
    public static string Duration(int ticks, ILocalizer text)
    {
        // One tick is 20 ms, and integer division truncates. For example, 3000 ticks give 60 s,
        // which reads as 1 minute, and 49 ticks give 0 s.
        var seconds = ticks * 20 / 1000;
        // Only whole minutes switch units: 120 s reads "2 minutes", while 90 s stays "90 seconds".
        return seconds >= 60 && seconds % 60 == 0
            ? text.Get("ui.recipes.minutes", seconds / 60)
            : text.Get("ui.recipes.seconds", seconds);
    }
}
