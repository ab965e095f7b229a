using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// One stable body the reticle could aim at: its id, generation, position and circle radius. The
/// radius sizes the cone hole (see <see cref="PadTarget"/>).
/// </summary>
public readonly record struct PadCandidate(uint Index, byte Gen, int X, int Y, int RadiusMm);

/// <summary>
/// Which monster a held pad direction aims at: the one nearest the stick's axis inside the aim
/// cone, out to a share of the arrow's reach. The current target is held while it stays in the
/// wider keep cone, and for at most <see cref="HoldMs"/> after it leaves it; another one takes
/// over only when it stands at least <see cref="SwitchDegrees"/> nearer the axis.
/// </summary>
public sealed partial class PadTarget
{
    /// <summary>
    /// Cosines are ints scaled by 10000, so 1.0 is 10000 and cos 20° is 9397.
    /// </summary>
    public const int Scale = 10_000; // 1e4
    public const int SwitchDegrees = 5;
    private const int SwitchCos = 9962; // cos(5 deg) * Scale
    private const int SwitchSin = 872;  // sin(5 deg) * Scale
    public const int HoldMs = 150;
    public const int ReachPercent = 95;

    /// <summary>The aim cone and the keep cone, as cosines of their half-angles times Scale.</summary>
    public static (int Apex, int Keep) Cones(AimAssist assist) => assist switch
    {
        AimAssist.Full => (9397, 8660),     // 20 deg, held to 30 deg
        AimAssist.Light => (9848, 9659),    // 10 deg, held to 15 deg
        _ => (0, 0),                        // off
    };

    /// <summary>The one candidate this frame aims at, or null for a miss. Reset by <see cref="Clear"/>.</summary>
    public PadCandidate? Target { get; private set; }

    /// <summary>Drops the target and the hold, so the next choice is free.</summary>
    public void Clear()
    {
        Target = null;
        _leftTick = -1;
    }

    /// <summary>
    /// The candidate this frame aims at — the one nearest the stick's axis, kept for up to HoldMs
    /// once it leaves the keep cone, or null for a miss.
    /// </summary>
    public PadCandidate? Update(long tick, AimAssist assist,
        int x, int y, int fx, int fy, int reachMm, ReadOnlySpan<PadCandidate> monsters)
    {
        var (apex, keep) = Cones(assist);
        IntGeometry.ScaleTo(fx, fy, Scale, out var axisX, out var axisY);
        // Assist off, a zero stick or no reach clears both the target and the hold.
        if (apex == 0 || (axisX | axisY) == 0 || reachMm <= 0) { Clear(); return null; }

        // The reach is cut to 95%, so 10000 mm becomes 9500. The product is taken in long so that
        // a large reach cannot overflow.
        var seen = Look(x, y, axisX, axisY, (long)reachMm * ReachPercent / 100, apex, monsters);
        var current = Kept(tick, seen.Current, seen.CurrentCos, keep);
        var nearest = seen.Best;
        // The current target stays when nothing else is in the cone, or when the new best is not
        // 5° nearer the axis.
        if (current >= 0 && (nearest < 0 || (nearest != current && !Closer(seen.BestCos, seen.CurrentCos, seen.CurrentSin))))
            nearest = current;

        Target = nearest < 0 ? null : monsters[nearest];
        // Any change of target restarts the hold, so a new target gets its own full hold.
        if (nearest != current) _leftTick = -1;
        return Target;
    }

    /// <summary>
    /// The current candidate, kept while it stays inside the keep cone and for at most HoldMs
    /// once it has left it.
    /// </summary>
    private int Kept(long tick, int current, int cos, int keep)
    {
        // A larger cosine means a smaller angle. Being back inside the keep cone cancels the
        // running hold.
        if (current < 0 || cos >= keep) { _leftTick = -1; return current; }

        // The hold starts on the first tick outside the keep cone.
        if (_leftTick < 0) _leftTick = tick;
        // With 20 ms a tick, the target is kept 7 ticks out (140 ms) and dropped on the 8th (160
        // ms ≥ 150).
        return (tick - _leftTick) * 20 >= HoldMs ? -1 : current; // 20 ms a tick
    }

    /// <summary>A different target displaces the current one only when it stands at least 5 degrees nearer the axis.</summary>
    private static bool Closer(int cos, int curCos, int curSin)
        => curCos <= SwitchCos && cos * (long)Scale >= curCos * (long)SwitchCos + curSin * (long)SwitchSin;

    /// <summary>
    /// -1 means no hold is running.
    /// </summary>
    private long _leftTick = -1;

    /// <summary>
    /// One look along the axis (a vector Scale long): the candidate nearest the axis inside the aim
    /// cone and the reach (-1 for none), and where the current target stands (-1 when it is not
    /// listed or out of reach). Angles are taken to the nearest edge of a body's circle, so a near
    /// body fills more of the cone than a far one.
    /// </summary>
    private Seen Look(int x, int y, int axisX, int axisY, long reachMm, int apex, ReadOnlySpan<PadCandidate> monsters)
    {
        int best = -1, bestCos = 0, current = -1, currentCos = 0, currentSin = 0;
        for (int i = 0; i < monsters.Length; i++)
        {
            var m = monsters[i];
            long dx = m.X - x, dy = m.Y - y;
            long along = (dx * axisX + dy * axisY) / Scale;
            if (along <= 0 || along - m.RadiusMm > reachMm) continue; // behind, or past the reach
            long across = Math.Max(0L, Math.Abs(dx * axisY - dy * axisX) / Scale - m.RadiusMm);
            long dist = IntGeometry.ISqrt(along * along + across * across);
            int cos = (int)(along * Scale / dist), sin = (int)(across * Scale / dist);
            if (Target is { } t && t.Index == m.Index && t.Gen == m.Gen) (current, currentCos, currentSin) = (i, cos, sin);
            // Ties keep the earlier candidate.
            if (cos >= apex && cos > bestCos) (best, bestCos) = (i, cos);
        }
        return new Seen(best, bestCos, current, currentCos, currentSin);
    }

    private readonly record struct Seen(int Best, int BestCos, int Current, int CurrentCos, int CurrentSin);
}

/// <summary>How strongly a held pad direction is helped onto a monster: off, the light cone, the full cone.</summary>
public enum AimAssist : byte { Off, Light, Full }
