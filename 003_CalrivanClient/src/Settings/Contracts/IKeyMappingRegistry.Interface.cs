/*
 * Contract over the key-mapping table: callers register mappings and groups, can scope
 * registrations to a mod through a disposable handle, read and override bindings, and query input
 * state by action id.
 */
using System;
using System.Collections.Generic;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>Every bindable action, its groups, its default and overridden bindings, and the reads over them.</summary>
public interface IKeyMappingRegistry
{
    public IReadOnlyList<KeyGroup> Groups { get; }

    public IReadOnlyList<KeyMapping> MappingsInGroup(string groupId);

    public IReadOnlyList<KeyMapping> Ungrouped();

    public KeyMapping Mapping(string actionId);

    public void Register(KeyMapping mapping);

    public void Unregister(string actionId);

    public void RegisterGroup(KeyGroup group);

    /// <summary>Registrations made until the returned handle is disposed belong to the named mod.</summary>
    public IDisposable EnterModContext(string modId, string modName);

    public InputBinding Binding(string actionId);

    public InputBinding FixedBinding(string actionId);

    /// <summary>
    /// SetOverride and ResetToDefault pair up: one replaces an action's binding, the other returns
    /// it to its default.
    /// </summary>
    public void SetOverride(string actionId, InputBinding binding);

    public void ResetToDefault(string actionId);

    public InputBinding PadBinding(string actionId);

    /// <summary>
    /// Each input query takes any number of action ids through params, so one call can name several
    /// actions.
    /// </summary>
    public bool IsHeld(params string[] actionIds);

    public bool IsDown(params string[] actionIds);

    public bool IsUp(params string[] actionIds);

    /// <summary>
    /// Takes one action id for the negative direction and one for the positive, and returns an
    /// integer.
    /// </summary>
    public int Axis(string negativeActionId, string positiveActionId);

    public string ActionDisplayName(string actionId);

    public string KeyDisplayName(string actionId);

    /// <summary>
    /// Overload that names a binding directly instead of looking it up by action.
    /// </summary>
    public string KeyDisplayName(InputBinding binding);

    public string GroupName(string groupId);

    /// <summary>
    /// Returns the registry's strings as an enumerable sequence.
    /// </summary>
    public IEnumerable<string> ExtractStrings();
}
