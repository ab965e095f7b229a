using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// What a weapon was shooting when it last spoke: its key, the body it aimed at, where it stood
/// and the attack (see <see cref="OwnArrowCalls"/>).
/// </summary>
public readonly record struct ArrowCall(uint Key, int Body, int X, int Y,
                                        AttackId Attack = AttackId.PlayerArrow);

/// <summary>
/// How the client tells its own arrows from the stranger shots it decodes. Each track remembers
/// what one key was shooting and whether its shot is still in the air.
/// </summary>
public sealed class OwnArrowCalls
{
    /// <summary>
    /// At most 16 keys are tracked at once. A 17th evicts slot 0 in Add.
    /// </summary>
    public const int Capacity = 16;

    private readonly Track[] _tracks = new Track[Capacity];
    private int _count;

    // The current frame; a track not seen in it is forgotten.
    private long _frame;

    // Marks a track whose arrow is not aimed at a body yet.
    private const uint NoBody = uint.MaxValue;

    public bool BoltFlyingTo(uint bodyId)
    {
        // This counts only non-bow attacks with Left above zero whose Last body differs from
        // bodyId.
        for (var i = 0; i < _count; i++)
            if (_tracks[i].Attack != AttackId.PlayerArrow
                && _tracks[i].Left > 0 && _tracks[i].Last != bodyId) return true;
        return false;
    }

    public bool InFlight
    {
        get
        {
            // Only bow arrows count here. Other attacks are seen through BoltFlyingTo.
            for (var i = 0; i < _count; i++)
                if (_tracks[i].Attack == AttackId.PlayerArrow && _tracks[i].Left > 0) return true;
            return false;
        }
    }

    /// <summary>
    /// Judges this frame's own shots against the drawn bodies, along the path each took since
    /// the last frame (an ended shot over its last stretch to where it stopped), by the reach the
    /// world's hit rule gives. Each body met is called once into <paramref name="hits"/>, up to the
    /// shot's pierce; returns how many were called. <paramref name="fly"/> is whether an own shot
    /// is still in the air.
    /// </summary>
    public int Judge(ReadOnlySpan<ArrowSample> arrows, ReadOnlySpan<ArrowSample> ends,
                     ReadOnlySpan<DrawnBody> bodies, ArrowCall[] hits, out bool fly)
    {
        _frame++;
        fly = false;
        var n = 0;
        foreach (ref readonly var a in arrows)
        {
            if (!a.Own) continue;
            var i = Find(a.Key);
            // A shot first seen is swept from where it left the bow.
            if (i < 0) i = Add(new Track { Key = a.Key, X = a.StartX, Y = a.StartY, Left = a.Pierce + 1,
                                           Last = NoBody, RadiusMm = a.RadiusMm, Attack = a.Attack });
            n = Sweep(ref _tracks[i], a.X, a.Y, bodies, hits, n);
            if (_tracks[i].Left > 0) fly = true;
        }
        foreach (ref readonly var e in ends)
        {
            var i = Find(e.Key);
            // A shot still drawn this frame reaches its end in a later one.
            if (i >= 0 && _tracks[i].Frame == _frame) continue;
            // An end whose flight was never seen is judged where it stopped.
            if (i < 0) i = Add(new Track { Key = e.Key, X = e.X, Y = e.Y, Left = e.Pierce + 1,
                                           Last = NoBody, RadiusMm = e.RadiusMm, Attack = e.Attack });
            n = Sweep(ref _tracks[i], e.X, e.Y, bodies, hits, n);
            // A stopped shot calls nothing more.
            _tracks[i].Left = 0;
        }
        Forget();
        return n;
    }

    /// <summary>Moves a track to (x, y), calling the bodies its step meets in the order it meets them.</summary>
    private int Sweep(ref Track t, int x, int y, ReadOnlySpan<DrawnBody> bodies, ArrowCall[] hits, int n)
    {
        int sx = x - t.X, sy = y - t.Y;
        long len2 = (long)sx * sx + (long)sy * sy;
        var after = -1L;
        while (t.Left > 0 && n < hits.Length)
        {
            // A bolt never meets a body behind it.
            int best = ContactJudge.FirstOnPath(bodies, t.X, t.Y, sx, sy, t.Last, t.RadiusMm,
                                                t.Attack != AttackId.PlayerArrow, after, out var along);
            if (best < 0) break;
            after = along;
            t.Last = bodies[best].Id;
            t.Left--;
            hits[n++] = new ArrowCall(t.Key, best, t.X + (int)(len2 == 0 ? 0 : sx * along / len2),
                                      t.Y + (int)(len2 == 0 ? 0 : sy * along / len2), t.Attack);
        }
        (t.X, t.Y, t.Frame) = (x, y, _frame);
        return n;
    }

    private int Find(uint key)
    {
        for (var i = 0; i < _count; i++) if (_tracks[i].Key == key) return i;
        return -1;
    }

    /// <summary>
    /// The returned index holds only until the next Add or Forget, because both move entries.
    /// </summary>
    private int Add(Track t)
    {
        // Full: the first slot gives way, the last entry moves into it and the new one goes on the end.
        if (_count == Capacity) _tracks[0] = _tracks[--_count];
        _tracks[_count] = t;
        return _count++;
    }

    /// <summary>Drops whatever was not seen this frame.</summary>
    private void Forget()
    {
        // This compacts in place and keeps the order of the survivors.
        var kept = 0;
        for (var i = 0; i < _count; i++)
            if (_tracks[i].Frame == _frame) _tracks[kept++] = _tracks[i];
        _count = kept;
    }

    private struct Track
    {
        public uint Key;
        public int X, Y, Left;
        // The body the arrow last stood in.
        public uint Last;
        // The frame this track was last seen.
        public long Frame;
        public int RadiusMm;
        public AttackId Attack;
    }
}
