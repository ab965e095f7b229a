/*
 * Decides whether an entry's words satisfy a list screen's search text: the text is split on
 * whitespace, and each piece must occur inside some non-null entry word.
 */
using Calrivan.Client.UiShell.Contracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calrivan.Client.UiShell.Lists;

public sealed class WordFilter : IWordFilter
{
    // Every token of the filter text must appear, case-insensitively under the user's culture, in some word of the entry.
    public bool Matches(string filterText, IEnumerable<string> entryWords)
    {
        ArgumentNullException.ThrowIfNull(filterText);
        ArgumentNullException.ThrowIfNull(entryWords);

        // Null separators split on any whitespace; empty or all-blank text yields no tokens, so
        // every entry matches.
        string[] tokens = filterText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        string[] words = [.. entryWords.Where(word => word != null)];

        foreach (string word in tokens)
        {
            if (AnyCandidateContains(words, word) == false)
                return false;
        }

        return true;
    }

    static bool AnyCandidateContains(IEnumerable<string> candidates, string word)
    {
        CompareInfo comparison = CultureInfo.CurrentCulture.CompareInfo;

        // Substring, not prefix: the token "ron" matches the word "Iron".
        return candidates.Any(candidate => comparison.IndexOf(candidate, word, CompareOptions.IgnoreCase) >= 0);
    }
}
