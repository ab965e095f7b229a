using System;
using System.Collections.Generic;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.DungeonGen;

/// <summary>
/// One floor measured: how straight, how looped, how roomy, how long the walk up it. Every
/// number is an integer and the ratios are permille.
/// </summary>
public readonly record struct FloorScore(byte Floor, int Rooms, int RouteMm,
    int StraightPermille, int Loops, int DeadEndPermille, int MaxSpanMm)
{
    /// <summary>True when the floor meets the three shape rules: the straight-line ratio, the
    /// loop count and the dead-end share each within the rules' bounds.</summary>
    public bool Passes(GenScoreRules rules) =>
        StraightPermille <= rules.MaxStraightPermille && Loops >= rules.MinLoops &&
        DeadEndPermille <= rules.MaxDeadEndPermille;
}

/// <summary>Everything a floor's score is read from: the rooms and doors of a run, kept off
/// the data model.</summary>
public sealed record ScorePlan(DungeonRoom[] Rooms, DungeonDoor[] Doors)
{
    /// <summary>The scoring inputs for the run that produced a level.</summary>
    public static ScorePlan Of(DungeonData d) => new(d.Rooms.ToArray(), d.Doors.ToArray());
}

/// <summary>
/// The dungeon generator's self-scoring: each floor's shape and route, measured from the
/// finished layout.
/// </summary>
public static class DungeonScore
{
    /// <summary>A permille is a thousandth.</summary>
    private const int Permille = 1000;

    // The whole run, floor by floor.

    /// <summary>One score per floor, floor one first.</summary>
    public static FloorScore[] Of(DungeonData data)
    {
        // Rooms and doors are copied to arrays once, so every floor is scored from the same
        // snapshot.
        var d = ScorePlan.Of(data);
        var last = 0;
        foreach (var r in d.Rooms)
        {
            last = IntMath.Max(last, r.Floor);
        }

        // Floors are numbered from one, so score f goes to slot f-1. Rooms on floor 0 get no
        // score. A floor between 1 and the highest with no rooms at all throws from First through
        // Start.
        var scores = new FloorScore[last];
        for (var f = 1; f <= last; f++)
        {
            scores[f - 1] = Floor(d, (byte)f);
        }

        return scores;
    }

    /// <summary>
    /// Scores one floor of the run `data` says was generated, reading the floor's entry and
    /// exit off the layout and walking the route between them.
    /// </summary>
    public static FloorScore Floor(DungeonData data, byte floor) => Floor(ScorePlan.Of(data), floor);

    /// <summary>As above, on the slim plan.</summary>
    public static FloorScore Floor(ScorePlan d, byte floor)
    {
        var rooms = d.Rooms;

        // Rooms, the shape ruler (hallways excluded), the cul-de-sac census, the loop count
        // (same-floor doors over a spanning floor tree), the floor's longest room side.
        var count = 0;
        var span = 0;
        var rulers = 0;
        var deadEnds = 0;
        var loops = 0;
        // Degree counts every door, including stair doors to other floors. A room whose only door
        // leads up or down therefore has degree 1.
        var degree = new int[rooms.Length];
        foreach (var door in d.Doors)
        {
            degree[door.A]++;
            degree[door.B]++;
            if (rooms[door.A].Floor == floor && rooms[door.B].Floor == floor)
            {
                loops++;
            }
        }

        for (var r = 0; r < rooms.Length; r++)
        {
            var room = rooms[r];
            if (room.Floor != floor)
            {
                continue;
            }

            count++;
            if (room.Kind == DungeonRoomKind.Hall)
            {
                continue; // a connector: on no ruler
            }

            rulers++;
            // Dead-end permille is over non-hall rooms only. For example, 2 dead ends among 8 such
            // rooms gives 250. Entry, market, exit and stair rooms may have one door without
            // counting.
            var cul = degree[r] == 1;
            if (cul && room.Kind != DungeonRoomKind.Entry &&
                room.Kind != DungeonRoomKind.Market && room.Kind != DungeonRoomKind.Exit &&
                room.Kind != DungeonRoomKind.Stair)
            {
                deadEnds++;
            }

            // Boss rooms and halls never set the widest span.
            if (room.Kind != DungeonRoomKind.Boss)
            {
                span = IntMath.Max(span, IntMath.Max(room.MaxX - room.MinX, room.MaxY - room.MinY));
            }
        }

        // The route: straight line and walked length.
        var (sx, sy, sRoom) = Start(d, floor);
        var (ex, ey, eRoom) = End(d, floor);
        var route = Walk(d, floor, sx, sy, sRoom, ex, ey, eRoom);
        // This is the Manhattan start-to-end distance per thousand of walked route, so 1000 means
        // no detour. Start (0,0), end (30,40), route 100 gives 70*1000/100 = 700. An unreachable
        // exit or a zero-length route scores 1000. The long keeps distance times 1000 from
        // overflowing int.
        var detour = route == 0 ? Permille : (int)(((long)IntMath.Abs(ex - sx) + IntMath.Abs(ey - sy))
                               * Permille / route);

        // Loops can come out below zero when the floor's rooms are not all joined by same-floor
        // doors.
        return new FloorScore(floor, count, route, detour, loops - count + 1,
            rulers == 0 ? 0 : (int)((long)deadEnds * Permille / rulers), span);
    }

