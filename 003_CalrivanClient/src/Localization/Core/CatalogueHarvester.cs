/*
 * Collects strings from sources into one set ordered by context, then text, then plural text, and
 * writes them out as a gettext POT with a UTF-8 header. Add skips empty texts and rejects a key
 * whose plural differs from one already held, while exact duplicates collapse in the set. Because
 * WritePot walks the sorted set, the output does not depend on the order sources were added.
 */
namespace Calrivan.Client.Localization.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Localization.Contracts;

/// <summary>
/// Merges one process's manual registrations into a stable PO template.
/// </summary>
public sealed class CatalogueHarvester : ICatalogueHarvester
{
    private readonly SortedSet<ExtractedString> _strings = new(Comparer<ExtractedString>.Create((a, b) =>
    {
        // A null context compares as empty, so null and "" sort and deduplicate as the same
        // context.
        var contextOrder = StringComparer.Ordinal.Compare(a.Context ?? "", b.Context ?? "");
        var textOrder = StringComparer.Ordinal.Compare(a.Text, b.Text);
        // When the comparer returns 0, the set keeps the first entry and ignores the later Add. An
        // ordinal compare puts a null plural before any string.
        return contextOrder != 0 ? contextOrder : textOrder != 0 ? textOrder : StringComparer.Ordinal.Compare(a.PluralText, b.PluralText);
    }));

    public void Add(IStringSource source)
    {
        foreach (var value in source.ExtractStrings())
        {
            if (string.IsNullOrEmpty(value.Text))
            {
                continue;
            }

            // This check scans linearly because the comparer alone would keep "item" with plural
            // "items" and "item" with no plural as two separate entries.
            if (_strings.Any(x => (x.Context ?? "") == (value.Context ?? "") && x.Text == value.Text && x.PluralText != value.PluralText))
            {
                // Strings this source yielded before the conflict stay in the set.
                throw new ArgumentException("A gettext key cannot have conflicting singular/plural definitions.", nameof(source));
            }

            _strings.Add(value);
        }
    }

    public string WritePot()
    {
        var output = new System.Text.StringBuilder("msgid \"\"\nmsgstr \"\"\n\"Content-Type: text/plain; charset=UTF-8\\n\"\n\n");
        foreach (var value in _strings)
        {
            // A null context and an empty context both produce no msgctxt line.
            if (!string.IsNullOrEmpty(value.Context))
            {
                output.Append("msgctxt ").Append(Quote(value.Context)).Append('\n');
            }

            output.Append("msgid ").Append(Quote(value.Text)).Append('\n');
            if (value.PluralText is null)
            {
                output.Append("msgstr \"\"\n\n");
            }
            else
            {
                // Plural entries always get exactly two empty msgstr slots.
                output.Append("msgid_plural ").Append(Quote(value.PluralText)).Append("\nmsgstr[0] \"\"\nmsgstr[1] \"\"\n\n");
            }
        }

        return output.ToString();
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added by the later escapes are not doubled.
    /// For example, a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string text) => "\"" + text
        .Replace("\\", "\\\\", StringComparison.Ordinal)
        .Replace("\"", "\\\"", StringComparison.Ordinal)
        .Replace("\r", "\\r", StringComparison.Ordinal)
        .Replace("\n", "\\n", StringComparison.Ordinal)
        .Replace("\t", "\\t", StringComparison.Ordinal) + "\"";
}
