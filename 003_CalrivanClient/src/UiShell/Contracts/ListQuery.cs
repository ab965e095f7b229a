/*
 * Bundles a list query over T: a sort comparison, filter predicates, word and category extractors,
 * and a page size.
 */
using System;
using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// EntriesPerPage defaults to zero when the caller omits it.
/// </summary>
public sealed record ListQuery<T>(
    Comparison<T> Comparison,
    IReadOnlyList<Func<T, bool>> Filters,
    Func<T, IEnumerable<string>> WordExtractor,
    Func<T, IEnumerable<string>> CategoryExtractor,
    int EntriesPerPage = 0);
