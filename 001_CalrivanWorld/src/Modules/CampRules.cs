/*
 * Holds bounds predicates for camp index, party size, act, depth and spark counts.
 * `SaveRule.Require` turns any false predicate into a `SimFormatException` carrying the given
 * reason, so a failed check stops a save read.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Camp bounds checks.</summary>
internal static class CampRules
{
    /// <summary>
    /// Accepts 0 through 20 inclusive. Camp 0 needs no valid landing in `HasLandingIfCamp`.
    /// </summary>
    public static bool CampInRange(int camp) => camp >= 0 && camp <= 20;

    /// <summary>Party must be 1..4.</summary>
    public static bool PartyInRange(int party) => party >= 1 && party <= 4;

    /// <summary>A camp means an arrival.</summary>
    public static bool HasLandingIfCamp(int camp, CampArea landing) => camp == 0 || landing.Valid;
}

internal static class SaveRule
{
    public static void Require(bool rule, string reason)
    {
        if (!rule) throw new SimFormatException(reason);
    }
}

/// <summary>Run-state save bounds checks.</summary>
internal static class RunLevelRules
{
    public static bool ActInRange(int act) => act >= 1 && act <= 4;

    /// <summary>Depth within 1..act's last (inclusive).</summary>
    public static bool DepthsInRange(int depth, int lastDepth)
    {
        if (depth < 1) return false;
        if (depth > lastDepth) return false;
        // Caps the act's last depth even when depth fits, so depth 5 with last depth 25 fails.
        if (lastDepth > 20) return false;
        return true;
    }

    public static bool SparksInRange(int count) => count >= 0 && count <= 10;
    public static bool SecondWindsInRange(int count) => count >= 0 && count <= 10;
    /// <summary>
    /// Unlike the other counts, zero is rejected here.
    /// </summary>
    public static bool AddedSparksInRange(int count) => count >= 1 && count <= 10;
}
