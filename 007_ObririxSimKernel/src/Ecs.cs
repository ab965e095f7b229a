using System.Globalization;

namespace Obririx.Sim.Kernel;

/// <summary>
/// The entity spaces' identities. Ids start at generation 1. What this class owns is that liveness is one flag per slot and that <see cref="Alive"/> walks the ascending index order.
/// That order is not an implementation detail. A hash-order walk would be fast and would make a save file depend on the hasher's build (Obririx.Sim.md section 20.3).
/// Linear is not a compromise for that reason; it is the design.
/// </summary>
public sealed class EntityRegistry : IEntityView
{
    // Parallel arrays rather than one struct per slot: creating and destroying write a bool and a uint and read almost nothing else,
    // which is exactly what an array of structs is the wrong shape for.
    private uint[] _generation = new uint[64];
    private bool[] _alive = new bool[64];
    private int _slots;
    private int _aliveCount;
    private readonly Queue<uint> _free = new();
    private readonly List<uint> _pendingFree = [];

    private const int SavedSlotBytes = 5;
    private const int SavedIndexBytes = 4;

    public int AliveCount => _aliveCount;
    public int SlotCount => _slots;

    public EntityId Create()
    {
        uint index;
        if (_free.Count > 0)
        {
            index = _free.Dequeue();
        }
        else
        {
            // The arrays start at 64 and only double, so _slots reaching the length is the one
            // point where they grow.
            if (_slots == _generation.Length)
            {
                Array.Resize(ref _generation, _slots * 2);
                Array.Resize(ref _alive, _slots * 2);
            }
            index = (uint)_slots++;
        }

        // Every assignment advances the slot's generation, so the first occupant is generation 1 and none is 0.
        var generation = _generation[index] + 1;
        // In an unchecked context the addition wraps to 0 after uint.MaxValue. Zero is skipped
        // because tables treat generation 0 as an empty slot, so the sequence restarts at 1.
        if (generation == 0)
        {
            generation = 1;
        }
        _generation[index] = generation;
        _alive[index] = true;
        _aliveCount++;

        return new EntityId(index, generation);
    }

    public bool IsAlive(EntityId id) =>
        !id.IsNone && id.Index < _slots && _alive[id.Index] && _generation[id.Index] == id.Generation;

    /// <summary>Marks the entity not-alive. Its slot joins the free list when the tick ends.</summary>
    public bool Destroy(EntityId id)
    {
        if (!IsAlive(id))
        {
            return false;
        }
        _alive[id.Index] = false;
        _aliveCount--;
        // The index waits in the pending list, not the free queue, so a destroyed slot is never
        // handed out again within the same tick. A Create before EndTick takes an older free slot
        // or grows the arrays.
        _pendingFree.Add(id.Index);
        return true;
    }

    /// <summary>Closes the tick: slots destroyed during it become allocatable again.</summary>
    internal void EndTick()
    {
        foreach (var index in _pendingFree)
        {
            _free.Enqueue(index);
        }
        _pendingFree.Clear();
    }

    /// <summary>Walks live entities in ascending index order, which is the ascending id order. Identity-allocation timing must not change results (section 7.3).</summary>
    public IEnumerable<EntityId> Alive()
    {
        // The walk is lazy and rereads _slots and the arrays on each step, so creates or destroys
        // made during it are seen.
        for (var i = 0; i < _slots; i++)
        {
            if (_alive[i])
            {
                yield return new EntityId((uint)i, _generation[i]);
            }
        }
    }

    /// <summary>
    /// The allocation state, free list included - it is part of the canonical bytes (section 20.7). In the middle of a tick only with
    /// <paramref name="includePendingFree"/>.
    /// </summary>
    internal void Write(SimWriter w, bool includePendingFree = false)
    {
        // Pending destroys are dead slots not yet on the free list, and saving them needs the
        // caller's explicit flag.
        if (_pendingFree.Count > 0 && !includePendingFree)
        {
            throw new InvalidOperationException("entity registry saved mid-tick");
        }
        w.WriteInt32(_slots);
        for (var i = 0; i < _slots; i++)
        {
            w.WriteUInt32(_generation[i]);
            w.WriteBool(_alive[i]);
        }
        // In this order: replay and a fresh session must agree on which slot the next Create hands out (section 20.7).
        w.WriteInt32(_free.Count);
        foreach (var i in _free)
        {
            w.WriteUInt32(i);
        }
        // The pending block is written only when something is pending, so a save at a tick
        // boundary has the same bytes with or without the flag.
        if (includePendingFree && _pendingFree.Count > 0)
        {
            w.WriteInt32(_pendingFree.Count);
            foreach (var i in _pendingFree)
            {
                w.WriteUInt32(i);
            }
        }
    }

