using Calrivan.Client.Localization.Contracts;
using Godot;
using System;
using System.Globalization;

namespace Calrivan.Client.Localization.Core;

/// <summary>
/// The game's localizer: Godot's translation system for
/// translations, with pack text as the source language and missing translations
/// falling back to the English source text. Source code owns the
/// English strings; folders under `locale/` may provide additional translated
/// languages.
/// </summary>
public sealed class Localizer : ILocalizer, System.IDisposable
{
	/// <summary>
	/// Null means no catalogue is loaded; Lookup then returns the source text unchanged.
	/// </summary>
	private Translation _translation;

	private readonly PackStrings _packStrings;

	public string Locale { get; private set; } = "en";

	public IPluralRules Rules { get; private set; } = new PluralRules("");

	public Localizer()
		: this(PackStrings.Installed)
	{
	}

	public Localizer(PackStrings packStrings)
	{
		_packStrings = packStrings
			?? throw new ArgumentNullException(nameof(packStrings));
	}

	/// <summary>Localize a source string.</summary>
	/// <param name="text">The source-language text.</param>
	public string Get(string text)
	{
		// Source maps a pack key to its English text; a string that is not a pack key is used as
		// its own source.
		return Lookup("", (Source(text)));
	}

	/// <summary>
	/// Localize a source string with arguments.
	/// </summary>
	/// <param name="text">The source-language text.</param>
	/// <param name="args">Substituted into the result by string.Format.</param>
	public string Get(string text, params object[] args)
	{
		var source = Source(text);
		return Format(Lookup("", source), source, args);
	}

	/// <summary>Localize with a message context.</summary>
	public string GetContext(string context, string text, params object[] args)
	{
		var source = Source(text);
		return Format(Lookup(context, source), source, args);
	}

	private string Source(string text) =>
		_packStrings.TryGet(text, out var packText) ? packText : text;

	/// <summary>
	/// Look text up in the active translation: the translation server when the
	/// context has a message, else the message without context, else the
	/// source text.
	/// </summary>
	/// <param name="context">The message context ("" for none).</param>
	/// <param name="text">The source-language text.</param>
	private string Lookup(string context, string text)
	{
		if (_translation == null)
			return text;
		// A message under the given context wins, then the context-free message, then the source
		// text. For example, GetContext("menu", "Open") with only an uncontexted "Open" entry
		// returns that entry.
		if (((string)_translation.GetMessage(text, context)).Length > 0)
			return TranslationServer.Translate(text, context);
		var message = _translation.GetMessage(text).ToString();
		return !string.IsNullOrEmpty(message) ? message : text;
	}

	/// <summary>Translate a singular/plural pair by the active locale's
	/// Plural-Forms rule; n substitutes for {0} when no arguments are given.</summary>
	public string Plural(string singular, string plural, long n, params object[] args)
		=> PluralContext("", singular, plural, n, args);

	/// <summary>PluralContext with an explicit context (untranslated residue
	/// falls back to the unqualified context).</summary>
	public string PluralContext(string context, string singular, string plural, long n, params object[] args)
	{
		var source = n == 1 ? singular : plural;
		// Negative or int-overflowing counts skip translation and use the English choice. For
		// example, n = -1 selects the plural text.
		if (n < 0 || n > int.MaxValue) // Compare as long: int(n) would overflow for n near Int64.Max.
			return Format(source, source, args is { Length: > 0 } ? args : [n]);
		// n is within 0..int.MaxValue here, so the cast keeps it exact.
		var translated = _translation?.GetPluralMessage(singular, plural, (int)n, context).ToString() ?? "";
		if (translated.Length == 0 && context.Length > 0)
			translated = _translation?.GetPluralMessage(singular, plural, (int)n).ToString() ?? "";
		return Format(translated.Length == 0 ? source : translated,
			source, args is { Length: > 0 } ? args : [n]);
	}

	private static string Format(string translated, string source, object[] args)
	{
		if (args == null || args.Length == 0)
			return translated;
		try
		{
			// Invariant culture keeps number formatting identical in every locale, for example
			// 1234.5 as "1234.5".
			return string.Format(CultureInfo.InvariantCulture, translated, args);
		}
		catch (FormatException)
		{
			// A translation with broken placeholders yields the source text as is, with its
			// placeholders unfilled.
			return source;
		}
	}

	/// <summary>Load a registry entry's catalog; an empty catalog clears overrides.</summary>
	public bool Load(LanguageEntry entry) =>
		entry != null ? LoadCatalogue(entry.IsoCode, entry.CatalogPath) : LoadCatalogue("en", "");

	/// <summary>
	/// Load a catalog through Godot's resource loader and make it the active
	/// translation under the given code, or clear any override when the path
	/// is empty. A bad catalog (plural rules that don't compile) changes
	/// nothing and reports false.
	/// </summary>
	public bool LoadCatalogue(string isoCode, string absolutePath)
	{
		Translation translation = null;
		IPluralRules rules = new PluralRules("");
		// Every failure below returns before _translation changes, so the previous language stays
		// active.
		if (!string.IsNullOrEmpty(absolutePath))
		{
			if (!ResourceLoader.Exists(absolutePath))
				return false;
			try
			{
				translation = ResourceLoader.Load<Translation>(absolutePath, cacheMode: ResourceLoader.CacheMode.Reuse);
				if (translation == null)
					return false;
				// The plural rules may carry a leading "Plural-Forms:" label.
				var header = translation.PluralRulesOverride;
				if (header.StartsWith("Plural-Forms:", StringComparison.Ordinal))
					header = header[13..].Trim();
				// A malformed header throws FormatException, which is caught below.
				rules = new PluralRules(header);
			}
			catch (FormatException)
			{
				return false;
			}
		}
		// The old translation is removed before the new one is added, so this localizer keeps at
		// most one translation registered.
		if (_translation != null)
			TranslationServer.RemoveTranslation(_translation);
		_translation = translation;
		Rules = rules;
		Locale = isoCode;
		if (translation != null)
			TranslationServer.AddTranslation(translation);
		// The locale is set even without a catalogue, so an empty path still switches to isoCode.
		TranslationServer.SetLocale(isoCode);
		return true;
	}

	public void Dispose()
	{
		if (_translation != null)
			TranslationServer.RemoveTranslation(_translation);
		_translation = null;
	}
}
