using System;

namespace Calrivan.Client.UiShell.Items;

// Five durability pips shared by the tool bar and the item card; free of Godot so it can be checked by arithmetic.
public static class DurabilityPipRule
{
    public const int Count = 5;

    // All five at max; otherwise rounded up and capped at four, so any durability lights at least one pip.
    public static int Lit(int durability, int max)
    {
        // A max of zero or less counts as full.
        if (max <= 0 || durability >= max)
            return Count;

        // The long keeps durability × 5 from overflowing. 1 of 100 gives (5 + 99) / 100 = 1. 99 of
        // 100 gives 5, which is capped to 4. 0 gives 0.
        long lit = (durability * (long)Count + max - 1L) / max;

        return (int)Math.Clamp(lit, 0L, Count - 1L);
    }

    // Nearly broken: at most one pip lit.
    public static bool NearlyBroken(int durability, int max)
    {
        return max > 0 && Lit(durability, max) <= 1;
    }
}
