using System.Collections.Generic;

namespace Calrivan.Protocol;

/// <summary>One authored gear for the dungeon's dev slate kit.</summary>
internal sealed record DescentKit(string Id, IReadOnlyList<string> Items);

/// <summary>The dungeon run's build list.</summary>
internal sealed record DescentRunRecipe(
    string Arenas,
    int ArenasPerLevel,
    IReadOnlyList<string> Pool,
    string Landing,
    string Stair,
    string Boss)
{
    /// <summary>
    /// Cards lies outside the positional list, so it is set only by an initializer and left out of
    /// Deconstruct. Record equality still compares it.
    /// </summary>
    public string Cards { get; init; }
}
