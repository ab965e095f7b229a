namespace Calrivan.World.Ports;

/// <summary>
/// A strike area, optionally cut to the wedge between two headings seen from its apex. A side that is open is
/// not cut, and only cones are ever cut; any other shape admits a point exactly as its area does.
/// </summary>
public readonly record struct LiveArea(StrikeArea Area, byte From, byte To, bool FromOpen, bool ToOpen)
{
    /// <summary>The whole area, uncut on both sides.</summary>
    public static LiveArea Whole(in StrikeArea area) => new(area, 0, 0, true, true);

    /// <summary>
    /// A point must lie inside the uncut area before any wedge test applies.
    /// </summary>
    public bool Covers(int px, int py)
    {
        StrikeArea a = Area;
        if (!MonsterAttacks.Covers(a.Shape, px, py, a.X0, a.Y0, a.X1, a.Y1, a.Radius)) return false;
        bool arc = a.Shape is StrikeShape.Cone or StrikeShape.WideCone;
        // Only a cone with at least one closed side is cut. Any other shape, and any point on the
        // apex, is admitted as the area admits it.
        if (!(arc && !(FromOpen && ToOpen)) || MonsterAttacks.OnApex(px, py, a.X0, a.Y0)) return true;
        long dx = px - a.X0, dy = py - a.Y0;
        // An open side skips its test. Otherwise the point must be on or beyond From in the
        // positive cross-product sense, and on or before To.
        return (FromOpen || Ccw(From, dx, dy) >= 0) && (ToOpen || Ccw(To, dx, dy) <= 0);
    }

    private static long Ccw(byte h, long dx, long dy)
    {
        Lunge.Direction(h, out int ux, out int uy);
        // Cross product of the heading and the offset. It is taken in long so that large offsets
        // times the direction cannot overflow int.
        return (long)ux * dy - (long)uy * dx;
    }
}
