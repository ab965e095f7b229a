using Godot;

namespace Calrivan.Client.Localization.Format;

/// <summary>The <see cref="UiFormat"/> matching Godot's active locale, building
/// a new one only when that locale changes. A live locale switch therefore
/// reaches every UI call site that reads this, while the common case stays a
/// cached read.</summary>
public static class ActiveUiFormat
{
    /// <summary>
    /// Seeded with For(null) so the first read compares against an instance, not null.
    /// </summary>
    private static UiFormat _format = UiFormat.For(null);

    public static UiFormat Current
    {
        get
        {
            // The locale is resolved on every read so a live switch is seen; only building the
            // UiFormat is cached.
            var locale = LocaleFormats.ForDisplay(
                TranslationServer.GetLocale(), TranslationServer.GetLoadedLocales());
            if (locale != _format.Locale) _format = new UiFormat(locale);
            return _format;
        }
    }
}
