namespace Calrivan.Client.Ui.Items;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrivan.Client.Localization;
using Calrivan.Client.Localization.Contracts;

/// <summary>One block of a tooltip (ui.md:1181-1186): a named stat with a
/// signed current-vs-equipped delta, or — for a consumable, whose read is
/// its use text — the use text with no comparison at all.</summary>
public sealed record TooltipRow(
    TooltipRowKind Kind,
    string Label,
    string Value = "",
    int Delta = 0,
    /// <summary>The paint-only colour token of the row's label.</summary>
    string ColourToken = "ink",
    /// <summary>The non-colour carrier shown beside a changed stat, so a
    /// delta is never read through colour alone. Empty where a row has
    /// none.</summary>
    string Cue = "",
    string CueToken = "ink-muted");

/// <summary>The rows of the one description block for any item a player
/// can look at (ui.md:1318-1323): the name, the band or rarity tag with
/// the slot, stat lines with their compared delta, the property and
/// maker's mark lines, durability, rune sockets and the stack count. The
/// builder is pure — one <see cref="TooltipRow"/> list, so the same
/// lines drive the Godot panel and any headless page.
///
/// <para><b>Colour is never the only carrier</b>: a changed stat carries
/// its delta through its cue text as well as its colour.</para>
/// </summary>
public static class ItemTooltipRows
{
    /// <summary>The rows for <paramref name="item"/>, compared against
    /// the one it replaces, or against nothing when
    /// <paramref name="compare"/> is off (ui.md:1244-1249 — holding a
    /// key narrows to one item, shown alone).</summary>
    public static IReadOnlyList<TooltipRow> Build(
        ItemView item, ItemView? equipped, ILocalizer text, bool compare = true)
    {
        // A null item or localizer fails here, before any row is built.
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(text);
        // A workmanship band above zero takes the title colour over rarity, so a band-0 item is
        // coloured by its rarity alone.
        var rows = new List<TooltipRow>
        {
            new(TooltipRowKind.Title, text.Get(item.NameKey), ColourToken: item.Band > 0 ? BandToken(item.Band) : RarityToken(item.Rarity)),
            new(TooltipRowKind.Subtitle, Subtitle(item, text), ColourToken: "ink-muted"),
        };

        // An item is never compared against itself, so hovering the equipped piece shows its own
        // stats with no comparison note.
        var vs = equipped is not null && equipped != item ? equipped : null;
        // With compare off, the stats are still listed but are computed against nothing rather
        // than the equipped item.
        foreach (var delta in StatDeltas.Between(item, compare ? vs : null))
        {
            rows.Add(new TooltipRow(
                TooltipRowKind.Stat,
                text.Get(delta.Key),
                StatDeltas.Signed(delta.Key, delta.Value),
                delta.Delta,
                Cue: StatDeltas.Cue(delta.Key, delta.Delta, delta.Compared, k => text.Get(k)),
                CueToken: StatDeltas.Token(delta.Key, delta.Delta)));
        }

        // An empty property key means the item has no property, and no line is shown.
        if (item.PropertyKey.Length > 0)
        {
            rows.Add(new TooltipRow(
                TooltipRowKind.Note,
                text.Get("ui.tooltip.property", text.Get(item.PropertyKey)),
                ColourToken: "accent"));
        }

        // The maker's mark names its maker (ui.md:1228, gear-items.md:
        // 189-190). The named line reads through the ONE I18N key with
        // its slot — the same localize-then-interpolate shape the rows
        // above use, a maker's name being authored content (gen.md:763-
        // 767). An empty name falls back to the bare key.
        if (item.MakersMark)
        {
            rows.Add(new TooltipRow(
                TooltipRowKind.Note,
                item.MakerName.Length > 0
                    ? text.Get("ui.tooltip.made_by", item.MakerName)
                    : text.Get("ui.tooltip.makers_mark"),
                ColourToken: "ink-muted"));
        }

        // The compared or compare-off note appears only when a distinct equipped item exists; with
        // nothing to compare against, neither line shows.
        if (vs is not null)
        {
            rows.Add(compare
                ? new TooltipRow(TooltipRowKind.Note, text.Get("ui.tooltip.compared", text.Get(vs.NameKey)), ColourToken: "ink-muted")
                : new TooltipRow(TooltipRowKind.Note, text.Get("ui.tooltip.compare_off"), ColourToken: "ink-muted"));
        }

        // Durability reads back as current / max, the whole row hidden on
        // items with no wear at all. A broken item reads as a warning note,
        // a nearly broken one in gold, and a damaged one also says where to
        // go for repair.
        if (item.MaxDurability > 0)
        {
            // Numbers are formatted with the invariant culture so digits never pick up a locale's
            // grouping marks.
            var cur = item.Durability.ToString(CultureInfo.InvariantCulture);
            var max = item.MaxDurability.ToString(CultureInfo.InvariantCulture);
            // Zero or negative durability counts as broken. It reads as a note rather than a Stat
            // row, so it never lines up with the value column.
            if (item.Durability <= 0)
            {
                rows.Add(new TooltipRow(TooltipRowKind.Note, text.Get("ui.tooltip.broken", cur, max), ColourToken: "bad"));
            }
            else
            {
                rows.Add(new TooltipRow(
                    TooltipRowKind.Stat,
                    text.Get("ui.tooltip.durability"),
                    cur + " / " + max,
                    ColourToken: DurabilityPipRule.NearlyBroken(item.Durability, item.MaxDurability) ? "quest-gold" : "ink"));
            }

            // Damaged is a separate flag from the durability numbers, and the repair note follows
            // either the broken or the current / max row.
            if (item.Damaged)
            {
                rows.Add(new TooltipRow(TooltipRowKind.Note, text.Get("ui.tooltip.repair_where"), ColourToken: "ink-muted"));
            }
        }

        if (item.RuneSlots > 0)
        {
            rows.Add(new TooltipRow(TooltipRowKind.Section, text.Get("ui.tooltip.runes")));
            // One row per socket. Runes past RuneSlots are never shown.
            for (var i = 0; i < item.RuneSlots; i++)
            {
                // A socket past the end of Runes takes the default rune, which has to read as
                // Empty so the slot shows as open.
                var rune = i < item.Runes.Count ? item.Runes[i] : default;
                rows.Add(rune.Empty
                    ? new TooltipRow(TooltipRowKind.Note, text.Get("ui.tooltip.rune_empty"), ColourToken: "ink-muted")
                    : new TooltipRow(
                        TooltipRowKind.Stat,
                        text.Get(rune.NameKey),
                        text.Get("ui.tooltip.rune_cost", rune.Cost.ToString(CultureInfo.InvariantCulture)),
                        ColourToken: "accent"));
            }
        }

        // The count and the maximum both fill the stack key, for example 7 and 20.
        if (item.Stacks)
        {
            rows.Add(new TooltipRow(
                TooltipRowKind.Note,
                text.Get("ui.tooltip.stack", item.Count.ToString(CultureInfo.InvariantCulture), item.StackMax.ToString(CultureInfo.InvariantCulture)),
                ColourToken: "ink-muted"));
        }

        return rows;
    }

