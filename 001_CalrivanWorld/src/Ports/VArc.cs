using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A quadratic bezier in the plane, integers all the way.
///
/// The curvature is the bezier's own - the control point sets it, so the shape is the datum's
/// rather than a special case in the code.
/// </summary>
public readonly record struct VArc(VPoint From, VPoint Ctrl, VPoint To)
{
    /// <summary>Chords the swing is cut into.</summary>
    public const int Chords = 32;

    /// <summary>The parameter domain: <c>i * UScale / Chords</c> is exactly chord i, and a
    /// position is <c>At(i * UScale / Chords)</c> -- the same points walked cumulatively, with
    /// no rounding to drift across the swing.</summary>
    private const int UScale = 65536;

    /// <summary>The length of the whole sweep, in mm -- a movement publishes this so a client
    /// draws the arc it is waving instead of one it is not.</summary>
    public int LengthMm()
    {
        // Each of the 32 chord lengths is floored by ISqrt, so the total never exceeds the chord
        // polyline and can sit a few mm under the true curve.
        int length = 0;
        var prev = From;
        for (int i = 1; i <= Chords; i++)
        {
            // UScale / Chords is exactly 2048, so chord i starts at u = 2048 * i and chord 32
            // lands on u = 65536, where At returns To exactly.
            var p = At(i * UScale / Chords);
            length += VPoint.Dist(prev, p);
            prev = p;
        }
        return length;
    }

    /// <summary>
    /// The point <c>alongMm</c> down the arc, and the tangent into it.
    ///
    /// The point AND the heading belong to the same place - the line across the weapon and the
    /// direction it is travelling are not unrelated. The remainder is walked from the chord's
    /// END backwards to the along, not summed forwards - so at every chord boundary the returned
    /// point is EXACTLY the accumulated chord point, and the tangent returned is the direction
    /// INTO that point.
    /// </summary>
    public (VPoint Point, int Tx, int Tz) Walk(int alongMm)
    {
        var prev = From;
        int travelled = 0;
        for (int i = 1; i <= Chords; i++)
        {
            int u = i * UScale / Chords;
            var p = At(u);
            int seg = VPoint.Dist(prev, p);
            // The last chord always answers, so an alongMm past the length clamps to To, and one
            // at or below zero resolves in the first chord to From.
            if (travelled + seg >= alongMm || i == Chords)
            {
                int remain = IntMath.Clamp(alongMm - travelled, 0, seg);
                // This backs off from the chord's end by the untravelled share of its 2048
                // u-units. With seg 100 and remain 25, it backs off 75 * 2048 / 100 = 1536. A
                // zero-length chord keeps u.
                int us = u - (seg > 0 ? (int)((long)(seg - remain) * (UScale / Chords) / seg) : 0);
                var tan = Tangent(us);
                return (At(us), tan.Tx, tan.Tz);
            }
            travelled += seg;
            prev = p;
        }
        return (To, To.X - Ctrl.X, To.Z - Ctrl.Z);
    }

    /// <summary>The heading AT THE END of the arc -- what a world prop falls along when the
    /// weapon that threw it ends there. The tangent of a quadratic at its end is EXACTLY
    /// along To - Ctrl - so this is that, not a step walked out along the arc.</summary>
    public (int Tx, int Tz) EndHeading() => Tangent(UScale);

    /// <summary>The point at u along the domain - integer arithmetic, no float.</summary>
    private VPoint At(int u)
    {
        long v = UScale - u;
        // The three Bernstein weights sum to (u + v)^2 = 2^32, so dividing by DenomSq gives their
        // weighted mean. At u = 32768 the mean is (From + 2 * Ctrl + To) / 4.
        long v2 = v * v, uv = 2L * u * v, u2 = (long)u * u;
        const long DenomSq = 4294967296L; // UScale * UScale
        return new VPoint(
            (int)((v2 * From.X + uv * Ctrl.X + u2 * To.X) / DenomSq),
            (int)((v2 * From.Z + uv * Ctrl.Z + u2 * To.Z) / DenomSq));
    }

    /// <summary>The tangent at u, scaled: (v * (Ctrl - From) + u * (To - Ctrl)) / UScale.</summary>
    private (int Tx, int Tz) Tangent(int u)
    {
        long v = UScale - u;
        // This is half the curve's derivative. Its direction is exact, but its length is not a
        // speed. At u = UScale it reduces to To - Ctrl exactly.
        long tx = (v * (Ctrl.X - From.X) + (long)u * (To.X - Ctrl.X)) / UScale;
        long tz = (v * (Ctrl.Z - From.Z) + (long)u * (To.Z - Ctrl.Z)) / UScale;
        // A degenerate arc can null both terms; fall back to the chord so a heading is always a heading.
        if (tx == 0 && tz == 0) return (To.X - From.X, To.Z - From.Z);
        return ((int)tx, (int)tz);
    }
}
