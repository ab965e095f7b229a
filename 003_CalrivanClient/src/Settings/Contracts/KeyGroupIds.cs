using System.Collections.Generic;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// Stable string ids for the four key groups. These are the JSON contract
/// keys under <c>keybinds</c>; renaming one invalidates every stored
/// rebind, so treat them as part of the on-disk format.
/// </summary>
public static class KeyGroupIds
{
    public const string General = "general";
    public const string Movement = "movement";
    public const string Combat = "combat";
    public const string Interface = "interface";

    /// <summary>
    /// Lists every group once, in declaration order; a new group must be added here too or anything
    /// walking this list skips it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        new[] { General, Movement, Combat, Interface };
}
