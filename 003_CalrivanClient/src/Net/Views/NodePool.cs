using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

//  A small capped pool for the Node3D views the FX burst through (ground rings, rubble nubs),
//  so an impact reuses a retired one instead of allocating a fresh set each time; the handful
//  of returned nodes stay alive and invisible.

/// <summary>
/// A small <paramref name="max"/>-capped pool for the Node3D views the FX burst through (ground
/// rings, rubble nubs), so an impact reuses a retired node instead of allocating a fresh set
/// each time; the handful of returned nodes stay alive and invisible.
/// </summary>
public sealed class NodePool<T>(int max) where T : Node3D
{
	private readonly Stack<T> _spare = new();

	public int Spare => _spare.Count;

	/// <summary>
	/// A reused spare made visible, or <c>default</c> (caller builds fresh).
	/// Spares that were already freed are skipped rather than returned.
	/// </summary>
	public T? Take()
	{
		while (_spare.Count > 0)
		{
			var r = _spare.Pop();
			// A spare freed elsewhere while parked is dropped and the loop pops on, so Take only
			// hands back a live node or null.
			if (!GodotObject.IsInstanceValid(r))
				continue;
			r.Visible = true;
			return r;
		}
		return null;
	}

	/// <summary>Returns a retired node for reuse, or frees it when the cap is reached.</summary>
	public void Put(T node)
	{
		if (!GodotObject.IsInstanceValid(node))
			return;
		// At the cap the node is freed, so at most max spares stay alive. A max of 0 or less frees
		// every returned node.
		if (_spare.Count >= max)
		{
			node.QueueFree();
			return;
		}
		// Parked spares stay hidden until Take shows them again.
		node.Visible = false;
		_spare.Push(node);
	}
}
