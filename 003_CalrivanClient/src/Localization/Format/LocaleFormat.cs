namespace Calrivan.Client.Localization.Format;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// The pattern fields are composite format strings. NegativePattern and PercentPattern put the
/// unsigned text in {0}. CurrencyPattern puts the amount in {0} and the symbol in {1}. A GroupSize
/// of zero or less turns digit grouping off.
/// </summary>
public sealed record LocaleFormat(
    string Language,
    string DecimalSeparator,
    string GroupSeparator,
    int GroupSize,
    string NegativePattern,
    string CurrencySymbol,
    string CurrencyPattern,
    string PercentPattern);

/// <summary>
/// The settled built-in formats for the shipped languages. Every element is a
/// render choice and may change without touching gameplay data.
/// </summary>
public static class LocaleFormats
{
    private const string NoBreakSpace = "\u00A0";
    private const string NarrowNoBreakSpace = "\u202F";
    private const string MinusSign = "−";
    /// <summary>
    /// The no-break space keeps amount and symbol on one line: "12,50 €" never wraps between them.
    /// </summary>
    private const string SymbolAfter = "{0}" + NoBreakSpace + "{1}";
    private const string PercentAfterSpace = "{0}" + NoBreakSpace + "%";

    /// <summary>
    /// "{1}{0}" puts the symbol before the amount, and the negative pattern wraps the whole result:
    /// "-$12.50".
    /// </summary>
    public static readonly LocaleFormat English = new("en", ".", ",", 3, "-{0}", "$", "{1}{0}", "{0}%");
    public static readonly LocaleFormat German = new("de", ",", ".", 3, "-{0}", "\u20AC", SymbolAfter, PercentAfterSpace);
    /// <summary>
    /// Swedish negatives use the Unicode minus sign, not a hyphen.
    /// </summary>
    public static readonly LocaleFormat Swedish = new("sv", ",", NoBreakSpace, 3, MinusSign + "{0}", "kr", SymbolAfter, PercentAfterSpace);
    public static readonly LocaleFormat French = new("fr", ",", NarrowNoBreakSpace, 3, "-{0}", "\u20AC", SymbolAfter, PercentAfterSpace);

    /// <summary>Any locale tag. Unshipped languages defer to English until they bring their own settled table.</summary>
    public static LocaleFormat For(string locale)
        => ByLanguage.TryGetValue(Language(locale), out var format) ? format : English;

    /// <summary>
    /// The format for the interface text the HUD is showing. A locale without a
    /// loaded catalogue keeps English rendering.
    /// </summary>
    public static LocaleFormat ForDisplay(string activeLocale, IEnumerable<string> loadedLocales)
        => HasCatalogue(Language(activeLocale), loadedLocales) ? For(activeLocale) : English;

