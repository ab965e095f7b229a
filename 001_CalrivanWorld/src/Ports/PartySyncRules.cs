using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// The party level sync rules. 0 means no sync.
public static class PartySyncRules
{
    /// The same reach as the credit's.
    public const int RangeMm = PartyCredit.RangeMm;

    /// The level to sync to, or 0 when there is none.
    public static int Target(int level, int lowest, int top)
    {
        if (top == 0) return 0; // no region here
        // Never below the party's lowest level. E.g. level 30, lowest 12, top 10 gives 12; level 8
        // gives 0.
        int floor = IntMath.Max(top, lowest);
        return floor < level ? floor : 0;
    }

    /// The top of the first region holding the point; 0 for none.
    public static int TopAt(IReadOnlyList<LevelRegionDef> regions, int x, int y)
    {
        // Overlapping regions resolve by list order.
        for (int r = 0; r < regions.Count; r++)
            if (regions[r].Holds(x, y)) return regions[r].Top;
        return 0;
    }
}