    /// <summary>
    /// The floor's entrance: the Entry room, else a door coming up from a lower floor (its
    /// position, and its room on this floor), else the floor's first room.
    /// </summary>
    private static (int X, int Y, int Room) Start(ScorePlan d, byte floor)
    {
        for (var r = 0; r < d.Rooms.Length; r++)
        {
            if (d.Rooms[r].Floor == floor && d.Rooms[r].Kind == DungeonRoomKind.Entry)
            {
                return (d.Rooms[r].CentreX, d.Rooms[r].CentreY, r);
            }
        }

        // The first door in array order that comes up from any lower floor wins.
        foreach (var door in d.Doors)
        {
            var a = d.Rooms[door.A].Floor;
            var b = d.Rooms[door.B].Floor;
            if (a == floor && b < floor)
            {
                return (door.X, door.Y, door.A);
            }

            if (b == floor && a < floor)
            {
                return (door.X, door.Y, door.B);
            }
        }

        return First(d, floor);
    }

    /// <summary>
    /// The floor's exit: a door leading up to a higher floor, else the Exit room, else the
    /// Boss room, else the last Stair room, else the last room.
    /// </summary>
    private static (int X, int Y, int Room) End(ScorePlan d, byte floor)
    {
        // A door up outranks an Exit room, so a floor with both ends its route at the door.
        foreach (var door in d.Doors)
        {
            var a = d.Rooms[door.A].Floor;
            var b = d.Rooms[door.B].Floor;
            if (a == floor && b > floor)
            {
                return (door.X, door.Y, door.A);
            }

            if (b == floor && a > floor)
            {
                return (door.X, door.Y, door.B);
            }
        }

        foreach (var kind in new[] { DungeonRoomKind.Exit, DungeonRoomKind.Boss })
        {
            for (var r = 0; r < d.Rooms.Length; r++)
            {
                if (d.Rooms[r].Floor == floor && d.Rooms[r].Kind == kind)
                {
                    return (d.Rooms[r].CentreX, d.Rooms[r].CentreY, r);
                }
            }
        }

        var fallback = -1;
        var stair = -1;
        for (var r = 0; r < d.Rooms.Length; r++)
        {
            if (d.Rooms[r].Floor != floor)
            {
                continue;
            }

            fallback = r;
            if (d.Rooms[r].Kind == DungeonRoomKind.Stair)
            {
                stair = r;
            }
        }

        var end = stair >= 0 ? stair : fallback;
        return (d.Rooms[end].CentreX, d.Rooms[end].CentreY, end);
    }

    private static (int X, int Y, int Room) First(ScorePlan d, byte floor)
    {
        for (var r = 0; r < d.Rooms.Length; r++)
        {
            if (d.Rooms[r].Floor == floor)
            {
                return (d.Rooms[r].CentreX, d.Rooms[r].CentreY, r);
            }
        }

        throw new ArgumentException($"no room on floor {floor}");
    }

