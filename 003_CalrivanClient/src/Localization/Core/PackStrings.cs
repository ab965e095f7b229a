using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Calrivan.Client.Localization.Core;

/// <summary>
/// The installed asset packs' human-facing text, loaded from each pack's own
/// folder. Code names content; packs supply the words
/// a player may see, keyed by the same source strings the localizer receives.
///
/// A pack provides one catalogue of English source text. Translations live
/// in sibling `locale/` folders and resolve through Godot translation
/// machinery. Packs are read in ordinal folder order, and a key defined by
/// more than one catalogue is reported as an error rather than decided by
/// whichever catalogue happened to load last.
/// </summary>
public sealed class PackStrings
{
	/// <summary>The source-language catalogue file inside each pack's locale folder.</summary>
	public const string CatalogueFile = "en.json";

	/// <summary>The folder name that holds translations beside the catalogues.</summary>
	public const string LocaleFolder = "locale";

	/// <summary>
	/// Ordinal keys; never modified after construction.
	/// </summary>
	private readonly Dictionary<string, string> _texts;

	/// <summary>The catalog shipped with the client.</summary>
	public const string ClientCatalogue = "res://locale/en.json";

	private PackStrings(Dictionary<string, string> texts) => _texts = texts;

	/// <summary>
	/// The strings of the client catalogue, or an empty set when
	/// the client runs without one.
	/// </summary>
	public static PackStrings Installed => InstalledStrings.Value;

	/// <summary>Every holding key, ordinally sorted (debug/test access).</summary>
	public IReadOnlyList<string> Keys() => _texts.Keys.OrderBy(key => key, StringComparer.Ordinal).ToArray();

	/// <summary>A string by key; false (and "") when the key is unknown.</summary>
	public bool TryGet(string key, out string text)
	{
		// A null key returns false instead of letting the dictionary throw.
		if (key != null && _texts.TryGetValue(key, out var found))
		{
			text = found;
			return true;
		}

		text = "";
		return false;
	}

	/// <summary>
	/// Load every catalogue under an asset pack root directory.
	/// </summary>
	/// <param name="packsRoot">The directory containing one folder per pack.</param>
	public static PackStrings Load(string packsRoot)
	{
		ArgumentException.ThrowIfNullOrEmpty(packsRoot);

		// Ordinal sorting makes the load order, and therefore which duplicate is reported,
		// independent of the file system and culture. Packs without locale/en.json are skipped.
		return Parse(Directory.GetDirectories(packsRoot)
				.OrderBy(folder => folder, StringComparer.Ordinal)
				.Select(folder => Path.Combine(folder, LocaleFolder, CatalogueFile))
				.Where(File.Exists)
				.Select(path => (path, File.ReadAllText(path))));
	}

	/// <summary>Load the given catalogues.</summary>
	/// <param name="catalogues">Pairs of catalogue source path and JSON text.</param>
	/// <exception cref="FormatException">If a catalog is malformed.</exception>
	public static PackStrings Parse(IEnumerable<(string source, string json)> catalogues)
	{
		ArgumentNullException.ThrowIfNull(catalogues);

		// One dictionary is shared by all catalogues, so a key repeated across packs is detected.
		var texts = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var (source, json) in catalogues)
		{
			AddCatalogue(texts, source, json);
		}

		return new PackStrings(texts);
	}

	private static void AddCatalogue(Dictionary<string, string> texts, string source, string json)
	{
		JsonDocument document;
		try
		{
			document = JsonDocument.Parse(json);
		}
		catch (JsonException exception)
		{
			// Wrapped so that callers catch a single exception type whose message names the file.
			throw new FormatException(source + ": " + exception.Message, exception);
		}

		// The document is disposed once its strings have been copied out into the dictionary.
		using (document)
		{
			if (document.RootElement.ValueKind != JsonValueKind.Object)
			{
				throw new FormatException(source + ": the catalogue is not an object");
			}

			foreach (var entry in document.RootElement.EnumerateObject())
			{
				AddEntry(texts, source, entry);
			}
		}
	}

	private static void AddEntry(
		Dictionary<string, string> texts,
		string source,
		JsonProperty entry)
	{
		if (entry.Value.ValueKind != JsonValueKind.String)
		{
			throw new FormatException(
				source + ": '" + entry.Name + "' is not a string");
		}

		var text = entry.Value.GetString() ?? "";
		// Text that is only whitespace is rejected, but a whitespace key is accepted; only an
		// empty key fails.
		if (entry.Name.Length == 0 || text.Trim().Length == 0)
		{
			throw new FormatException(
				source + ": '" + entry.Name + "' has an empty key or text");
		}

		// This catches repeats within one file as well as across files. Any duplicate fails the
		// whole Parse, so nothing is loaded.
		if (!texts.TryAdd(entry.Name, text))
		{
			throw new FormatException(source + ": '" + entry.Name + "' is defined twice");
		}
	}

	/// <summary>
	/// Built once, on the first read of Installed, and kept for the life of the process.
	/// </summary>
	private static readonly Lazy<PackStrings> InstalledStrings = new(LoadInstalled);

	private static PackStrings LoadInstalled()
	{
		// With no catalogue, every key passes through Source as its own text.
		if (!Godot.FileAccess.FileExists(ClientCatalogue))
			return Empty;
		try
		{
			return Parse([(ClientCatalogue, Godot.FileAccess.GetFileAsString(ClientCatalogue))]);
		}
		catch (FormatException exception)
		{
			// A malformed catalogue is logged and yields no pack strings at all, never a partial
			// set.
			GD.PushError("strings: " + exception.Message);
			return Empty;
		}
	}

	/// <summary>
	/// LoadInstalled reads this only through the Lazy, which runs after the static initializers
	/// have finished.
	/// </summary>
	public static PackStrings Empty { get; } =
		new PackStrings(new Dictionary<string, string>(StringComparer.Ordinal));
}
