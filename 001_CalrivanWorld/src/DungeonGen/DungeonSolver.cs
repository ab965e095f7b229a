using System.Collections.Generic;
using Calrivan.World.Ports;

namespace Calrivan.World.DungeonGen;

public static partial class DungeonSolver
{
    /// <summary>
    /// Rooms the party cannot walk to, in human words. The walk starts in the first Entry room
    /// (else room 0) and spreads through each door it can pass: never a sealed one, a one-way
    /// door only from the room it opens from, a roots or vents door once as many of its switch
    /// points stand in reached rooms as it needs, a carried door once a brand hearth is reached.
    /// Open, cleared and item doors pass (an item door's key comes in with the party).
    /// </summary>
    public static List<string> Unreachable(DungeonData d)
    {
        var lost = new List<string>();
        var reached = new bool[d.Rooms.Length];
        if (reached.Length == 0) return lost;
        int start = 0;
        for (var r = reached.Length - 1; r >= 0; r--)
            if (d.Rooms[r].Kind == DungeonRoomKind.Entry) start = r;
        reached[start] = true;

        // A door passed may open others (a switch or a hearth in the new room), so the doors are
        // walked again until a pass reaches nothing new.
        for (var grew = true; grew;)
        {
            grew = false;
            foreach (var door in d.Doors)
            {
                if (reached[door.A] == reached[door.B] || !Passes(d, in door, reached)) continue;
                if (door.Rule == DoorRule.OneWay && !reached[door.Links[0]]) continue;
                reached[door.A] = reached[door.B] = true;
                grew = true;
            }
        }

        for (var r = 0; r < reached.Length; r++)
            if (!reached[r]) lost.Add($"room {r}: not reached from the entry");
        return lost;
    }

    private static bool Passes(DungeonData d, in DungeonDoor door, bool[] reached)
    {
        switch (door.Rule)
        {
            case DoorRule.Sealed:
                return false;
            case DoorRule.Carried:
                return BrandReached(d, reached);
            case DoorRule.Roots:
            case DoorRule.Vents:
                int near = 0;
                foreach (int p in door.Links)
                    if (reached[d.Points[p].Room]) near++;
                return near >= door.Needed;
            default:
                return true;
        }
    }
}