    /// <summary>
    /// Only the language parts are compared, so a loaded "de_AT" catalogue also covers an active
    /// "de_DE". An empty list gives false, which means English.
    /// </summary>
    private static bool HasCatalogue(string language, IEnumerable<string> loadedLocales)
    {
        foreach (var locale in loadedLocales)
        {
            if (Language(locale) == language)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The language part of a gettext locale tag, lowercased.</summary>
    public static string Language(string locale)
    {
        if (string.IsNullOrEmpty(locale))
        {
            return "";
        }

        // Both separator styles cut at the first one: "pt_BR" and "pt-BR" both give "pt". A null
        // or empty tag gives "", which matches no table entry.
        var cut = locale.IndexOfAny(['_', '-']);
        if (cut >= 0)
        {
            locale = locale[..cut];
        }

        return locale.ToLowerInvariant();
    }

    /// <summary>
    /// This is declared after the format fields because static initializers run in text order.
    /// Moved above them, it would be built from nulls.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LocaleFormat> ByLanguage =
        new Dictionary<string, LocaleFormat>
        {
            [English.Language] = English,
            [German.Language] = German,
            [Swedish.Language] = Swedish,
            [French.Language] = French,
        };
}

/// <summary>
/// One locale's rendering of gameplay numbers. Stateless: build one from a
/// locale tag or from the active game locale, then format through it.
/// </summary>
public sealed class UiFormat
{
    private const int MoneyDecimals = 2;
    private const int MaxDecimals = 6;
    private const string DeltaPlus = "+";
    private const string DeltaMinus = "−";

    public UiFormat(LocaleFormat locale)
    {
        Locale = locale ?? throw new ArgumentNullException(nameof(locale));
    }

    public LocaleFormat Locale { get; }

    /// <summary>The format for any locale tag.</summary>
    public static UiFormat For(string locale) => new(LocaleFormats.For(locale));

    public string Count(long value) => Signed(value, Grouped(Magnitude(value)));

    /// <summary>Amounts in hundredths, shown with two decimals.</summary>
    public string Money(long cents) => Signed(cents, Fixed(Magnitude(cents), MoneyDecimals));

    /// <summary>The locale's own symbol, placed by the locale's pattern.</summary>
    public string Currency(long cents) => Currency(cents, Locale.CurrencySymbol);

    /// <summary>For economies that bring their own glyph instead of the locale's.</summary>
    public string Currency(long cents, string symbol)
    {
        var amount = Fixed(Magnitude(cents), MoneyDecimals);
        return Signed(cents, Pattern(Locale.CurrencyPattern, amount, symbol));
    }

    /// <summary>
    /// Scaled the way the gameplay numbers are scaled: a share of 3456 with two
    /// places reads "34.56%" in English, so zero places gives whole-number
    /// percent readouts.
    /// </summary>
    public string Percent(long percent) => Percent(percent, 0);

    public string Percent(long scaledPercent, int decimals)
    {
        var amount = Fixed(Magnitude(scaledPercent), decimals);
        return Signed(scaledPercent, Pattern(Locale.PercentPattern, amount));
    }

    /// <summary>
    /// A change wears its sign: "+3", "−3", or nothing at zero.
    /// </summary>
    public string SignedDelta(long change) => Delta(change, Grouped(Magnitude(change)));

    public string SignedMoneyDelta(long cents) => Delta(cents, Fixed(Magnitude(cents), MoneyDecimals));

    /// <summary>
    /// Only negatives take the locale pattern. Zero and positives pass through unchanged.
    /// </summary>
    private string Signed(long value, string unsignedText)
        => value < 0 ? Pattern(Locale.NegativePattern, unsignedText) : unsignedText;

    /// <summary>
    /// Deltas ignore the locale's negative pattern and always use these two signs. Zero gets no
    /// sign.
    /// </summary>
    private static string Delta(long change, string unsignedText)
        => change > 0 ? DeltaPlus + unsignedText : change < 0 ? DeltaMinus + unsignedText : unsignedText;

    /// <summary>
    /// The unsigned size of a value, long.MinValue included, so current values
    /// and deltas obey one rule.
    /// </summary>
    private static ulong Magnitude(long value)
        => value >= 0 ? (ulong)value : (ulong)(-(value + 1) + 1);

    private static readonly string[] MonthNames =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December",
    ];

    /// <summary>Every key <see cref="Date"/> uses, for becoming the shipped catalogue's numbered references.</summary>
    public static IEnumerable<string> SourceTexts()
    {
        foreach (var month in MonthNames)
        {
            yield return month;
        }

        yield return DateSource;
    }

    /// <summary>
    /// This is both the catalogue key and the layout used when no translation replaces it.
    /// </summary>
    public const string DateSource = "{0}, Year {1}";

    /// <summary>
    /// Month and year as a whole: "{0}, Year {1}" over the catalogued month
    /// name, with the year rendering as any other count. For the shipped
    /// catalogues the key is a reference name, so the word and the layout are
    /// each numbered per locale; a server that strings a date together from
    /// words and numbers cannot be translated this way (ADR 0073).
    /// </summary>
    public static string Date(Calrivan.Client.Localization.Contracts.ILocalizer localizer, int month, long year)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        if (month < 1 || month > MonthNames.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(month));
        }

        // Months are 1-based, so 0 or 13 throw. The month name is translated first and then passed
        // as an argument to the translated layout.
        return localizer.Get(DateSource, localizer.Get(MonthNames[month - 1]), year);
    }

    private string Fixed(ulong magnitude, int decimals)
    {
        if (decimals < 0 || decimals > MaxDecimals)
        {
            throw new ArgumentOutOfRangeException(nameof(decimals));
        }

        if (decimals == 0)
        {
            return Grouped(magnitude);
        }

        // Fixed keeps decimals at 6 or fewer, so the power of ten always fits in a ulong.
        var divisor = PowerOfTen(decimals);
        // The fraction is zero-padded to the decimals width: 1205 cents with 2 places gives "12"
        // and "05", and 5 cents gives "0" and "05".
        var fraction = (magnitude % divisor).ToString("D" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        return Grouped(magnitude / divisor) + Locale.DecimalSeparator + fraction;
    }

    private string Grouped(ulong whole)
    {
        var digits = whole.ToString(CultureInfo.InvariantCulture);
        var size = Locale.GroupSize;
        // Values no longer than one group come back without separators.
        if (size <= 0 || digits.Length <= size)
        {
            return digits;
        }

        var builder = new System.Text.StringBuilder(digits.Length * 2);
        // The head holds the leading digits that don't fill a group. 1234567 with size 3 has a
        // head of 1, giving "1,234,567". 123456 has a remainder of 0, raised to 3, giving
        // "123,456".
        var head = digits.Length % size;
        if (head == 0)
        {
            head = size;
        }

        builder.Append(digits, 0, head);
        for (var cut = head; cut < digits.Length; cut += size)
        {
            builder.Append(Locale.GroupSeparator).Append(digits, cut, size);
        }

        return builder.ToString();
    }

    private static ulong PowerOfTen(int exponent)
    {
        ulong value = 1;
        for (var step = 0; step < exponent; step++)
        {
            value *= 10;
        }

        return value;
    }

    /// <summary>
    /// The invariant culture is used because the arguments are already rendered text, so only the
    /// pattern's layout applies.
    /// </summary>
    private static string Pattern(string pattern, params object[] args)
        => string.Format(CultureInfo.InvariantCulture, pattern, args);
}

/// <summary>
/// The built-in formats' own phrases as a shippable source.
/// </summary>
public sealed class UiFormatStrings : Calrivan.Client.Localization.Contracts.IStringSource
{
    public IEnumerable<Calrivan.Client.Localization.Contracts.ExtractedString> ExtractStrings()
    {
        foreach (var text in UiFormat.SourceTexts())
        {
            // Format phrases are extracted with no context and no plural.
            yield return new(null, text, null);
        }
    }
}
