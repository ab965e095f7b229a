/*
 * Matches a judged millisecond time to a land tick whose time closes the window, preferring
 * PrevTick.
 */
namespace Calrivan.World.Ports;

public static class CommitWindow
{
    public const long NoLandTick = -1;

    public static bool Inside(long judgedMs, long landTick, int windowMs)
    {
        if (landTick == NoLandTick) return false;
        var landMs = Rewind.StateMs(landTick);
        // Both ends are inclusive: with landMs 1000 and windowMs 150, judged times 850 through
        // 1000 count.
        return landMs - windowMs <= judgedMs && judgedMs <= landMs;
    }

    public static long Judge(long judgedMs, in LandTicks lands, int windowMs)
        => Inside(judgedMs, lands.PrevTick, windowMs) ? lands.PrevTick
         : Inside(judgedMs, lands.Tick, windowMs)     ? lands.Tick
         : NoLandTick;
}
