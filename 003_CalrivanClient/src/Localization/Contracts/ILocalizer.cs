namespace Calrivan.Client.Localization.Contracts;

/// <summary>
/// The localization seam: plain, contextual and plural lookups, and catalogue loading.
/// </summary>
public interface ILocalizer
{
    string Locale { get; }
    string Get(string text);
    string Get(string text, params object[] args);
    string GetContext(string context, string text, params object[] args);
    /// <summary>
    /// n selects the plural form, and args fill the chosen text.
    /// </summary>
    string Plural(string singular, string plural, long n, params object[] args);
    string PluralContext(string context, string singular, string plural, long n, params object[] args);
    bool Load(LanguageEntry entry);
    /// <summary>
    /// The path must be absolute, as its name states.
    /// </summary>
    bool LoadCatalogue(string isoCode, string absolutePath);
}

/// <summary>
/// The plural forms of a catalogue: how many there are and which one a count takes.
/// </summary>
public interface IPluralRules
{
    int FormCount { get; }
    /// <summary>
    /// Maps a count to one of FormCount forms, numbered from zero.
    /// </summary>
    int FormIndex(long n);
    string Header { get; }

}
