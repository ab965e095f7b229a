using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

public enum LiveShapeKind { Circle, Lane, Cone }

/// <summary>One drawable area of a live strike.</summary>
public readonly record struct LiveShape(
    LiveShapeKind Kind, int X0, int Y0, int X1, int Y1, int RadiusMm, int Degrees);

/// <summary>
/// Turns a monster strike message into the shapes a renderer draws for its live area.
/// </summary>
public static class LiveHitShapes
{
    /// <summary>A full turn in heading steps.</summary>
    private const int HeadingSteps = 256;
    private const int FullTurnDegrees = 360;

    /// <summary>The frontal cone's width.</summary>
    public const int ConeDegrees = 90;
    /// <summary>The swing's width.</summary>
    public const int WideConeDegrees = 120;

    /// <summary>The area of patch <paramref name="k"/> of a strike: a frontal cone or a swing is drawn as a cone through the
    /// turn it makes, any other area as a circle or a lane.</summary>
    public static LiveShape Of(in MonsterStrikeMessage s, int k)
    {
        LiveArea area = StrikeWindow.At(in s, k);
        var shape = area.Area;
        if (shape.Shape == StrikeShape.Cone || shape.Shape == StrikeShape.WideCone)
        {
            int degrees = shape.Shape == StrikeShape.Cone ? ConeDegrees : WideConeDegrees;
            if (area.From == area.To) return new LiveShape(LiveShapeKind.Cone, shape.X0, shape.Y0, shape.X1, shape.Y1, 0, degrees);
            // The bisector of the two headings, at the area's reach
            int span = area.To - area.From & (HeadingSteps - 1);
            // The reach is the distance from the area's start to its end.
            long reach = IntGeometry.ISqrt((long)(shape.X1 - shape.X0) * (shape.X1 - shape.X0)
                                         + (long)(shape.Y1 - shape.Y0) * (shape.Y1 - shape.Y0));
            int x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            Lunge.Direction(area.From, out x0, out y0);
            Lunge.Direction(area.To, out x1, out y1);
            // The sum of the two heading directions points along their bisector.
            long ddx = x0 + x1, ddy = y0 + y1;
            long dLen = IntGeometry.ISqrt(ddx * ddx + ddy * ddy);
            return new LiveShape(LiveShapeKind.Cone, shape.X0, shape.Y0,
                shape.X0 + (int)(ddx * reach / dLen), shape.Y0 + (int)(ddy * reach / dLen),
                0, (span * FullTurnDegrees + HeadingSteps / 2) / HeadingSteps);
        }
        // Equal end points make a circle; otherwise a lane between them, both with the area's
        // radius.
        var kind = shape.X0 == shape.X1 && shape.Y0 == shape.Y1 ? LiveShapeKind.Circle : LiveShapeKind.Lane;
        return new LiveShape(kind, shape.X0, shape.Y0, shape.X1, shape.Y1, shape.Radius, FullTurnDegrees);
    }

    /// <summary>Whether patch <paramref name="k"/> of a strike landing at <paramref name="landMs"/> shows at
    /// <paramref name="nowMs"/>: each patch shows for its own 20 ms window.</summary>
    public static bool Live(long landMs, int k, long nowMs)
    {
        // Patch k shows from landMs + 20k up to, but not including, 20 ms later; with k = 3 and
        // landMs = 1000, from 1060 to 1079.
        long at = landMs + k * 20L;
        return nowMs >= at && nowMs < at + 20L;
    }
}
