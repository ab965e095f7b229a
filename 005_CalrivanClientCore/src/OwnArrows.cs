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
