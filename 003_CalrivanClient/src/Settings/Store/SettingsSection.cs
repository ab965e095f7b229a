using Calrivan.Client.Settings.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;

namespace Calrivan.Client.Settings.Store;

// One persisted settings section: the block and key it is stored under, its default, and the delegates
// it is written, read and cleaned through.
public abstract class SettingsSection
{
	/// <summary>
	/// Empty names are refused, since group and key together place the section in the file and in
	/// the duplicate check.
	/// </summary>
	protected SettingsSection(string group, string key)
	{
		ArgumentException.ThrowIfNullOrEmpty(group);
		ArgumentException.ThrowIfNullOrEmpty(key);
		Group = group;
		Key = key;
	}

	// The block the section is read from and written to.
	public string Group { get; }

	// The key the settings record is stored under inside its block.
	public string Key { get; }

	// The settings record the section holds.
	public abstract Type Type { get; }

	// The value 'Defaults' puts in the collection, also the fallback of a read when nothing earlier did.
	internal abstract object Default { get; }

	// The record's JSON object: the section body, independent of which key the block puts it under.
	internal abstract JsonObject Write(object value);

	// The body back into a record, given the value held before it.
	internal abstract object Read(SettingsReader reader, JsonObject json, object earlier);

	// Cleans a value before it is held.
	internal abstract object Sanitise(object value);

	// The migrations this section owns. Empty when none.
	public IReadOnlyList<SettingsMigration> Migrations { get; init; } = Array.Empty<SettingsMigration>();
}

// 'read' receives the value held before, so a stored block is read over it rather than over the
// constructor's default.
public sealed class SettingsSection<T> : SettingsSection where T : class
{
	private readonly T _default;
	private readonly Func<T, JsonObject> _write;
	private readonly Func<SettingsReader, JsonObject, T, T> _read;

	public SettingsSection(string group, string key, T defaultValue, Func<T, JsonObject> write, Func<SettingsReader, JsonObject, T, T> read)
		: base(group, key)
	{
		// The default is never null, because it stands in wherever the collection holds nothing
		// for this type.
		_default = defaultValue ?? throw new ArgumentNullException(nameof(defaultValue));
		_write = write ?? throw new ArgumentNullException(nameof(write));
		_read = read ?? throw new ArgumentNullException(nameof(read));
	}

	// How a value read from storage is cleaned before it is held; none leaves it as it is.
	public Func<T, T>? Clean { get; init; }

	public override Type Type => typeof(T);

	internal override object Default => _default;

	/// <summary>
	/// The object arguments are cast to T, so a value of another type throws InvalidCastException
	/// here.
	/// </summary>
	internal override JsonObject Write(object value) => _write((T)value);
	internal override object Read(SettingsReader reader, JsonObject json, object earlier) => _read(reader, json, (T)earlier);
	internal override object Sanitise(object value) => Clean is null ? value : Clean((T)value);
}

// The registered sections, in registration order: the order 'Defaults' fills the collection in.
public static class SettingsSections
{
	// The block under which the interface sections are persisted.
	public const string InterfaceGroup = "interface";

	/// <summary>
	/// Both the snapshot and registration lock on this list, so a concurrent Register never tears
	/// it.
	/// </summary>
	private static readonly List<SettingsSection> Registered = new();

	public static IReadOnlyList<SettingsSection> All
	{
		// Returns a copy, so callers iterate without holding the lock, and a later registration
		// never changes a list already handed out.
		get { lock (Registered) return Registered.ToArray(); }
	}

	public static void Register(params SettingsSection[] sections)
	{
		ArgumentNullException.ThrowIfNull(sections);
		// Checked one section at a time, so a later section in the same call is also compared with
		// the earlier ones. A refusal partway keeps those already added.
		lock (Registered)
			foreach (SettingsSection section in sections)
			{
				ArgumentNullException.ThrowIfNull(section, nameof(sections));

				// 'Defaults' fills by type, and a second section under the same block and key would collide
				// in the file, so both are refused.
				if (Registered.Any(s => s.Type == section.Type || (s.Group == section.Group && s.Key == section.Key)))
					throw new InvalidOperationException($"settings section {section.Group}.{section.Key} ({section.Type.Name}) registered twice");

				// A migration version that is already taken is refused at registration rather than at the
				// first load that would apply it.
				HashSet<int> versions = SettingsMigrations.All.Select(m => m.ToVersion).ToHashSet();
				// The set is seeded from SettingsMigrations.All, so a version clashes with those
				// or with another in this section's own list. Add returns false on the first
				// repeat.
				var dup = section.Migrations.FirstOrDefault(m => !versions.Add(m.ToVersion));
				if (dup is not null) throw new InvalidOperationException($"settings migration {dup.Name}: version {dup.ToVersion} is taken");

				Registered.Add(section);
			}
	}

	// Every registered section at its default. Built from the registrations rather than held.
	public static SettingsSectionValues Defaults() =>
		All.Aggregate(SettingsSectionValues.Empty, (values, section) => values.With(section.Type, section.Default));

	// Every registered section's value passed through its own cleaning, the default standing in where
	// the collection holds none.
	public static SettingsSectionValues Sanitise(SettingsSectionValues values) =>
		All.Aggregate(values, (kept, section) => kept.With(section.Type, section.Sanitise(kept.Get(section.Type) ?? section.Default)));
}
