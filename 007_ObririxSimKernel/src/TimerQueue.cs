namespace Obririx.Sim.Kernel;

/// One armed timer.
public readonly record struct TimerEntry(
    long DueTick, EntityId Entity, uint OwnerModule, int Kind, long Sequence);

/// Pending timers grouped into one bucket per due tick. Buckets are kept sorted by due tick,
/// latest first, so the soonest bucket sits at the end and drains without shifting.
public sealed class TimerQueue
{
    /// <summary>
    /// These are parallel arrays. _dueTicks[i] keys _buckets[i]; the first _bucketCount slots hold
    /// distinct ticks in descending order.
    /// </summary>
    private long[] _dueTicks = new long[16];
    private List<TimerEntry>[] _buckets = new List<TimerEntry>[16];
    private readonly Stack<List<TimerEntry>> _spare = new();
    private int _bucketCount;
    private long _nextSequence;

    public int Count { get; private set; }

    /// Schedule a one-shot timer.
    internal void Schedule(long dueTick, EntityId entity, uint ownerModule, int kind)
    {
        // Sequence is unique and increasing, and it breaks ties within an entity by scheduling
        // order.
        Bucket(dueTick).Add(new TimerEntry(dueTick, entity, ownerModule, kind, _nextSequence++));
        Count++;
    }

    /// The bucket for a due tick, inserted in order (and taken from the spare pool) if it doesn't exist yet.
    private List<TimerEntry> Bucket(long dueTick)
    {
        int lo = 0, hi = _bucketCount;
        while (lo < hi)
        {
            // The unsigned shift keeps lo + hi from going negative on overflow.
            int mid = (lo + hi) >>> 1;
            // Descending order: lo ends at the first tick <= dueTick. With [9,5,2], due 5 hits
            // index 1, and due 4 inserts at index 2.
            if (_dueTicks[mid] > dueTick) lo = mid + 1;
            else hi = mid;
        }

        if (lo < _bucketCount && _dueTicks[lo] == dueTick)
            return _buckets[lo];

        if (_bucketCount == _dueTicks.Length)
        {
            Array.Resize(ref _dueTicks, _bucketCount * 2);
            Array.Resize(ref _buckets, _bucketCount * 2);
        }

        // Shifts slots lo..end up by one. This runs after any resize, so there is room.
        Array.Copy(_dueTicks, lo, _dueTicks, lo + 1, _bucketCount - lo);
        Array.Copy(_buckets, lo, _buckets, lo + 1, _bucketCount - lo);

        var bucket = _spare.Count > 0 ? _spare.Pop() : new List<TimerEntry>();
        _dueTicks[lo] = dueTick;
        _buckets[lo] = bucket;
        _bucketCount++;
        return bucket;
    }

    /// Move every timer due at or before the tick into `due`, soonest tick first; within a tick
    /// ordered by entity, then by scheduling sequence.
    internal void Drain(long tick, List<TimerEntry> due)
    {
        int drained = 0;
        while (_bucketCount > 0 && _dueTicks[_bucketCount - 1] <= tick)
        {
            int last = _bucketCount - 1;
            var bucket = _buckets[last];
            // Sequence is unique, so the order is total even though List.Sort is unstable.
            bucket.Sort((a, b) =>
            {
                int c = a.Entity.CompareTo(b.Entity);
                return c != 0 ? c : a.Sequence.CompareTo(b.Sequence);
            });
            due.AddRange(bucket);
            drained += bucket.Count;
            bucket.Clear();
            _spare.Push(bucket);
            _buckets[last] = null!;
            _bucketCount = last;
        }

        Count -= drained;
    }

    internal void Write(SimWriter w)
    {
        w.WriteInt64(_nextSequence);
        w.WriteInt32(Count);
        // Writes the soonest bucket first. Count must equal the number of entries written.
        for (int b = _bucketCount - 1; b >= 0; b--)
        {
            foreach (var e in _buckets[b])
            {
                w.WriteInt64(e.DueTick);
                w.WriteEntity(e.Entity);
                w.WriteUInt32(e.OwnerModule);
                w.WriteInt32(e.Kind);
                w.WriteInt64(e.Sequence);
            }
        }
    }

    internal void Read(ref SimReader r)
    {
        // Existing buckets go back to the pool before the load replaces them.
        for (int b = 0; b < _bucketCount; b++)
        {
            _buckets[b].Clear();
            _spare.Push(_buckets[b]);
            _buckets[b] = null!;
        }

        _bucketCount = 0;
        // Restoring the counter makes timers scheduled after a load get the same sequences as in
        // an uninterrupted run.
        _nextSequence = r.ReadInt64();
        int count = r.ReadInt32();
        Count = 0;
        for (int i = 0; i < count; i++)
        {
            // C# evaluates arguments left to right, matching the field order in Write.
            var e = new TimerEntry(r.ReadInt64(), r.ReadEntity(), r.ReadUInt32(), r.ReadInt32(), r.ReadInt64());
            Bucket(e.DueTick).Add(e);
            Count++;
        }
    }
}
