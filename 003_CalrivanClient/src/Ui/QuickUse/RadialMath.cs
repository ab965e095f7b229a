using System;

namespace Calrivan.Client.Ui.QuickUse;

// The ring's hit-testing as pure arithmetic (§3.2.1): the stick beats the
// cursor, so "which segment" is a function of a single 2D vector, resolution-
// free, unit-testable, identical for both devices (§10.4).
public static class RadialMath
{
    public const int MinSegments = 4;
    public const int MaxSegments = 8;

    // Stick magnitude below which no segment is nominated (§3.2.3).
    public const float Deadzone = 0.4f;

    // Segment under (x, y), counted clockwise from up: 0 is straight up and
    // each segment spans an equal slice. -1 inside the deadzone. X right, Y up.
    public static int SegmentAt(float x, float y, int count, float deadzone = Deadzone)
    {
        // Comparing squares avoids a square root; a magnitude exactly at the deadzone still picks
        // a segment.
        if (count <= 0 || x * x + y * y < deadzone * deadzone) return -1;
        double angle = Math.Atan2(x, -y); // radians clockwise from up, [-π, π]
        double slice = 2 * Math.PI / count;
        // The half-slice offset centres segment 0 on straight up. With count 4, (1, 0) gives
        // floor(1.5) = segment 1 and (-1, 0) gives floor(-0.5) = -1, which the double modulo wraps
        // to 3.
        return ((int)Math.Floor((angle + slice / 2) / slice) % count + count) % count;
    }

    // The renderer's compass for a segment: center + r·(x, −y) in screen
    // space, so segment 0 sits at the top and reads clockwise (§3.2.5
    // items get drawn directly from SegmentAt's convention — one source).
    public static (float X, float Y) Direction(int segment, int count)
    {
        // Count must be positive. Direction(1, 4) is (1, 0), the same point SegmentAt maps back to
        // segment 1.
        double angle = 2 * Math.PI * segment / count;
        return ((float)Math.Sin(angle), (float)-Math.Cos(angle));
    }
}
