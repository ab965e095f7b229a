namespace Calrivan.Client.Localization.Contracts;

using System;

/// <summary>Switches the running client's language and announces the new locale.</summary>
public interface ILanguageSwitcher
{
    /// <summary>
    /// The result tells whether the switch happened. LocaleChanged carries a locale string.
    /// </summary>
    bool Switch(string isoCode);
    event Action<string> LocaleChanged;
}
