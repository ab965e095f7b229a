using System;

namespace Calrivan.World.Ports;

/// <summary>The global-event flag bits a quest can set, looked up by name.</summary>
public static class QuestFlags
{
    /// <summary>
    /// Bit positions, not masks, so each flag needs a distinct value.
    /// </summary>
    public const int Lantern = 0;

    public const int StokerRune = 1;

    /// <summary>
    /// Exact, case-sensitive match; any other name throws.
    /// </summary>
    public static int BitOf(string name) => name switch
    {
        "lantern" => Lantern,
        "stoker_rune" => StokerRune,
        _ => throw new FormatException("quest: unknown flag '" + name + "' (lantern, stoker_rune)"),
    };
}
