using System;

namespace Obririx.Net.Action;

/// Smooths position corrections so a reconcile doesn't snap. `Correct` banks
/// the drawn-minus-new offset and `Decay` shrinks it over `TimeConstantMs` —
/// a share of the remaining error each frame, so it shrinks fast at first.
/// An error too large for any glide to hide is cleared at once.
public sealed class CorrectionSmoother
{
    public CorrectionSmoother(int timeConstantMs = 80, int snapDistance = 1500)
    {
        if (timeConstantMs < 1) throw new ArgumentOutOfRangeException(nameof(timeConstantMs));
        if (snapDistance < 0) throw new ArgumentOutOfRangeException(nameof(snapDistance));
        TimeConstantMs = timeConstantMs;
        SnapDistance = snapDistance;
    }

    public int TimeConstantMs { get; }

    public int SnapDistance { get; }

    public int X { get; private set; }

    public int Y { get; private set; }

    /// Bank the offset, or drop it if the new position is too far off for it
    /// to be worth hiding, reporting whether it did.
    public bool Correct(int drawnX, int drawnY, int newX, int newY)
    {
        // Drawn minus new, so the new position plus (X, Y) is where the entity was drawn.
        X = drawnX - newX;
        Y = drawnY - newY;
        // Squared in long so large offsets don't overflow int.
        if ((long)X * X + (long)Y * Y <= (long)SnapDistance * SnapDistance) return false;
        Clear();
        return true;
    }

    public void Clear()
    {
        X = 0;
        Y = 0;
    }

    public void Decay(long dtMs)
    {
        // Skips when time didn't advance or both axes are already zero.
        if (dtMs <= 0 || (X | Y) == 0) return;
        X = DecayAxis(X, dtMs, TimeConstantMs);
        Y = DecayAxis(Y, dtMs, TimeConstantMs);
    }

    public static int DecayAxis(int v, long dtMs, int tauMs)
    {
        // A frame at least one time constant long clears the axis entirely.
        if (v == 0 || dtMs >= tauMs) return 0;
        // Truncating division would stall below one step's change and leave the
        // error frozen at that size, so every step moves at least one unit.
        long step = v * dtMs / tauMs;
        // Example: v 100, dt 16 and tau 80 give a step of 20, leaving 80. For v 3 the step is 0,
        // forced to 1, leaving 2.
        if (step == 0) step = v > 0 ? 1 : -1;
        return (int)(v - step);
    }
}
