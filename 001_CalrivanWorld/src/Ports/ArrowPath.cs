namespace Calrivan.World.Ports;

// Where a loosed arrow stops: the zone geometry probed along the flight up to
// the arrow's range. `ex,ey` are the absolute landing point; `material` is what
// the flight stopped on (`Earth` for a range or border end).
public static class ArrowPath
{
    // The slack an arrow collider is drawn wide by, so a flight aimed along a
    // wall still reads as hitting it
    public const int ColliderSlackMm = 300;

    // The probing step: short enough that a sliver of wall cannot be stepped
    // over between probes
    public const int ProbeMm = 250;

    public static ArrowEndReason Stop(
        ZoneCollision zone,
        int x,
        int y,
        int vx,
        int vy,
        int rangeMm,
        out int ex,
        out int ey,
        out SurfaceMaterial material
    )
    {
        // Earth stands for a range or border end; only a collider hit replaces it.
        material = SurfaceMaterial.Earth;
        IntGeometry.ScaleTo(vx, vy, rangeMm, out var rx, out var ry);
        // Probes are ceil(range / 250): 1000 mm gives 4, 1100 mm gives 5, so no gap exceeds
        // ProbeMm.
        var probes = (rangeMm + ProbeMm - 1) / ProbeMm;
        for (var k = 1; k <= probes; k++)
        {
            // Widened to long so the displacement times k cannot overflow an int.
            var px = x + (int)((long)rx * k / probes);
            var py = y + (int)((long)ry * k / probes);
            // The border is tested before colliders, so leaving the zone wins when both apply.
            if (!zone.Inside(px, py))
            {
                ex = px;
                ey = py;
                return ArrowEndReason.Border;
            }
            if (zone.BlocksArrow(px, py, ColliderSlackMm, out var hit))
            {
                material = hit;
                ex = px;
                ey = py;
                return ArrowEndReason.Collider;
            }
        }
        // Nothing blocked the flight, so it lands at full range.
        ex = x + rx;
        ey = y + ry;
        return ArrowEndReason.Range;
    }
}
