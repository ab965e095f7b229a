using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Client.Ui.Items;

/// <summary>
/// One stat row ready to draw. Whether a change is good or bad depends on
/// the stat's meaning, not its sign: only <c>stat.weight</c> inverts it.
/// </summary>
/// <param name="Key">The stat key.</param>
/// <param name="Value">The candidate's reading (per-mille on
/// <see cref="StatDeltas.PerMille"/> stats); zero when it does not carry it.</param>
/// <param name="Delta">Candidate minus worn; zero when nothing is compared.</param>
/// <param name="Compared">Whether there was a worn item to compare to.</param>
public readonly record struct StatDelta(string Key, int Value, int Delta, bool Compared);

/// <summary>
/// The worn-versus-candidate rows of an item's stat block, and the one place
/// that knows how each reading is drawn: <c>stat.armour</c> and
/// <c>stat.crit</c> are per-mille and drawn as "55.0 %", every other reading
/// is a plain integer.
/// </summary>
public static class StatDeltas
{
    private const string PerMilleSuffix = " %";

    /// <summary>Whether the stat is read in per-mille and drawn in tenths of a percent.</summary>
    public static bool PerMille(string key) =>
        key == "stat.armour" || key == "stat.crit";

    /// <summary>Whether the stat is a worse reading the higher it goes.</summary>
    public static bool LowerIsBetter(string key) => key == "stat.weight";

    /// <summary>
    /// The candidate's stats with the worn item's subtracted, key by key —
    /// the candidate's order first, then the worn item's extras. A null
    /// <paramref name="worn"/>, or the item itself, leaves every <c>Delta</c>
    /// at zero and <c>Compared</c> false.
    /// </summary>
    public static IReadOnlyList<StatDelta> Between(ItemView item, ItemView? worn)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Passing the item against itself is treated like having nothing worn.
        bool compare = worn is not null && worn != item;
        var keys = item.Stats.Select(s => s.Key).ToList();
        if (compare)
            keys.AddRange(worn!.Stats.Select(s => s.Key).Where(k => !keys.Contains(k)));
        return keys.Select(k =>
        {
            int value = Value(item, k);
            return new StatDelta(k, value,
                compare ? value - Value(worn!, k) : 0, compare);
        }).ToList();
    }

    /// <summary>One reading drawn the way it is read — "55.0 %", "12".</summary>
    public static string Format(string key, int value)
    {
        // Invariant culture keeps the digits and the minus sign the same in every locale.
        if (!PerMille(key)) return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The sign is split off because C# integer division and remainder keep it: -25 would give
        // "-2.-5"; taking Abs first gives "-2.5 %".
        var sign = value < 0 ? "-" : "";
        value = Math.Abs(value);
        // 550 per-mille becomes "55" + "." + "0" + " %", that is "55.0 %".
        return sign + (value / 10).ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "." + (value % 10).ToString(System.Globalization.CultureInfo.InvariantCulture)
            + PerMilleSuffix;
    }

    /// <summary>
    /// A delta drawn with a leading "+" when positive ("+5.0 %", "-2"), the
    /// number half of <see cref="Cue"/>.
    /// </summary>
    public static string Signed(string key, int value) =>
        (value > 0 ? "+" : "") + Format(key, value);

    /// <summary>
    /// The word and number of a compare read: "ui.compare.up" or
    /// "ui.compare.down" translated through <paramref name="text"/> followed by
    /// the signed delta. A zero delta gives the "ui.compare.same" text when
    /// compared, and an empty string when there was nothing to compare to.
    /// </summary>
    public static string Cue(string key, int delta, bool compared, Func<string, string> text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (delta == 0)
            return compared ? text("ui.compare.same") : "";
        // An armour delta of 50 reads as the translated "ui.compare.up" text, a space, then "+5.0
        // %".
        return text(delta > 0 ? "ui.compare.up" : "ui.compare.down")
            + " " + Signed(key, delta);
    }

    /// <summary>
    /// The palette token a delta is drawn in: "good" when the change is good
    /// for this stat, "bad" when it is not, "ink-muted" when there is no change.
    /// </summary>
    public static string Token(string key, int delta)
    {
        if (delta == 0) return "ink-muted";
        // XOR flips the meaning for weight: a weight delta of +3 gives true ^ true, so false,
        // drawn "bad".
        var better = (delta > 0) ^ LowerIsBetter(key);
        return better ? "good" : "bad";
    }

    private static int Value(ItemView item, string key) =>
        item.Stats.FirstOrDefault(s => s.Key == key)?.Value ?? 0;
}
