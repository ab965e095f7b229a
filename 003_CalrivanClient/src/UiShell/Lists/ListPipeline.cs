using Calrivan.Client.UiShell.Contracts;
using System;
using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Lists;

// The one list pipeline: stable sort, filters, then the page.
public static class ListPipeline
{
    // Sort the entries, drop the misses, and cut the page — everything a list screen needs to draw.
    public static ListPage<T> Run<T>(IReadOnlyList<T> entries, ListQuery<T> query, string filterText, string category, int page, IWordFilter words)
    {
        List<T> filtered = [];

        foreach (T entry in StableSort(entries, query.Comparison))
        {
            if (Passes(entry, query, filterText, category, words))
                filtered.Add(entry);
        }

        int pageCount = PageCount(filtered.Count, query.EntriesPerPage);
        // With no pages the upper bound is Max(0, -1) = 0, so an empty list reports page 0. A page
        // past the end shows the last page: 23 entries at 10 per page give 3 pages, and page 7
        // becomes 2.
        int clamped = Math.Clamp(page, 0, Math.Max(0, pageCount - 1));

        return new ListPage<T>(filtered.AsReadOnly(), Slice(filtered, clamped, query.EntriesPerPage), clamped, pageCount);
    }

    // List.Sort is unstable, so equal keys fall back to the catalogue order.
    public static List<T> StableSort<T>(IReadOnlyList<T> entries, Comparison<T> comparison)
    {
        List<(T Entry, int Order)> sorted = new(entries.Count);

        for (int i = 0; i < entries.Count; i++)
            sorted.Add((entries[i], i));

        // A null comparison keeps the catalogue order unchanged.
        if (comparison != null)
        {
            sorted.Sort((left, right) =>
            {
                int rank = comparison(left.Entry, right.Entry);
                // Ties fall back to the original index, which keeps this sort stable even though
                // List.Sort is not.
                return rank != 0 ? rank : left.Order.CompareTo(right.Order);
            });
        }

        List<T> ordered = new(sorted.Count);

        foreach ((T entry, _) in sorted)
            ordered.Add(entry);

        return ordered;
    }

    // The entries the query's filters keep, in catalogue order, regardless of text box and category.
    public static List<T> Listable<T>(IReadOnlyList<T> entries, ListQuery<T> query)
    {
        List<T> listable = new(entries.Count);

        foreach (T entry in entries)
        {
            if (PassesFilters(entry, query))
                listable.Add(entry);
        }

        return listable;
    }

    // Every filter must pass; the empty collection says yes — the trivial query drops nothing.
    static bool PassesFilters<T>(T entry, ListQuery<T> query)
    {
        foreach (Func<T, bool> filter in query.Filters)
        {
            if (filter(entry) == false)
                return false;
        }

        return true;
    }

    // Filters first; the text box wins over the category when there is both.
    public static bool Passes<T>(T entry, ListQuery<T> query, string filterText, string category, IWordFilter words)
    {
        if (PassesFilters(entry, query) == false)
            return false;

        // Whitespace-only text counts as no text, so the category applies instead.
        return string.IsNullOrWhiteSpace(filterText) == false
            ? MatchesWords(entry, query, filterText, words)
            : MatchesCategory(entry, query, category);
    }

    static bool MatchesWords<T>(T entry, ListQuery<T> query, string filterText, IWordFilter words)
    {
        // With no word extractor, any text matches every entry.
        return query.WordExtractor == null || words.Matches(filterText, query.WordExtractor(entry));
    }

    static bool MatchesCategory<T>(T entry, ListQuery<T> query, string category)
    {
        // A null category or no category extractor lets every entry through.
        if (category == null || query.CategoryExtractor == null)
            return true;

        return InCategory(query.CategoryExtractor(entry), category);
    }

    // A category's path plus every path under it.
    public static bool InCategory(IEnumerable<string> tags, string path)
    {
        foreach (string tag in tags)
        {
            // The "/" suffix limits matches to real sub-paths. Path "tools" matches "tools/axes"
            // but not "toolset".
            if (tag == path || tag.StartsWith(path + "/", StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    public static int PageCount(int filtered, int entriesPerPage)
    {
        // This rounds up: 23 entries at 10 per page give (23 + 9) / 10 = 3. A size of zero or less
        // means one page holding everything, or no pages when nothing is left.
        if (entriesPerPage > 0)
            return (filtered + entriesPerPage - 1) / entriesPerPage;

        return filtered == 0 ? 0 : 1;
    }

    static IReadOnlyList<T> Slice<T>(List<T> filtered, int page, int entriesPerPage)
    {
        if (entriesPerPage <= 0)
            return filtered.AsReadOnly();

        int start = page * entriesPerPage;
        // A start past the end leaves count at zero or below, and the page comes out empty.
        int count = Math.Min(entriesPerPage, filtered.Count - start);

        return count <= 0 ? Array.Empty<T>() : filtered.GetRange(start, count).AsReadOnly();
    }
}
