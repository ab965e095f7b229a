using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Hud;

/// <summary>
/// One readout as the view shows it. <c>Id</c> names the readout; the two
/// tokens name the semantic palette entry the arrow and the value paint
/// with, so the colour rules stay out of the widget tree.
/// </summary>
public sealed record ReadoutView(
	string Id,
	HudGlyphKind Arrow,
	string ArrowColourToken,
	string ValueColourToken,
	string Context);

/// <summary>
/// One icon, resolved into the paths drawn as strokes and the paths drawn
/// as filled shapes.
/// </summary>
public sealed record GlyphShape(
	IReadOnlyList<Vector2[]> Strokes,
	IReadOnlyList<Vector2[]> Fills);

/// <summary>
/// The geometry of the named HUD icons, laid out in the design's 24-box.
/// </summary>
public static class HudGlyphs
{
	/// <summary>
	/// Draws the named icon in a box of the given size. The paths are laid
	/// out in the design's 24-box and scaled onto the requested box.
	/// </summary>
	public static GlyphShape Shape(HudGlyphKind kind, Vector2 box)
	{
		var (data, solidFill) = HudIconPaths.Of(kind);
		// Per-axis scale from the 24-box. A 48×48 box gives 2, so (12, 12) maps to (24, 24).
		var scale = box / 24f;
		var scaled = new List<Vector2[]>();
		foreach (var path in HudIconPaths.Parse(data))
		{
			var moved = new Vector2[path.Length];
			for (var i = 0; i < moved.Length; i++)
				moved[i] = path[i] * scale;
			scaled.Add(moved);
		}
		// Every path goes to one list only: all fills for solid icons, all strokes otherwise.
		return solidFill
			? new GlyphShape(new List<Vector2[]>(), scaled)
			: new GlyphShape(scaled, new List<Vector2[]>());
	}
}

/// <summary>
/// Resolves a semantic ink token against the active theme.
/// </summary>
public static class HudInk
{
	public static Color Colour(UiTokens tokens, string token)
		=> tokens.Colour(token);
}

/// <summary>
/// The HUD's labelled readouts in their mounted order (by order, then id),
/// and the sampling that keeps every trend's history. Contexts are
/// supplied lazily and read only when a readout is viewed.
/// </summary>
public sealed class HudReadoutRegistry
{
	/// <summary>
	/// Kept sorted after every insert, so OrderedIds and Sample both walk in mounted order.
	/// </summary>
	private readonly List<Entry> _entries = new();

	/// <summary>Ids in their current mounted order.</summary>
	public IReadOnlyList<string> OrderedIds
	{
		get
		{
			// A copy, so a caller's list does not change when later inserts re-sort the entries.
			var ids = new string[_entries.Count];
			for (var i = 0; i < ids.Length; i++)
				ids[i] = _entries[i].Id;
			return ids;
		}
	}

	public bool Contains(string id) => Find(id) is not null;

	/// <summary>Registers a readout that keeps no trend history.</summary>
	public void Add(string id, int order)
		=> Insert(new Entry(RequireNewId(id), order, value: null, tracker: null));

	/// <summary>Registers a readout whose trend is sampled.</summary>
	public void AddTrend(string id, int order, Func<long> value, TrendOptions options)
	{
		ArgumentNullException.ThrowIfNull(value);
		ArgumentNullException.ThrowIfNull(options);
		var tracker = new TrendTracker(options);
		// Value and Tracker are set together here, so every entry with a tracker also has a value
		// reader.
		Insert(new Entry(RequireNewId(id), order, value, tracker));
	}

	/// <summary>Installs the readout's context reader; null once there is none.</summary>
	public void SetContext(string id, Func<string>? context) => Require(id).Context = context;

	/// <summary>Marks whether the readout's value is covered.</summary>
	public void SetCovered(string id, bool covered) => Require(id).Covered = covered;

	/// <summary>The readout's trend tracker, or null if it keeps no trend.</summary>
	public TrendTracker Tracker(string id) => Require(id).Tracker!;

	/// <summary>
	/// Samples every tracked readout at the given absolute week; without a
	/// week nothing is sampled.
	/// </summary>
	public void Sample(long? absoluteWeek)
	{
		// Without a week, every tracker keeps its history untouched.
		if (absoluteWeek is not { } week)
			return;
		foreach (var entry in _entries)
			entry.Tracker?.Sample(week, entry.Value!());
	}

	/// <summary>Drops every trend's history.</summary>
	public void ResetTrends()
	{
		foreach (var entry in _entries)
			entry.Tracker?.Reset();
	}

	/// <summary>One readout as it is currently true.</summary>
	public ReadoutView View(string id)
	{
		var entry = Require(id);
		var arrowTone = HudRules.ArrowTone(entry.Tracker);
		var valueTone = HudRules.ValueTone(entry.Covered, entry.Tracker);
		return new ReadoutView(
			entry.Id,
			HudRules.Arrow(entry.Tracker),
			HudRules.ToneToken(arrowTone),
			HudRules.ToneToken(valueTone),
			entry.Context?.Invoke());
	}

	private void Insert(Entry entry)
	{
		_entries.Add(entry);
		// The whole list is re-sorted on each insert. Equal orders fall back to ordinal id, so
		// orders 1 "b", 1 "a", 0 "z" mount as z, a, b.
		_entries.Sort(Compare);
	}

	private static int Compare(Entry left, Entry right)
	{
		var byOrder = left.Order.CompareTo(right.Order);
		return byOrder != 0 ? byOrder : string.CompareOrdinal(left.Id, right.Id);
	}

	private string RequireNewId(string id)
	{
		// Null and empty ids are rejected before the duplicate check.
		if (string.IsNullOrEmpty(id))
			throw new ArgumentException("A HUD readout needs an id.", nameof(id));
		if (Contains(id))
			throw new ArgumentException($"HUD readout '{id}' is already registered.", nameof(id));
		return id;
	}

	private Entry Require(string id) => Find(id)
		?? throw new ArgumentException($"HUD readout '{id}' is not registered.", nameof(id));

	private Entry? Find(string id)
	{
		foreach (var entry in _entries)
			if (string.Equals(entry.Id, id, StringComparison.Ordinal))
				return entry;
		return null;
	}

	private sealed class Entry
	{
		public Entry(string id, int order, Func<long>? value, TrendTracker? tracker)
		{
			Id = id;
			Order = order;
			Value = value;
			Tracker = tracker;
		}

		public string Id { get; }
		public int Order { get; }
		public Func<long>? Value { get; }
		public TrendTracker? Tracker { get; }
		public Func<string>? Context { get; set; }
		public bool Covered { get; set; }
	}
}
