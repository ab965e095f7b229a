/*
 * Immutable record pairing a language's display name and ISO code with its catalog, platform codes
 * and word-list ids.
 */
using System.Collections.Generic;

namespace Calrivan.Client.Localization.Contracts;

public sealed record LanguageEntry(
    string DisplayName,
    string IsoCode,
    string CatalogPath,
    string OsLanguage,
    IReadOnlyList<string> PlatformCodes,
    string ProfanityListName,
    string FemaleNamesId,
    string MaleNamesId,
    string SurnamesId);