    /// <summary>
    /// The free list arrives exactly as it must be: a queue order, not something derivable from the slots.
    /// </summary>
    internal void Read(ref SimReader r)
    {
        var slots = r.ReadInt32();
        // A slot is four bytes and a bool. A count the bytes cannot back is format lying (section 20.5).
        if (slots < 0 || slots > r.Remaining / 5)
        {
            throw new SimFormatException($"entity registry: {slots} slots in {r.Remaining} bytes");
        }
        // Capacity follows Create's growth, 64 doubled, so a reloaded registry has the array
        // length a live one would have: 100 slots give 128. It also never starts at 0, which
        // Create's doubling could not grow from.
        var capacity = 64;
        while (capacity < slots)
        {
            capacity *= 2;
        }
        var generation = new uint[capacity];
        var alive = new bool[capacity];
        var live = 0;
        for (var i = 0; i < slots; i++)
        {
            generation[i] = r.ReadUInt32();
            alive[i] = r.ReadBool();
            if (alive[i])
            {
                live++;
            }
        }
        var free = r.ReadInt32();
        // Each free slot must be dead and listed once, so the count cannot exceed the dead ones.
        // For example, 10 slots with 7 alive allow at most 3. It is also held to four bytes per
        // entry before freeOrder is allocated from it.
        if (free < 0 || free > slots - live || free > r.Remaining / 4)
        {
            throw new SimFormatException($"entity registry: {free} free slots of {slots - live} dead ones");
        }
        var freeOrder = new uint[free];
        var freeSeen = new bool[slots];
        for (var i = 0; i < free; i++)
        {
            var index = r.ReadUInt32();
            if (index >= slots)
            {
                throw new SimFormatException($"entity registry: free slot {index} of {slots}");
            }
            if (alive[index])
            {
                throw new SimFormatException($"entity registry: free slot {index} is alive");
            }
            if (freeSeen[index])
            {
                // A repeated index would let two Creates hand out the same slot.
                throw new SimFormatException($"entity registry: free slot {index} listed twice");
            }
            freeSeen[index] = true;
            freeOrder[i] = index;
        }
        // Fields are replaced only after every check has passed, so a throw leaves the registry as
        // it was.
        _generation = generation;
        _alive = alive;
        _slots = slots;
        _aliveCount = live;
        _free.Clear();
        _pendingFree.Clear();
        foreach (var index in freeOrder)
        {
            _free.Enqueue(index);
        }
    }
}