    /// <summary>
    /// Shortest route in axis steps: Dijkstra where node 0 is the start and every other node
    /// is a doorway touching this floor (one-way doors left out). The start reaches the
    /// doorways of its own room, and a doorway reaches those sharing a room on this floor with
    /// it. A floor whose exit cannot be reached scores 0.
    /// </summary>
    private static int Walk(ScorePlan d, byte floor, int sx, int sy, int sRoom, int ex, int ey, int eRoom)
    {
        // Without this shortcut a route inside one room would need a doorway in that room to
        // finish.
        if (sRoom == eRoom)
        {
            // Directly, without the doorway solve.
            return IntMath.Abs(ex - sx) + IntMath.Abs(ey - sy);
        }

        var doors = new List<int>();
        for (var i = 0; i < d.Doors.Length; i++)
        {
            if ((d.Rooms[d.Doors[i].A].Floor == floor || d.Rooms[d.Doors[i].B].Floor == floor) &&
                d.Doors[i].Rule != DoorRule.OneWay)
            {
                doors.Add(i);
            }
        }

        var n = doors.Count + 1; // node 0 is start
        var dist = new long[n];
        var done = new bool[n];
        Array.Fill(dist, long.MaxValue);
        dist[0] = 0;
        var best = long.MaxValue;

        // Each pass settles the closest unsettled node by a linear scan, so the solve is quadratic
        // in the number of doorways.
        for (var step = 0; step < n; step++)
        {
            var at = -1;
            for (var j = 0; j < n; j++)
            {
                if (!done[j] && dist[j] != long.MaxValue && (at < 0 || dist[j] < dist[at]))
                {
                    at = j;
                }
            }

            if (at < 0)
            {
                break; // the unreached rest is not reachable from here
            }

            done[at] = true;
            var (px, py) = at == 0 ? (sx, sy) : (d.Doors[doors[at - 1]].X, d.Doors[doors[at - 1]].Y);

            // The tail from the doorway to the exit point is added here, not as an edge. A
            // later-settled doorway can still give a shorter total, so the loop runs on after the
            // first hit.
            if (at > 0 && Touches(in d.Doors[doors[at - 1]], eRoom))
            {
                best = IntMath.Min(best, dist[at] + IntMath.Abs(ex - px) + IntMath.Abs(ey - py));
            }

            for (var k = 1; k < n; k++)
            {
                var door = d.Doors[doors[k - 1]];

                // The step: from the start, any doorway of the start room; from a doorway, any
                // doorway that shares a room on this floor with it.
                var connected = at == 0 ? Touches(in door, sRoom) : SharesRoom(in d.Doors[doors[at - 1]], in door, d, floor);
                // Edge cost is the Manhattan distance between the two points.
                if (done[k] || !connected)
                {
                    continue;
                }

                var alt = dist[at] + IntMath.Abs(door.X - px) + IntMath.Abs(door.Y - py);
                if (alt < dist[k])
                {
                    dist[k] = alt;
                }
            }
        }

        // A result of 0 means unreachable, which Floor turns into a straight ratio of 1000.
        return best == long.MaxValue ? 0 : (int)best;
    }

    private static bool Touches(in DungeonDoor door, int room) => door.A == room || door.B == room;

    private static bool SharesRoom(in DungeonDoor a, in DungeonDoor b, ScorePlan d, byte floor) =>
        (Touches(in b, a.A) && d.Rooms[a.A].Floor == floor) ||
        (Touches(in b, a.B) && d.Rooms[a.B].Floor == floor);
}

/// <summary>
/// Which rules the run broke, in human words.
/// </summary>
public static partial class DungeonSolver
{
    /// <summary>
    /// Rules broken at the boss room: other than exactly one way in (rule 3). A one-way door
    /// leading out of the room is not a way in, nor is a cleared door of the room's own fight.
    /// </summary>
    public static List<string> RuleBreaks(DungeonData d)
    {
        var br = new List<string>();
        for (var r = 0; r < d.Rooms.Length; r++)
        {
            if (!d.BossRoom(r))
            {
                continue;
            }

            int ways = 0;
            for (var i = 0; i < d.Doors.Length; i++)
            {
                var door = d.Doors[i];
                if (door.A != r && door.B != r)
                {
                    continue;
                }

                // A one-way door whose first link is this room is not counted.
                if (door.Rule == DoorRule.OneWay && door.Links[0] == r)
                {
                    continue; // not one of the ways IN
                }

                if (door.Rule == DoorRule.Cleared && OwnFight(d, in door, r))
                {
                    continue;
                }

                ways++;
            }

            // No way in at all also breaks the rule, as does more than one.
            if (ways != 1)
            {
                br.Add($"room {r}: a boss room with {ways} ways in (rule 3)");
            }
        }

        return br;
    }

    /// <summary>Whether a cleared door is the room's own fight: every slot it waits on stands in
    /// that room.</summary>
    private static bool OwnFight(DungeonData d, in DungeonDoor door, int room)
    {
        if (door.Links.Length == 0) return false;
        foreach (int s in door.Links)
            if (d.Slots[s].Room != room) return false;
        return true;
    }

    private static bool BrandReached(DungeonData d, bool[] reached)
    {
        foreach (var p in d.Points)
        {
            if (p.Kind == DungeonPointKind.BrandHearth && reached[p.Room])
            {
                return true;
            }
        }

        return false;
    }
}
