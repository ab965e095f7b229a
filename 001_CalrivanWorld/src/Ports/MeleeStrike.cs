namespace Calrivan.World.Ports;

/// <summary>
/// A player's melee swing, carried long enough for the unified health path: the
/// move it came off (for its own damage spend) and the ground ellipse it clears.
/// </summary>
public readonly record struct MeleeStrike(
    MovesetMove Move,
    int Ax,
    int Ay,
    int Fx,
    int Fy) : IReachTest
{
    /// <summary>
    /// Whether (x, y) stands inside the strike — the move's arc and its ground
    /// ellipse.
    /// </summary>
    public bool Reaches(int x, int y)
    {
        // A property is not a variable, so the move is copied to a local before it can be passed
        // with in.
        MovesetMove move = Move;
        return MovesetDef.InMeleeReach(in move, x, y, Ax, Ay, Fx, Fy);
    }
}
