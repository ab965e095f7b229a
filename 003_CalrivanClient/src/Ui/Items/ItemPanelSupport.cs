using System;

namespace Calrivan.Client.Ui.Items;

/// <summary>A named stat value of an item.</summary>
public sealed record ItemStat(string Key, int Value);

/// <summary>
/// How many of the five durability pips light for a wear state, shared so that every
/// display agrees.
/// </summary>
public static class DurabilityPipRule
{
    public const int Count = 5;

    /// <summary>How many of the pips light, in 0..<see cref="Count"/>. Whole and intact lights
    /// all of them; a breaking item lights none; every worn notch short of that darkens one,
    /// rounding up so a scratched blade does not read as spent.</summary>
    public static int Lit(int durability, int max)
    {
        // A non-positive max counts as intact.
        if (max <= 0 || durability >= max) return Count;
        // This is ceil(durability × 5 ÷ max), computed in long to avoid overflow. With max 100, 81
        // gives 5, capped to 4; 1 gives 1; negatives give 0.
        return (int)Math.Clamp(((long)durability * Count + max - 1) / max, 0, Count - 1);
    }

    /// <summary>True when at most one pip stays lit.</summary>
    public static bool NearlyBroken(int durability, int max) =>
        max > 0 && Lit(durability, max) <= 1;
}
