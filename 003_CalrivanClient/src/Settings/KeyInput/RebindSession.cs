using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.KeyInput;

/// <summary>
/// Owns the Key Mapping tab's rebind state: the row being listened on, the notice or swap
/// awaiting a decision, and the rows themselves.
///
/// Pure state, no UI. Colouring, the inline controls and the grouping header chrome are
/// the tab's concern. Presentation reads <see cref="Rows"/>; command input calls the
/// methods, which rebuild and raise <see cref="RowsChanged"/>.
/// </summary>
public sealed class RebindSession : IRebindSession
{
    /// <summary>The notice an unrebindable capture or a reserved key produces.</summary>
    public const string ReservedNotice = "This key is reserved";

    /// <summary>The group an action with no group is filed under.</summary>
    public const string OtherGroupLabel = "Other";

    private readonly IKeyMappingRegistry _registry;
    private readonly Func<string, string> _tr;
    /// <summary>
    /// Empty until the constructor's first rebuild. Rebuild replaces it with a new array and never
    /// mutates it, so a list already handed out through Rows keeps its contents.
    /// </summary>
    private IReadOnlyList<RebindRow> _rows = Array.Empty<RebindRow>();
    private KeyModifiers _heldModifiers;
    private InputBinding? _loneModifier;

    public RebindSession(IKeyMappingRegistry registry, Func<string, string>? translate = null)
    {
        _registry = registry;
        // Without a translator, labels show the text as given, for example OtherGroupLabel
        // unchanged.
        _tr = translate ?? (s => s);
        // Builds the rows without raising RowsChanged, since nothing can have subscribed yet.
        Rebuild();
    }

    /// <summary>Every action in <see cref="IKeyMappingRegistry.Groups"/> then
    /// <see cref="IKeyMappingRegistry.Ungrouped"/> order.</summary>
    public IReadOnlyList<RebindRow> Rows => _rows;

    /// <summary>The action id currently being listened on, else <c>null</c>.</summary>
    public string? Listening { get; private set; }

    /// <summary>The capture notice awaiting <see cref="CancelListening"/>, else
    /// <c>null</c>.</summary>
    public string? Notice { get; private set; }

    /// <summary>The swap awaiting a decision, else <c>null</c>.</summary>
    public PendingSwap? Pending { get; private set; }

    /// <summary>Raised whenever the rows or the listening state change.</summary>
    public event Action? RowsChanged;

    /// <summary>Raised when a binding lands, with the action id that took it.</summary>
    public event Action<string>? KeySet;

    /// <summary>Re-reads the rows from the registry and raises <see cref="RowsChanged"/>.</summary>
    public void Refresh()
    {
        Rebuild();
        RowsChanged?.Invoke();
    }

    private void Rebuild()
    {
        // actions and groups stay parallel: groups[i] is the id actions[i] was listed under, or
        // empty for an ungrouped action.
        var actions = new List<KeyMapping>();
        var groups = new List<string>();
        foreach (var group in _registry.Groups)
        {
            foreach (var action in _registry.MappingsInGroup(group.Id))
            {
                actions.Add(action);
                groups.Add(group.Id);
            }
        }
        foreach (var action in _registry.Ungrouped())
        {
            actions.Add(action);
            groups.Add(string.Empty);
        }

        var bindings = new InputBinding[actions.Count];
        var labels = new string[actions.Count];
        var collisions = new List<string>[actions.Count];
        for (var i = 0; i < actions.Count; i++)
        {
            bindings[i] = _registry.Binding(actions[i].Id);
            // An empty group id and a group the registry has no name for both fall under the
            // translated Other label.
            var group = groups[i].Length == 0
                ? _tr(OtherGroupLabel)
                : _registry.GroupName(groups[i]) ?? _tr(OtherGroupLabel);
            labels[i] = $"{group}: {_registry.ActionDisplayName(actions[i].Id)}";
            collisions[i] = new List<string>();
        }

        // Each pair is tested once and the clash is recorded on both rows, so three actions on one
        // key give each row two entries.
        for (var i = 0; i < actions.Count; i++)
        for (var j = i + 1; j < actions.Count; j++)
        {
            if (!KeyMappingRegistry.Overlaps(bindings[i], bindings[j])) continue;
            collisions[i].Add(labels[j]);
            collisions[j].Add(labels[i]);
        }

        var rows = new RebindRow[actions.Count];
        for (var i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            rows[i] = new RebindRow(action.Id, groups[i],
                bindings[i], action.Rebindable,
                bindings[i] == action.DefaultBinding, collisions[i]);
        }
        _rows = rows;
    }

    private bool CanRebind(string actionId)
    {
        var mapping = _registry.Mapping(actionId);
        return mapping is not null && mapping.Rebindable;
    }

    public void StartListening(string actionId)
    {
        if (!CanRebind(actionId)) return;
        // Starting on the row already listened on stops listening instead.
        Listening = Listening == actionId ? null : actionId;
        Notice = null;
        Pending = null;
        ForgetCapture();
        RowsChanged?.Invoke();
    }

    public void CancelListening()
    {
        if (Listening is null && Pending is null) return;
        Listening = null;
        Notice = null;
        Pending = null;
        ForgetCapture();
        RowsChanged?.Invoke();
    }

