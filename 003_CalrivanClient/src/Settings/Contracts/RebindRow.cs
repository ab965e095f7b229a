using System.Collections.Generic;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// One control the Keybinds screen lists – an action, the group it belongs to,
/// the key that fires it now, whether it may be rebound, whether it still has
/// its default key, and the actions it clashes with.
/// </summary>
public sealed record RebindRow(
    string ActionId,
    string GroupId,
    InputBinding Binding,
    bool Rebindable,
    bool IsDefault,
    IReadOnlyList<string> Clashes);
