namespace Calrivan.Client.Localization.Contracts;

/// <summary>
/// Gameplay-facing localization carries stable identifiers, never display text
/// (architecture.md §8.2).
/// </summary>
public static class LocalizationKeys
{
    /// <summary>The rightful default locale, never a <c>has_locale()</c> probe.</summary>
    public const string DefaultLocale = "en";

    /// <summary>GNU msgctxt separator, the non-printable EOT character.</summary>
    public const char ContextGlue = '\u0004';

    /// <summary>Plural-form separator.</summary>
    public const char PluralGlue = ';';

    /// <summary>Lowercase <c>language_REGION</c> locale separator.</summary>
    public const char RegionSeparator = '_';

    /// <summary>
    /// Null and empty context both give the bare text. Otherwise the key is the context, the EOT
    /// character, then the text, e.g. "menu" + EOT + "Open".
    /// </summary>
    public static string Singular(string? context, string text)
        => string.IsNullOrEmpty(context) ? text : context + ContextGlue + text;
}
