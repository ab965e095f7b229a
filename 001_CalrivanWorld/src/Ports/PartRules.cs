using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// A part's miss count and whether it has been hunted.
public struct PartMark
{
    public ushort Misses;
    public bool Hunted;

    /// <summary>
    /// True only when the part has no misses and has not been hunted.
    /// </summary>
    public readonly bool Empty => Misses == 0 && !Hunted;
}

/// Constants and salvage rules for creature parts.
public static class PartRules
{
    public const int MaxParts = 32;
    public const int MaxTier = 9;
    public const int MaxMisses = ushort.MaxValue;

    /// A hunt costs 3.
    public const int RenderCost = 3;

    public const int RenderRangeMm = 4000;

    /// parts_salvage_per_mille: half the mat back.
    public const int SalvagePerMille = 500;

    /// Misses before a guaranteed drop: ceil(2000 / (per_roll * rolls)); 1 once
    /// a roll is certain. 0: there is never one.
    public static int GuaranteeAfter(int perRollPerMille, int rolls)
    {
        int per = perRollPerMille * rolls;
        if (per <= 0) return 0;
        if (per >= 1000) return 1;
        // Ceiling division, e.g. 150 per mille × 2 rolls = 300, so (2000 + 299) / 300 = 7 misses.
        return (2000 + per - 1) / per;
    }

    /// The work recipe whose output is <paramref name="def"/>. First by id.
    public static RecipeDef? SalvageRecipe(IEnumerable<RecipeDef> recipes, uint def)
    {
        RecipeDef? best = null;
        foreach (var r in recipes)
            if (r.Kind == CraftKind.Work && r.OutputHash == def
                && (best is null || string.CompareOrdinal(r.Id, best.Id) < 0)) best = r;
        return best;
    }

    /// Half the base in; other inputs never come back. Truncates.
    public static IEnumerable<(uint Item, int Count)> SalvageReturns(RecipeDef d)
    {
        foreach (RecipeInput x in d.Inputs)
        {
            // Truncates, e.g. 3 in gives 1 back and 1 in gives 0, which is skipped.
            int n = x.Count * SalvagePerMille / 1000;
            if (x.Role == InputRole.Base && n > 0) yield return (x.Item, n);
        }
    }
}
