namespace Calrivan.Client.Localization.Contracts;

using System.Collections.Generic;

/// <summary>The shipped language set, looked up by ISO code, OS language or platform code.</summary>
public interface ILanguageRegistry
{
    IReadOnlyList<LanguageEntry> Entries { get; }
    LanguageEntry ByIso(string isoCode);
    LanguageEntry ByOsLanguage(string osLanguage);
    LanguageEntry ByPlatformCode(string platformCode);
    /// <summary>
    /// Entries is a read-only view, yet Append can still grow the set after construction.
    /// </summary>
    void Append(LanguageEntry entry);
}
