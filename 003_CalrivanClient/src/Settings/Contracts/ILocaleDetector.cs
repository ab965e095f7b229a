/*
 * Picks a locale from platform and OS language among available ones.
 */
using System.Collections.Generic;

namespace Calrivan.Client.Settings.Contracts;

public interface ILocaleDetector
{
    public string Detect(string platformLanguage, string osLanguage, IReadOnlyList<string> availableLocales);
}