    /// <summary>Offers a captured binding to the listened-on action. Returns true when it
    /// was applied.</summary>
    public bool OfferBinding(InputBinding binding)
    {
        var actionId = Listening;
        if (actionId is null) return false;
        // A mouse button only raises the notice. Listening and any held modifiers stay, so the
        // player can press a key next.
        if (binding.Kind == BindingKind.MouseButton)
        {
            Notice = ReservedNotice;
            RowsChanged?.Invoke();
            return false;
        }
        // Other kinds, such as pad captures, are ignored and listening continues.
        if (binding.Kind != BindingKind.Key) return false;
        // A reserved key keeps the row listening but drops held modifiers, so the next capture
        // starts fresh.
        if (IsReserved(actionId, binding))
        {
            Notice = ReservedNotice;
            ForgetCapture();
            RowsChanged?.Invoke();
            return false;
        }
        // Listening ends before the clash check, so a pending swap leaves no row listening.
        Listening = null;
        Notice = null;
        ForgetCapture();
        // Only rebindable rows are offered a swap; a clash with a non-rebindable row was already
        // refused as reserved.
        var otherId = UsedBy(actionId, binding);
        if (otherId is not null)
        {
            Pending = new PendingSwap(actionId, binding, otherId);
            RowsChanged?.Invoke();
            return false;
        }
        Set(actionId, binding);
        return true;
    }

    /// <summary>The new action takes the key and the other action takes the new action's
    /// previous binding.</summary>
    public void ConfirmSwap()
    {
        if (Pending is not { } pending) return;
        Pending = null;
        // Must be read before Set overrides it. Read afterwards, it would return the new key and
        // both actions would end up with it.
        var freed = _registry.Binding(pending.ActionId);
        _registry.SetOverride(pending.OtherId, freed);
        Set(pending.ActionId, pending.Binding);
    }

    /// <summary>Dismisses the swap and leaves both rows as they were.</summary>
    public void KeepOld()
    {
        if (Pending is null) return;
        Pending = null;
        RowsChanged?.Invoke();
    }

    private void Set(string actionId, InputBinding binding)
    {
        // Rows are rebuilt before either event, so handlers see the new binding.
        _registry.SetOverride(actionId, binding);
        Rebuild();
        KeySet?.Invoke(actionId);
        RowsChanged?.Invoke();
    }

    /// <summary>
    /// Checks against the rows from the last rebuild. Another action's fixed binding blocks the key
    /// even when that action is rebindable; the action's own fixed binding does not.
    /// </summary>
    private bool IsReserved(string actionId, InputBinding binding)
    {
        foreach (var row in _rows)
        {
            if (row.ActionId == actionId) continue;
            var other = _registry.Mapping(row.ActionId);
            if (other is null) continue;
            if (KeyMappingRegistry.Overlaps(other.FixedBinding, binding)) return true;
            if (!other.Rebindable && KeyMappingRegistry.Overlaps(row.Binding, binding)) return true;
        }
        return false;
    }

    private string? UsedBy(string actionId, InputBinding binding)
    {
        foreach (var row in _rows)
        {
            if (row.ActionId == actionId) continue;
            if (!row.Rebindable) continue;
            if (KeyMappingRegistry.Overlaps(row.Binding, binding)) return row.ActionId;
        }
        return null;
    }

    /// <summary>
    /// Drives capture from a raw Godot event, for the hosting tab's <c>_Input</c>. A
    /// modifier key pressed on its own is remembered and offered when it is released, so
    /// the modifier itself can be bound; any other key is offered on press together with
    /// the modifiers held at the time.
    /// </summary>
    public bool OfferEvent(InputEvent inputEvent)
    {
        // Echoes are dropped so a held key is offered once.
        if (Listening is null || inputEvent.IsEcho()) return false;
        if (!InputState.TryRead(inputEvent, out var binding, out bool pressed)) return false;
        if (binding.Kind == BindingKind.MouseButton) return pressed && OfferBinding(binding);
        var modifier = InputBinding.ModifierOf(binding.Key);
        if (modifier != KeyModifiers.None) return OfferModifierKey(binding, modifier, pressed);
        if (!pressed) return false;
        // Modifiers already on the event are kept, and any pressed earlier during this capture are
        // added.
        var chord = binding with { Modifiers = binding.Modifiers | _heldModifiers };
        return OfferBinding(chord);
    }

    private bool OfferModifierKey(InputBinding key, KeyModifiers modifier, bool pressed)
    {
        if (pressed)
        {
            _heldModifiers |= modifier;
            // The modifier's own bit is left out: holding Ctrl and then pressing Shift remembers
            // Shift with Ctrl only.
            _loneModifier = key with
            {
                Modifiers = key.Modifiers | (_heldModifiers & ~modifier),
            };
            return false;
        }
        // Releasing any modifier clears its held bit, but only releasing the remembered key offers
        // it.
        _heldModifiers &= ~modifier;
        if (_loneModifier is not { } captured) return false;
        // Location counts: pressing left Shift and releasing right Shift offers nothing.
        if (!IsSamePhysicalKey(captured, key)) return false;
        return OfferBinding(captured);
    }

    private static bool IsSamePhysicalKey(InputBinding pending, InputBinding released) =>
        pending.Key == released.Key
        && pending.Location == released.Location;

    /// <summary>
    /// Run on every outcome that ends or restarts a capture, so after a refused Ctrl+C, releasing
    /// Ctrl is not offered on its own.
    /// </summary>
    private void ForgetCapture()
    {
        _heldModifiers = KeyModifiers.None;
        _loneModifier = null;
    }

    public void Reset(string actionId)
    {
        // Unknown and non-rebindable actions are left untouched. Only RowsChanged is raised here,
        // never KeySet.
        if (!CanRebind(actionId)) return;
        _registry.ResetToDefault(actionId);
        Refresh();
    }

    public void Clear(string actionId)
    {
        if (!CanRebind(actionId)) return;
        // Clearing stores NoKey as an override rather than resetting to the default.
        _registry.SetOverride(actionId, InputBinding.NoKey);
        Refresh();
    }
}