    /// <summary>How many rows of a built list carry their meaning in colour
    /// alone: a non-zero delta with no cue beside it.</summary>
    public static int ColourOnlyRows(IEnumerable<TooltipRow> rows)
        => rows.Count(r => r.Delta != 0 && r.Cue.Length == 0);

    /// <summary>A rarity's colour token (ui.md:1447-1448) — Common the
    /// plain ink (paired with the word in the band tag),
    /// Fine the good green.</summary>
    public static string RarityToken(ItemRarity rarity) => rarity switch
    {
        ItemRarity.Fine => "good",
        _ => "ink",
    };

    /// <summary>A workmanship band's tooltip colour token (ui.md:1451-
    /// 1452, :1454): plain a neutral
    /// ink, Fine the established good green, Masterwork the gilt token
    /// (ui.md:93-94).</summary>
    public static string BandToken(int band) => band switch
    {
        >= 2 => "quest-gold",
        1 => "good",
        _ => "ink",
    };

    /// <summary>A workmanship band's I18N key (gear-items.md:107-118):
    /// plain, Fine or Masterwork — the band name is
    /// part of the cue, never colour alone (ui.md:1320).</summary>
    public static string BandKey(int band) => band switch
    {
        >= 2 => "item.band.masterwork",
        1 => "item.band.fine",
        _ => "item.band.plain",
    };

    /// <summary>A rarity's I18N key (ui.md:1447-1448) — readable
    /// always beside its token.</summary>
    public static string RarityKey(ItemRarity rarity) => rarity switch
    {
        ItemRarity.Fine => "item.rarity.fine",
        _ => "item.rarity.common",
    };

    /// <summary>The kind's own I18N key — the one site a new
    /// <see cref="ItemKind"/> member forces this switch to grow
    /// (ui.md:1554-1555).</summary>
    public static string KindKey(ItemKind kind) => kind switch
    {
        ItemKind.Gear => "item.kind.gear",
        ItemKind.Consumable => "item.kind.consumable",
        ItemKind.Key => "item.kind.key",
        _ => "item.kind.material",
    };

    /// <summary>One number, signed for its sense (a positive carries an
    /// explicit plus).</summary>
    public static string Signed(int value) => value > 0
        ? "+" + value.ToString(CultureInfo.InvariantCulture)
        : value.ToString(CultureInfo.InvariantCulture);

    private static string Subtitle(ItemView item, ILocalizer text)
    {
        // Gear names its equip slot, and anything without a slot names its kind instead.
        var slot = item.EquipSlot.Length > 0 ? text.Get("slot." + item.EquipSlot) : text.Get(KindKey(item.Kind));
        // The band word is used when the band is above zero, otherwise the rarity word, matching
        // the title colour choice.
        var band = text.Get(item.Band > 0 ? BandKey(item.Band) : RarityKey(item.Rarity));
        // The separator is fixed and not localized. The result has the shape band, then " · ",
        // then the slot.
        return band + " · " + slot;
    }
}