/// <summary>
/// A component space: one row per entity, sparse over the registry. Direct indexing with a generation check, single writer per phase (section 7.3). Iteration is ascending
/// <see cref="EntityId"/> order and the structural operations (add, remove, version bump) must stay disallowed while a phase is iterating a table, Debug-asserted.
/// </summary>
public sealed partial class EntityTable<TRow>
    where TRow : unmanaged
{
    // The floor the backing arrays are first grown to, once a row is held.
    public const int InitialCapacity = 256;

    private uint[] _gen = [];
    private TRow[] _rows = [];
    private int _slots;
    private int _count;

    /// <param name="section">
    /// The section id the owning phase declared (section 6.4) - nothing here knows what the table holds.
    /// It is also the name a save error is given, since a table is the one layer that has it (section 20.5).
    /// </param>
    public EntityTable(string section)
    {
        ArgumentException.ThrowIfNullOrEmpty(section);
        Section = section;
    }

    /// <summary>The section id the owning phase declared (section 6.4).</summary>
    public string Section { get; }

    /// <summary>
    /// One past the highest slot holding a row, which is the upper bound on live rows (section 31.3). Removing the top row trims it;
    /// the backing arrays keep their capacity.
    /// </summary>
    public int Slots => _slots;

    public int Count => _count;

    /// <summary>True if the slot of <paramref name="e"/> holds a row and the row's generation is the entity's.</summary>
    public bool Has(EntityId e) =>
        e.Generation != 0 && e.Index < (uint)_slots && _gen[e.Index] == e.Generation;

    /// <summary>
    /// The row, if there is one - <see cref="Get"/> throws on a missing row.
    /// Reads off <c>_slots</c>, which shrinks with the last row gone, not <c>_gen.Length</c>, the held capacity.
    /// </summary>
    public bool TryGet(EntityId e, out TRow row)
    {
        if (Has(e))
        {
            row = _rows[e.Index];
            return true;
        }
        row = default;
        return false;
    }

    /// <summary>The row, or <paramref name="fallback"/> when there is none - the read a prose line wants (section 24.12), where a missing row is not an error but also not a lie.</summary>
    public TRow GetOr(EntityId e, TRow fallback = default) => Has(e) ? _rows[e.Index] : fallback;

    /// <summary>Writes the table through the given row encoder.</summary>
    public void Write(SimWriter w, RowWriter<TRow> writeRow)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(writeRow);
        w.WriteInt32(_count);
        // Rows go out in ascending index order, which Read requires.
        for (var i = 0; i < _slots; i++)
        {
            if (_gen[i] != 0)
            {
                w.WriteInt32(i);
                w.WriteUInt32(_gen[i]);
                writeRow(w, in _rows[i]);
            }
        }
    }

    /// <summary>Cleared, then refilled from the stream. The version is checked first (section 20.5) and the rows land through <c>Set</c>, so a reloaded table reads exactly like one that got there row by row.</summary>
    public void Read(ref SimReader r, int version, int oldest, int current, RowReader<TRow> readRow)
    {
        ArgumentNullException.ThrowIfNull(readRow);
        SaveVersions.Check(Section, version, oldest, current);
        // Clear runs only after the version check, so a rejected version leaves the table
        // untouched.
        Clear();
        var count = r.ReadInt32();
        if (count < 0)
        {
            throw new SimFormatException(string.Create(CultureInfo.InvariantCulture, $"{Section} save: negative row count"));
        }
        var previous = -1;
        for (var i = 0; i < count; i++)
        {
            var index = r.ReadInt32();
            var generation = r.ReadUInt32();
            // Requiring strictly ascending indices rejects duplicates, and also negative ones,
            // since previous starts at -1. Generation 0 is caught here as a format error because
            // Ensure would throw ArgumentException for it.
            if (index <= previous || generation == 0)
            {
                throw new SimFormatException(string.Create(CultureInfo.InvariantCulture, $"{Section} save: rows out of order or without a generation"));
            }
            previous = index;
            var row = readRow(ref r, version);
            Set(new EntityId((uint)index, generation), in row);
        }
    }

    /// <summary>Throws on a missing row - callers that may not have one go through <see cref="Has"/> or <see cref="TryGet"/> first.</summary>
    public ref TRow Get(EntityId e)
    {
        if (!Has(e))
        {
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"{Section}: no row for entity {e}"));
        }
        return ref _rows[e.Index];
    }

    /// <summary>Creates the row if the generation differs, preserving nothing across a reused slot (section 10.16): index reuse with a bumped generation invalidates. Grows on demand.</summary>
    public ref TRow Ensure(EntityId e)
    {
        if (e.Generation == 0)
        {
            throw new ArgumentException(string.Create(CultureInfo.InvariantCulture, $"{Section}: a row needs a live entity, not {e}"), nameof(e));
        }
        // An index above int.MaxValue throws OverflowException here instead of becoming a negative
        // array index.
        var i = checked((int)e.Index);
        if (i >= _gen.Length)
        {
            // Growth starts at InitialCapacity and doubles past the index: index 300 in an empty
            // table grows both arrays to 512. checked turns an overflowing doubling into an
            // exception.
            var next = _gen.Length < InitialCapacity ? InitialCapacity : _gen.Length;
            while (next <= i)
            {
                next = checked(next * 2);
            }
            Array.Resize(ref _gen, next);
            Array.Resize(ref _rows, next);
        }
        // A slot held by an older generation gets a default row and keeps its count. The count
        // rises only when the slot was empty.
        if (_gen[i] != e.Generation)
        {
            if (_gen[i] == 0)
            {
                _count++;
            }
            _gen[i] = e.Generation;
            _rows[i] = default;
            if (i >= _slots)
            {
                _slots = i + 1;
            }
        }
        return ref _rows[i];
    }

    /// <summary>Writes a whole row, creating it as <see cref="Ensure"/> does.</summary>
    public void Set(EntityId e, in TRow row) => Ensure(e) = row;

    /// <summary>Whether a row was there to remove.</summary>
    public bool Remove(EntityId e)
    {
        if (!Has(e))
        {
            return false;
        }
        RemoveAt((int)e.Index);
        return true;
    }

    /// <summary>
    /// Removes every row whose entity is not alive, highest slot first (section 31.3). Returns how many were removed.
    /// </summary>
    public int PruneDead(IEntityView entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        var removed = 0;
        // Walking downward, a trim in RemoveAt only drops slots this loop has already visited.
        for (var i = _slots - 1; i >= 0; i--)
        {
            if (_gen[i] != 0 && !entities.IsAlive(new EntityId((uint)i, _gen[i])))
            {
                RemoveAt(i);
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// Removes whatever is at a slot, under whichever generation holds it now. The index-walking form, for sweeping a whole table where an id held
    /// across the loop could be stale (<see cref="PruneDead"/>).
    /// </summary>
    public void RemoveAt(int index)
    {
        // The uint casts fold a negative index into the same upper-bound check.
        if ((uint)index >= (uint)_slots || _gen[index] == 0)
        {
            return;
        }
        _gen[index] = 0;
        _rows[index] = default;
        _count--;
        // Empty top slots are trimmed, so walks stop at the highest row held (section 32.5).
        while (_slots > 0 && _gen[_slots - 1] == 0)
        {
            _slots--;
        }
    }

    public void Clear()
    {
        // Every slot at or above _slots has generation 0, kept so by the trim in RemoveAt, so
        // clearing can stop there.
        Array.Clear(_gen, 0, _slots);
        Array.Clear(_rows, 0, _slots);
        _slots = 0;
        _count = 0;
    }

    /// <summary>
    /// The id a slot's row carries, for a walk over the array without a generation (<see cref="Has"/> needs the id it is about to check). <see cref="EntityId.None"/> for a slot that
    /// holds no row.
    /// </summary>
    public EntityId IdAt(int index) => (uint)index >= (uint)_slots || _gen[index] == 0 ? EntityId.None : new EntityId((uint)index, _gen[index]);

    /// <summary>
    /// The row a slot holds, for a walk over the backing in ascending index order, which is ascending id order too.
    /// A slot that holds nothing is an error, not a zero row.
    /// </summary>
    public ref TRow RowAt(int index)
    {
        if ((uint)index >= (uint)_slots || _gen[index] == 0)
        {
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"{Section}: no row at index {index}"));
        }
        return ref _rows[index];
    }

    /// <summary>Ascending index order is ascending id order and is part of the determinism contract - walking a hash order instead would shuffle results between equally-correct platforms (section 7.3).</summary>
    public Enumerator GetEnumerator() => new(this);

    public struct Enumerator
    {
        private readonly EntityTable<TRow> _t;
        private int _i;

        internal Enumerator(EntityTable<TRow> t)
        {
            _t = t;
            _i = -1;
        }

        public EntityId Current => new((uint)_i, _t._gen[_i]);

        public bool MoveNext()
        {
            // _i starts at -1 so the first MoveNext lands on slot 0.
            while (++_i < _t._slots)
            {
                if (_t._gen[_i] != 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

/// <summary>
/// A view of a registry for consumers: reading is public, creating and destroying through it are internal (section 20.5).
/// </summary>
public sealed class HostEntityView : IEntityView
{
    private readonly EntityRegistry _registry;

    internal HostEntityView(EntityRegistry registry) => _registry = registry;

    public bool IsAlive(EntityId id) => _registry.IsAlive(id);
    public int AliveCount => _registry.AliveCount;
    public int SlotCount => _registry.SlotCount;
    public IEnumerable<EntityId> Alive() => _registry.Alive();

    internal EntityId Create() => _registry.Create();
    internal bool Destroy(EntityId id) => _registry.Destroy(id);
}
