using System;
using System.Collections.Generic;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.Store;

/// <summary>The §8.1 detector — platform language when there is one, else the OS language, #48 — ported from the deleted loop.</summary>
public sealed class LocaleDetector : ILocaleDetector
{
    /// <summary>The engine-neutral fallback — the only guaranteed English locale (#48).</summary>
    public const string English = "en";

    /// <inheritdoc/>
    public string Detect(
        string? platformLanguage,
        string? osLanguage,
        IReadOnlyList<string> availableLocales)
    {
        // Platform first — its values are canonical ISO 639-1; OS only when the platform gives none — its values are
        // platform-specific (e.g. "Japanese (Japan)" on Windows) and need normalising (#48). KD-37.

        return (platformLanguage is null
                ? Match(osLanguage, availableLocales)
                : Match(platformLanguage, availableLocales))
            ?? English;
    }

    /// <summary>
    /// Match one source — exact normalised code first, then language-prefix for sub-locales; <c>null</c> on no match.
    /// </summary>
    private static string? Match(string? language, IReadOnlyList<string> available)
    {
        // A blank but non-null platform language still shuts out the OS language in Detect, so the
        // result is English.
        if (string.IsNullOrWhiteSpace(language))
            return null;

        // For example, "pt-BR" becomes "pt_br", and the prefix below is "pt".
        var requested = Normalise(language);
        foreach (var candidate in available)
        {
            // The candidate is returned as written in the list, with its own casing and separator.
            if (Normalise(candidate) == requested)
                return candidate;
        }

        var dash = requested.IndexOf('_');
        var prefix = dash < 0 ? requested : requested[..dash];
        // The second pass takes a plain-language entry, so "pt_br" falls back to an available
        // "pt".
        foreach (var candidate in available)
        {
            if (Normalise(candidate) == prefix)
                return candidate;
        }

        // The third pass takes any sub-locale of the language, so "pt" matches "pt-PT". The first
        // one in list order wins.
        foreach (var candidate in available)
        {
            var normalised = Normalise(candidate);
            var sub = normalised.IndexOf('_');
            if ((sub < 0 ? normalised : normalised[..sub]) == prefix)
                return candidate;
        }

        return null;
    }

    private static string Normalise(string code) =>
        code.Trim().Replace('-', '_').ToLowerInvariant();
}
