using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Sets an entity's work kind until the given tick.</summary>
public sealed record SetWorkCommand(EntityId Entity, WorkKind Kind, long UntilTick) : Command;

/// <summary>A player's practice drill with a monster: how many, and when.</summary>
public sealed record PracticeEvent(int Player, EntityId Monster, PracticeDrill Drill, int Count, long AtMs) : SimEvent;

/// <summary>Whether a projectile's straight path passes within reach of a body.</summary>
public static class ProjectileHit
{
    public const int InflationMm = 150;
    public const int ArrowRadiusMm = 60;

    /// <summary>
    /// Example: a 300 mm body and an arrow give 300 + 60 + 150 = 510 mm.
    /// </summary>
    public static int ReachMm(int bodyRadiusMm, int projectileRadiusMm) => bodyRadiusMm + projectileRadiusMm + InflationMm;

    public static bool OnPath(long px, long py, long sx, long sy, long len2, long reachMm, out long along)
    {
        // The point and the path are relative to the path's start. The value along runs from 0 to
        // len2 rather than in mm, and clamping it keeps the nearest point on the segment. Example:
        // s = (100, 0) and p = (50, 30) give along 5000, nearest point (50, 0), and distance 30.
        along = len2 == 0 ? 0 : px * sx + py * sy;
        if (along < 0) along = 0;
        if (along > len2) along = len2;
        var cx = len2 == 0 ? 0 : sx * along / len2;
        var cy = len2 == 0 ? 0 : sy * along / len2;
        var dx = px - cx;
        var dy = py - cy;
        // Squares are compared, so no square root is needed. A distance exactly equal to the reach
        // counts as a hit.
        return dx * dx + dy * dy <= reachMm * reachMm;
    }
}
