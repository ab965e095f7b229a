using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

//  The bookkeeping every timed effect repeats: age a list of effects, advance each by hand,
//  remove the finished ones back-to-front, retire each exactly once.

public abstract class TimedItem
{
    public float Age;     // seconds since started
    public float Life = float.PositiveInfinity;   // seconds
    /// <summary>
    /// Age over Life, clamped to 0..1: Age 0.3 with Life 1.2 gives 0.25. With the default infinite
    /// Life it stays 0, so such an item never reaches 1 on its own.
    /// </summary>
    public float K => Mathf.Clamp(Age / Life, 0f, 1f);
}

/// <summary>
/// The bookkeeping FX lifetimes repeat - age a list of effects, advance each by hand, remove
/// the finished ones back-to-front, retire each exactly once. What an item holds and what
/// retiring it means is left to each effect's <typeparamref name="T"/> and callbacks.
/// </summary>
public sealed class TimedFx<T> where T : TimedItem
{
	private readonly List<T> _items = new();

	public int Count => _items.Count;
	public IReadOnlyList<T> Items => _items;
	public List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();

	/// <summary>
	/// Adds an item and hands it back - the same instance <see cref="Tick{TArg}"/> will retire.
	/// </summary>
	public T Add(T item)
	{
		_items.Add(item);
		return item;
	}

	//  Pass everything the callbacks read through the arg, so they need capture nothing.

	/// <summary>
	/// Ages every item by <paramref name="dt"/>, hands each aged one to
	/// <paramref name="step"/> - which animates it, e.g. from the life fraction
	/// <see cref="TimedItem.K"/> - and removes the ones it says are over (<c>true</c>),
	/// back to front, handing each to <paramref name="retire"/> exactly once.
	/// <paramref name="step"/>'s <c>dt</c> is the one passed in.
	/// </summary>
	public void Tick<TArg>(TArg arg, float dt, Func<TArg, T, float, bool> step,
		Action<TArg, T> retire)
	{
		// Walking from the back means RemoveAt only shifts items already visited. A forward walk
		// would skip the item after each removal.
		for (var i = _items.Count - 1; i >= 0; i--)
		{
			var item = _items[i];
			item.Age += dt;
			if (step(arg, item, dt))
			{
				// The item leaves the list before retire runs. Anything retire adds lands past i,
				// so this tick never visits it; it is first aged next tick.
				_items.RemoveAt(i);
				retire(arg, item);
			}
		}
	}

	/// <summary>
	/// Clears the effect, handing every item to <paramref name="retire"/> before the items go,
	/// so no view is left orphaned.
	/// </summary>
	public void Clear<TArg>(TArg arg, Action<TArg, T> retire)
	{
		// retire must not add or remove items here: changing the list mid-foreach makes the
		// enumerator throw.
		foreach (var item in _items)
			retire(arg, item);
		_items.Clear();
	}
}
