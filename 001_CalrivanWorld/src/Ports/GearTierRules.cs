using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// What a stat costs once the player is past the tier it was
/// tuned for: nothing below the cap, 12% off per tier above it.
public static class GearTierRules
{
    /// The highest tier, and the first level at each of the others.
    public const int MaxTier = 5;
    public const int OverTierPerMille = 880;
    private static readonly int[] TierFrom = { 5, 10, 13, 16 };

    /// <summary>
    /// Level 4 is tier 1, level 10 tier 3, level 16 and above tier 5.
    /// </summary>
    public static int TierFor(int level)
    {
        int tier = 1;
        while (tier <= TierFrom.Length && level >= TierFrom[tier - 1])
            tier++;
        return tier;
    }

    public static GearStats Capped(in GearStats g, int tier, int cap)
    {
        if (cap == 0 || tier <= cap) return g;
        long per = 1000;
        // Each tier over compounds, truncating: two over gives 880 then 774.
        for (int i = cap; i < tier; i++)
            per = per * OverTierPerMille / 1000;
        return g.ScaledHalfUp((int)per);
    }
}
