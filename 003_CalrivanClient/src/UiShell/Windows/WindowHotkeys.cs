using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Windows;

/// <summary>
/// Windows toggle from keys or the pad, through the hotkey dispatcher. A
/// window with no key mapping cannot be bound to a key.
/// </summary>
public sealed class WindowHotkeys
{
    private readonly IHotkeyDispatcher _dispatcher;
    private readonly IKeyMappingRegistry _keys;
    /// <summary>
    /// Keyed by action id with ordinal comparison, so ids that differ only in case are separate
    /// entries.
    /// </summary>
    private readonly Dictionary<string, Hotkey> _bound = new(StringComparer.Ordinal);

    public WindowHotkeys(IHotkeyDispatcher dispatcher, IKeyMappingRegistry keys)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
    }

    public IReadOnlyCollection<string> Actions => _bound.Keys;

    /// <summary>Binds an action to a window's toggle.</summary>
    /// <exception cref="InvalidOperationException">
    /// The action has no key mapping, is already bound, or its key is already
    /// bound to another window.
    /// </exception>
    public void Bind(string actionId, Action toggle)
    {
        ArgumentException.ThrowIfNullOrEmpty(actionId);
        ArgumentNullException.ThrowIfNull(toggle);
        // Every check runs before anything is stored or registered, so a Bind that throws leaves
        // both the map and the dispatcher unchanged.
        if (_bound.ContainsKey(actionId))
            throw new InvalidOperationException($"'{actionId}' already opens a window");
        if (_keys.Mapping(actionId) is null)
            throw new InvalidOperationException($"'{actionId}' has no key mapping");
        // A clash on either the keyboard key or the pad button rejects the bind, checked against
        // every action already bound.
        var taken = _bound.Keys.FirstOrDefault(other => SameKey(actionId, other));
        if (taken is not null)
            throw new InvalidOperationException($"'{actionId}' uses the same key as '{taken}'");
        var hotkey = new Hotkey(actionId, toggle);
        _bound.Add(actionId, hotkey);
        _dispatcher.Register(hotkey);
    }

    public void Unbind(string actionId)
    {
        // Unbinding an id that was never bound does nothing.
        if (!_bound.Remove(actionId, out var hotkey))
            return;
        _dispatcher.Unregister(hotkey);
    }

    /// <summary>Runs a bound action's callback.</summary>
    public bool Invoke(string actionId)
    {
        if (!_bound.TryGetValue(actionId, out var hotkey))
            return false;
        // True means the action was bound, even if its callback is null.
        hotkey.Callback?.Invoke();
        return true;
    }

    /// <summary>Every pair of bound actions that share a physical key.</summary>
    public IReadOnlyList<string> Conflicts()
    {
        // Each pair is reported once, as "a=b" in dictionary order; three actions on one key give
        // three pairs.
        var all = _bound.Keys.ToArray();
        var found = new List<string>();
        for (var a = 0; a < all.Length; a++)
            for (var b = a + 1; b < all.Length; b++)
                if (SameKey(all[a], all[b]))
                    found.Add(all[a] + "=" + all[b]);
        return found;
    }

    private bool SameKey(string a, string b)
    {
        var keyA = _keys.Binding(a);
        var keyB = _keys.Binding(b);
        // NoKey never matches, so two actions with no key do not clash on that channel, and the
        // pad bindings are still compared.
        if (keyA != InputBinding.NoKey && keyA == keyB)
            return true;
        var padA = _keys.PadBinding(a);
        var padB = _keys.PadBinding(b);
        return padA != InputBinding.NoKey && padA == padB;
    }
}
