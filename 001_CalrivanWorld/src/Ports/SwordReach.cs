namespace Calrivan.World.Ports;

/// <summary>The sword's strike volume against a point: inside a disc of radius 2500 around the
/// attacker and not behind the facing, everything integer. <see cref="InReach"/> is the rule for a
/// hit a player landed: the heavy lands in its lane, the other hits keep the swing volume.</summary>
public static class SwordReach
{
    public static bool InSwing(int x, int y, int ax, int ay, int fx, int fy)
    {
        // Squares and dot products are taken in long so they stay exact past int range.
        long dx = x - ax, dy = y - ay;
        // A point square to the facing, or on the attacker, still counts as in the swing.
        return dx * dx + dy * dy <= 2500L * 2500 && dx * fx + dy * fy >= 0;
    }

    public static bool InReach(int hit, int x, int y, int ax, int ay, int fx, int fy)
    {
        return hit == 3
            ? MovesetDef.InMeleeReach(in SwordHeavy.Lane, x, y, ax, ay, fx, fy)
            : InSwing(x, y, ax, ay, fx, fy);
    }
}
