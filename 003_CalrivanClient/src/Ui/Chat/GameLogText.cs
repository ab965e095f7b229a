/*
 * Turns a GameLogEntry into one localized line of text and picks a colour tag for it. The
 * constructor takes four lookups that map a wire hash to a localization key, and Shipped builds
 * them from the shipped item, craft and quest catalogues. Text switches on the entry kind and
 * resolves subject hashes through those lookups. When a species, skill or quest lookup yields an
 * empty key, it falls back to a generic "someone" or "a quest" key. Colour is static and depends
 * only on the kind and, for items, the grade.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Quests;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Chat;

/// <summary>
/// Renders one GameLogEntry as its line of text. Kept out of the panel and the generic model
/// because both need exactly these words to build the dock, the strip and the notifications,
/// and a line with an armour name on it is not part of a chat history.
/// </summary>
public sealed class GameLogText
{
    private readonly ILocalizer _text;
    private readonly Func<uint, string> _itemKey;
    /// <summary>
    /// For species, skill and quest, an empty result makes Named use its fallback key, while item
    /// keys go to the localizer as they come.
    /// </summary>
    private readonly Func<uint, string> _speciesKey;
    private readonly Func<uint, string> _skillKey;
    private readonly Func<uint, string> _questKey;

    /// <summary>Everything that needs a wire hash reached back for, supplied. No default,
    /// because a catalogue that seemingly resolves every line while naming none of them is
    /// the failure this bundle exists to prevent.</summary>
    public GameLogText(ILocalizer text, Func<uint, string> itemKey, Func<uint, string> speciesKey, Func<uint, string> skillKey, Func<uint, string> questKey)
    {
        // Only the localizer is null-checked, and the four lookups are stored as given.
        _text = text ?? throw new System.ArgumentNullException(nameof(text));
        _itemKey = itemKey;
        _speciesKey = speciesKey;
        _skillKey = skillKey;
        _questKey = questKey;
    }

    /// <summary>What the client this runs on ships with.</summary>
    public static GameLogText Shipped(ILocalizer text)
    {
        ItemCatalog items = ItemCatalog.Shipped;
        Dictionary<uint, string> skills = CraftCatalog.Shipped.Skills.ToDictionary(s => s.Hash, s => CraftCatalog.SkillKey(s.Id));
        // Quests are grouped by hash first, so a duplicated hash keeps the first quest instead of
        // making ToDictionary throw, and that quest's Title serves as the key.
        Dictionary<uint, string> quests = QuestContent.Quests.GroupBy(q => q.Hash).ToDictionary(g => g.Key, g => g.First().Title);
        // A hash missing from either dictionary maps to "", which sends Named to its fallback.
        return new GameLogText(text, items.NameKeyOf, items.SpeciesKeyOf,
            h => skills.TryGetValue(h, out string? v) ? v : "", h => quests.TryGetValue(h, out string? v) ? v : "");
    }

    /// <summary>
    /// Unknown kinds give an empty string. For example, Coins with Amount -1500 picks
    /// "ui.log.coins_out" and formats 1500. For Struck and Guarded, Detail is read as a
    /// CombatOutcome.
    /// </summary>
    public string Text(in GameLogEntry e) => e.Kind switch
    {
        GameLogKind.Loot => Loot(in e),
        GameLogKind.Coins => _text.Get(e.Amount >= 0 ? "ui.log.coins_in" : "ui.log.coins_out",
            CoinText.Format(Math.Abs((long)e.Amount))),
        GameLogKind.Xp => _text.Get("ui.log.xp", Number(e.Amount)),
        GameLogKind.Level => _text.Get("ui.log.level", Number(e.Amount)),
        GameLogKind.SkillXp => _text.Get("ui.log.skill_xp", Named(_skillKey(e.Subject), "ui.log.someone"), Number(e.Amount)),
        GameLogKind.SkillLevel => _text.Get("ui.log.skill_level", Named(_skillKey(e.Subject), "ui.log.someone"), Number(e.Amount)),
        GameLogKind.QuestTaken => _text.Get("ui.log.quest_taken", Quest(e.Subject)),
        GameLogKind.QuestStep => _text.Get("ui.log.quest_step", Quest(e.Subject)),
        GameLogKind.QuestDone => _text.Get("ui.log.quest_done", Quest(e.Subject)),
        GameLogKind.TradeDone => _text.Get("ui.log.trade_done"),
        GameLogKind.TradeItem => _text.Get("ui.log.trade_item", ItemName(e.Item)),
        GameLogKind.Hit or GameLogKind.Killed => HitText(in e),
        GameLogKind.Struck or GameLogKind.Guarded => _text.Get(StrikeKey((CombatOutcome)e.Detail), Other(e.Subject), Number(e.Amount)),
        GameLogKind.Down => _text.Get("ui.log.down", Other(e.Subject)),
        GameLogKind.Revived => _text.Get("ui.log.revived"),
        GameLogKind.Wipe => _text.Get("ui.log.wipe"),
        _ => string.Empty,
    };

    /// <summary>The colour one line is drawn in.</summary>
    public static string Colour(in GameLogEntry e) => e.Kind switch
    {
        GameLogKind.Loot or GameLogKind.TradeItem => GradeColour(in e),
        GameLogKind.Coins or GameLogKind.QuestTaken or GameLogKind.QuestStep or GameLogKind.QuestDone => "quest-ink",
        GameLogKind.Level or GameLogKind.SkillLevel => "attention",
        GameLogKind.Struck or GameLogKind.Down or GameLogKind.Wipe => "bad",
        _ => "ink-muted",
    };

    public string ItemName(in ItemSlotEntry item)
    {
        string name = _text.Get(_itemKey(item.Def));
        // A count of 1 or less gives the bare name. A count of 3 wraps the name and "3" in
        // "ui.log.count".
        return item.Count <= 1 ? name : _text.Get("ui.log.count", name, Number(item.Count));
    }

    /// <summary>
    /// Detail and the item's grade together decide the grade. Fine maps to "good", Masterwork to
    /// "attention", and any other grade to "ink".
    /// </summary>
    private static string GradeColour(in GameLogEntry e) => LootLook.Shared.GradeOf((int)e.Detail, (int)e.Item.Grade) switch
    {
        LootGrade.Fine => "good",
        LootGrade.Masterwork => "attention",
        _ => "ink",
    };

    /// <summary>
    /// Flag picks the pile variant of the loot line.
    /// </summary>
    private string Loot(in GameLogEntry e)
        => _text.Get(e.Flag ? "ui.log.loot_pile" : "ui.log.loot", ItemName(e.Item));

    private string HitText(in GameLogEntry e)
    {
        string foe = Other(e.Subject);
        string line = _text.Get(e.Kind == GameLogKind.Killed ? "ui.log.kill" : "ui.log.hit", foe, Number(e.Amount));
        // The crit note (from Flag) and the affinity note (from Detail) are built, and empty ones
        // are dropped before joining. A crit against a weak foe gives "crit, weak", and a plain
        // hit leaves notes empty.
        string notes = string.Join(", ", new[]
        {
            e.Flag ? _text.Get("ui.log.crit") : "",
            (DamageAffinity)e.Detail switch
            {
                DamageAffinity.Weak => _text.Get("ui.log.weak"),
                DamageAffinity.Resists => _text.Get("ui.log.resists"),
                _ => "",
            },
        }.Where(n => n.Length > 0));
        // With no notes, the plain line is returned without the notes wrapper.
        return notes.Length > 0 ? _text.Get("ui.log.notes", line, notes) : line;
    }

    /// <summary>
    /// Any outcome not listed falls back to "ui.log.hurt".
    /// </summary>
    private static string StrikeKey(CombatOutcome outcome) => outcome switch
    {
        CombatOutcome.Guarded => "ui.log.guarded",
        CombatOutcome.GuardBroken => "ui.log.guard_broken",
        CombatOutcome.Dodged => "ui.log.dodged",
        CombatOutcome.PerfectGuard => "ui.log.perfect_guard",
        CombatOutcome.Evaded => "ui.log.evaded",
        CombatOutcome.Warded => "ui.log.warded",
        CombatOutcome.Countered => "ui.log.countered",
        _ => "ui.log.hurt",
    };

    /// <summary>
    /// Species 0 skips the lookup and goes straight to the "someone" fallback.
    /// </summary>
    private string Other(uint species) => Named(species == 0 ? "" : _speciesKey(species), "ui.log.someone");

    private string Quest(uint quest) => Named(_questKey(quest), "ui.log.a_quest");

    /// <summary>
    /// The localized result has leading whitespace trimmed.
    /// </summary>
    private string Named(string key, string fallbackKey)
        => _text.Get(key.Length > 0 ? key : fallbackKey).TrimStart();

    /// <summary>
    /// Formats with invariant group separators, so 12345 becomes "12,345".
    /// </summary>
    private static string Number(long n) => n.ToString("N0", CultureInfo.InvariantCulture);
}
