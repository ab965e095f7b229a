/*
 * Keeps the client's languages in a list seeded with English and Swedish, finds entries by ISO
 * code, OS language or platform code, and lets Append add more with blank or repeated ISO codes
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Localization.Contracts;

namespace Calrivan.Client.Localization.Core;

public sealed class LanguageRegistry : ILanguageRegistry
{
    /// <summary>Path to the catalog.</summary>
    public const string SwedishCatalogue = "res://locale/sv.po";

    private readonly List<LanguageEntry> _entries = new();

    public LanguageRegistry()
    {
        _entries.Add(new LanguageEntry("English", "en", "", "en", Array.AsReadOnly(new[] { "english" }), null, null, null, null));
        _entries.Add(new LanguageEntry("Svenska", "sv", SwedishCatalogue, "sv", Array.AsReadOnly(new[] { "swedish" }), null, null, null, null));
        // Entries is a read-only view over the same list, so entries added later by Append show up
        // through it.
        Entries = _entries.AsReadOnly();
    }

    public IReadOnlyList<LanguageEntry> Entries { get; }

    /// <summary>
    /// An unknown code falls back to the first entry (English), never null; ByIso("de") returns the
    /// "en" entry.
    /// </summary>
    public LanguageEntry ByIso(string isoCode) =>
        _entries.FirstOrDefault(x => x.IsoCode == isoCode) ?? _entries[0];

    public LanguageEntry? ByOsLanguage(string osLanguage) =>
        _entries.FirstOrDefault(x => x.OsLanguage == osLanguage);

    public LanguageEntry? ByPlatformCode(string platformCode) =>
        _entries.FirstOrDefault(x => x.PlatformCodes.Contains(platformCode, StringComparer.Ordinal));

    public void Append(LanguageEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (string.IsNullOrWhiteSpace(entry.IsoCode)
            || _entries.Any(x => x.IsoCode == entry.IsoCode))
            throw new ArgumentException("Language ISO codes must be nonempty and unique.", nameof(entry));

        // The platform codes are copied into a fresh read-only array, so later changes to the
        // caller's collection cannot alter the stored entry.
        _entries.Add(entry with { PlatformCodes = Array.AsReadOnly(entry.PlatformCodes.ToArray()) });
    }
}
