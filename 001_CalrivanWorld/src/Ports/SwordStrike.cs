namespace Calrivan.World.Ports;

/// <summary>
/// The hero's sword swing, carried long enough for the unified health path: the
/// hit area and the ground ellipse the strike clears.
/// </summary>
public readonly record struct SwordStrike(
    int Hit,
    int Ax,
    int Ay,
    int Fx,
    int Fy) : IReachTest
{
    /// <summary>
    /// Whether (x, y) stands inside the swing — its dish and its ground ellipse.
    /// </summary>
    public bool Reaches(int x, int y) => SwordReach.InReach(Hit, x, y, Ax, Ay, Fx, Fy);
}
