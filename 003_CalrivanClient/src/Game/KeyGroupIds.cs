namespace Calrivan.Client.Game;

/// <summary>
/// The keymap's group ids - the stable contract the picker tabs and the tests key off.
/// </summary>
public static class KeyGroupIds
{
    /// <summary>
    /// Picker tabs and tests match on these strings, so changing one breaks those matches.
    /// </summary>
    public const string General = "general";
    public const string Movement = "movement";
    public const string Combat = "combat";
    public const string Interface = "interface";

    /// <summary>Every group id, in order.</summary>
    public static readonly IReadOnlyList<string> All = new[] { General, Movement, Combat, Interface };
}
