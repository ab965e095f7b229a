using System;
using System.Collections.Generic;

namespace Calrivan.Client.Net.Views;

//  The sweep every view set repeats: mark the ids seen in a build, then drop every view
//  whose id went unmarked, so a leave between builds never leaves a stale visual behind.

/// <summary>
/// The common core of every view set's dictionary, so the once-per-build sweep lives once: mark
/// the ids seen in a build, then drop the views whose ids went unmarked.
///
/// Fronted by a plain Dictionary-shape surface (indexer, TryGetValue, ContainsKey,
/// Remove, GetEnumerator), so a set reads exactly as it did over a Dictionary.
/// </summary>
public sealed class ViewSet<TKey, TView> where TKey : notnull
{
	private readonly Dictionary<TKey, TView> _views = [];
	/// <summary>
	/// Marks last until BeginMarks, so a build that skips it keeps every id marked in earlier
	/// builds alive.
	/// </summary>
	private readonly HashSet<TKey> _marked = [];
	/// <summary>
	/// A reused scratch list: ids are collected first because a Dictionary cannot lose entries
	/// while it is being enumerated, and reuse spares an allocation per sweep.
	/// </summary>
	private readonly List<TKey> _gone = [];

	public int Count => _views.Count;

	public Dictionary<TKey, TView>.KeyCollection Keys => _views.Keys;
	public Dictionary<TKey, TView>.ValueCollection Values => _views.Values;

	/// <summary>
	/// The live view for an id.
	/// </summary>
	/// <exception cref="KeyNotFoundException">The id holds no view.</exception>
	public TView this[TKey key]
	{
		get => _views[key];
		// Setting adds or replaces. A replaced view is not handed to any drop; retiring it is the
		// caller's job.
		set => _views[key] = value;
	}

	public bool TryGetValue(TKey key, out TView view)
		=> _views.TryGetValue(key, out view!);

	public bool ContainsKey(TKey key) => _views.ContainsKey(key);

	/// <summary>
	/// Drops the entry; its view is the caller's to retire.
	/// </summary>
	public bool Remove(TKey key) => _views.Remove(key);

	public bool Remove(TKey key, out TView view)
		=> _views.Remove(key, out view!);

	public Dictionary<TKey, TView>.Enumerator GetEnumerator() => _views.GetEnumerator();

	/// <summary>Starts a build: the ids seen this build, against which the sweep diffs.</summary>
	public void BeginMarks() => _marked.Clear();

	/// <summary>Marks an id as in this build, so the sweep knows it is still live.</summary>
	public void Mark(TKey key) => _marked.Add(key);

	/// <summary>
	/// Drops every entry not marked this build, handing each dropped view to
	/// <paramref name="drop"/> to retire.
	/// </summary>
	public void SweepUnmarked(Action<TView> drop)
		=> SweepUnmarked(drop, static (view, d) => d(view));

	/// <summary>
	/// The allocation-free form: <paramref name="arg"/> is passed back to
	/// <paramref name="drop"/> with each dropped view, so a static callback needs no closure.
	/// </summary>
	public void SweepUnmarked<TArg>(TArg arg, Action<TView, TArg> drop)
	{
		// With nothing marked this build, every view is dropped.
		_gone.Clear();
		foreach (var id in _views.Keys)
			if (!_marked.Contains(id))
				_gone.Add(id);
		DropGone(arg, drop);
	}

	/// <summary>
	/// Drops every entry <paramref name="stale"/> flags (given the view and
	/// <paramref name="arg"/>), handing each dropped view to <paramref name="drop"/> to retire.
	/// </summary>
	public void RemoveWhere<TArg>(TArg arg, Func<TView, TArg, bool> stale, Action<TView> drop)
	{
		_gone.Clear();
		// stale must not change the set: modifying the Dictionary mid-enumeration throws.
		foreach (var (id, view) in _views)
			if (stale(view, arg))
				_gone.Add(id);
		// drop itself rides as the arg, so the static lambda reuses the arg-taking DropGone with
		// no closure.
		DropGone(drop, static (view, d) => d(view));
	}

	/// <summary>
	/// Every view out - each handed to <paramref name="drop"/> before the set is cleared.
	/// </summary>
	public void Clear(Action<TView> drop)
	{
		// drop must not add or remove entries while the values are enumerated.
		foreach (var view in _views.Values)
			drop(view);
		_views.Clear();
	}

	private void DropGone<TArg>(TArg arg, Action<TView, TArg> drop)
	{
		foreach (var id in _gone)
		{
			// drop must not remove other queued ids, or this indexer throws on the next one.
			var view = _views[id];
			// Removed before drop runs, so drop sees the set without it.
			_views.Remove(id);
			drop(view, arg);
		}
		_gone.Clear();
	}
}
