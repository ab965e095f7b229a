using System;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Localization.Core;

/// <summary>
/// Changes the client language at runtime (the settings-menu button) and
/// remembers the choice. On construction the saved language is loaded into the
/// localizer; switching re-loads the translation, updates the saved language,
/// and announces <see cref="LocaleChanged"/> so live screens can re-apply their text.
/// </summary>
public sealed class LanguageSwitcher : ILanguageSwitcher
{
    private readonly ISettingsStore _settings;
    private readonly ILocalizer _localizer;
    private readonly ILanguageRegistry _registry;

    public LanguageSwitcher(ISettingsStore settings, ILocalizer localizer, ILanguageRegistry registry)
    {
        _settings = settings;
        _localizer = localizer;
        _registry = registry;
        // A saved code that is no longer registered loads English through the ByIso fallback.
        _localizer.Load(_registry.ByIso(settings.Current.Identity.LocaleCode));
    }

    public event Action<string> LocaleChanged;

    public bool Switch(string isoCode)
    {
        var language = _registry.ByIso(isoCode);
        // ByIso never returns null, so a mismatch means English was substituted for an
        // unregistered code.
        if (language.IsoCode != isoCode)
            return false; // Unknown code (e.g. a locale that's gone).
        // Returns before Load, so re-selecting the saved language never reloads its catalogue.
        if (_settings.Current.Identity.LocaleCode == isoCode)
            return true; // Already it; nothing to do or say.
        // Loads before saving, so a failed catalogue leaves both the settings and the active
        // translation untouched.
        if (!_localizer.Load(language))
            return false; // A broken catalogue changes nothing rather than mixing languages.

        _settings.Update(s => s with { Identity = s.Identity with { LocaleCode = isoCode } });
        _settings.Save();
        // Raised only after Save, so handlers already see the new code persisted.
        LocaleChanged?.Invoke(isoCode);
        return true;
    }
}
