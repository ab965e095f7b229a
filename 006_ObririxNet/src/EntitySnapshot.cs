using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Obririx.Net;

/// <summary>One snapshot's counts and size: Bytes the section holds, Known the entities
/// the client knows afterwards, InView those in view, Updates the update entries sent,
/// Deferred those in view that were not sent, Removed those removed, Full whether the
/// section carries the full state.</summary>
public readonly record struct EntitySnapshotStats(int Bytes, int Known, int InView,
    int Updates, int Deferred, int Removed, bool Full);

/// <summary>Host state for building server snapshots: one instance per remote client,
/// reused tick after tick.</summary>
public sealed partial class EntitySnapshotBuilder<T, TSchema> where T : unmanaged where TSchema : IEntitySchema<T>
{
    /// Default for NewEntityAge.
    public const int DefaultNewEntityAge = 32;

    /// Bytes of the update count each update section opens with.
    public const int UpdateCountBytes = 3;

    /// <summary>
    /// Bucket never exceeds 251: a positive long's top bit is at most bit 62, giving 62 * 4 + 3.
    /// </summary>
    private const int Buckets = 256;

    /// The layout this builder encodes with: name the same one in the host's byte
    /// accounting so the numbers match.
    public EntityLayout Layout => L;

    /// Smallest room one entry takes: a byte before the group mask, the mask and one byte after it.
    public static int MinEntryBytes => 1 + L.MaskBytes + 1;

    // Priority bucket: four per power of two, from the log2 of the priority and the
    // two bits under its top bit; priorities up to 1 share bucket 0.
    private static int Bucket(long prio)
    {
        // Worked values: 12 is 0b1100, its top bit is 3 and the two bits under it are 10, so
        // bucket 14. 2 gives 4 and 3 gives 6.
        if (prio <= 1) return 0;
        int top = 63 - BitOperations.LeadingZeroCount((ulong)prio);
        int sub = top >= 2 ? (int)(prio >> (top - 2) & 3) : (int)((prio << (2 - top)) & 3);
        return top * 4 + sub;
    }
    private readonly int[] _bucketCount = new int[Buckets];
    private int[] _baseIdx = new int[Buckets];   // the per-entity tables below grow with this one

    private int[] _keys = new int[Buckets];
    private uint[] _change = new uint[Buckets];
    private int[] _cand = new int[Buckets];
    private bool[] _sel = new bool[Buckets];

    private uint[] _removed = new uint[Buckets];

    private long[] _cw = new long[Buckets * RawPerEntity];

    private long[] _bw = new long[Buckets * RawPerEntity];

    public int NewEntityAge { get; init; } = DefaultNewEntityAge;

    private static readonly EntityLayout L = EntityLayout.Of<T, TSchema>();

    private void Ensure(int n)
    {
        // Growth doubles the capacity and replaces every table without copying, so their contents
        // are lost and callers must refill them after Ensure.
        if (_baseIdx.Length >= n) return;
        int cap = _baseIdx.Length;
        while (cap < n) cap *= 2;
        _baseIdx = new int[cap];
        _keys = new int[cap];
        _change = new uint[cap];
        _cand = new int[cap];
        _sel = new bool[cap];
        _removed = new uint[cap];
        _cw = new long[cap * RawPerEntity];
        _bw = new long[cap * RawPerEntity];
    }

    /// <summary>
    /// Entity j's fields sit at a stride of FieldCount.
    /// </summary>
    private Span<long> Cur(int j) => _cw.AsSpan(j * L.FieldCount, L.FieldCount);
    private Span<long> Base(int j) => _bw.AsSpan(j * L.FieldCount, L.FieldCount);

    private static uint AllGroups => L.AllGroups;

    private static void WriteMask(ref WireWriter w, uint mask)
    {
        // Low byte first over MaskBytes bytes, so the spawn bit lands in the top bit of the last
        // byte.
        for (int i = 0; i < L.MaskBytes; i++) { w.U8((byte)mask); mask >>= 8; }
    }

    /// <summary>Raw field values kept per candidate, for the layout-coded path.</summary>
    private static int RawPerEntity => L.FieldCount;

    /// <summary>
    /// Writes one snapshot section into <paramref name="dest"/> in the form
    /// <see cref="EntitySnapshotDecoder{T, TSchema}"/> reads, and leaves in
    /// <paramref name="known"/> exactly the set the client decodes from it. Both
    /// <paramref name="baseline"/> and <paramref name="current"/> are in ascending id order; a
    /// full section (<paramref name="isDelta"/> false) ignores the baseline. Entities that changed or
    /// are new go by priority, weight times one more than their age, until the entries would pass
    /// <paramref name="budget"/> bytes or number <paramref name="maxExpectations"/>; the rest are
    /// deferred and keep their baseline version. A delta whose removals leave no room falls back to
    /// a full section.
    /// </summary>
    public EntitySnapshotStats Build(ReadOnlySpan<T> baseline, bool isDelta, ReadOnlySpan<T> current,
        ReadOnlySpan<int> weight, int budget, int maxExpectations, Span<byte> dest, Span<T> known, out int knownCount)
    {
        if (!isDelta) baseline = default;
        Ensure(Math.Max(baseline.Length, current.Length));
        Array.Clear(_bucketCount);
        int removed = 0, cands = 0, b = 0;
        for (int i = 0; i < current.Length; i++)
        {
            uint id = TSchema.IdOf(in current[i]);
            for (; b < baseline.Length && TSchema.IdOf(in baseline[b]) < id; b++) _removed[removed++] = TSchema.IdOf(in baseline[b]);
            bool held = b < baseline.Length && TSchema.IdOf(in baseline[b]) == id;
            uint change = L.SpawnBit;
            if (!TSchema.HandCoded)
            {
                TSchema.Get(in current[i], Cur(cands));
                if (held) TSchema.Get(in baseline[b], Base(cands));
            }
            // A changed identity is a respawn, sent as a spawn.
            if (held && (TSchema.HandCoded
                    ? TSchema.Changed(in baseline[b], in current[i], out uint groups)
                    : L.ChangedGroups(Cur(cands), Base(cands), out groups)))
                change = groups;
            int age = held ? TSchema.AgeOf(in baseline[b]) : NewEntityAge;
            _baseIdx[i] = held ? b++ : -1;
            if (change == 0) continue;
            _cand[cands] = i;
            _change[cands] = change;
            _sel[cands] = false;
            _keys[cands] = Bucket((i < weight.Length ? weight[i] : 1) * (long)(age + 1));
            _bucketCount[_keys[cands]]++;
            cands++;
        }
        for (; b < baseline.Length; b++) _removed[removed++] = TSchema.IdOf(in baseline[b]);

        int head = WireWriter.VarUSize((uint)removed) + RemovalBytes(removed) + UpdateCountBytes;
        if (isDelta && head > budget)
            return Build(default, false, current, weight, budget, maxExpectations, dest, known, out knownCount);

        // Highest bucket first; an entry that does not fit is deferred and a smaller one may still.
        int room = budget - head, updates = 0;
        for (int k = Buckets - 1; k >= 0 && room >= MinEntryBytes; k--)
        {
            if (_bucketCount[k] == 0) continue;
            for (int j = 0; j < cands && updates < maxExpectations; j++)
            {
                if (_keys[j] != k) continue;
                int size = EntrySize(j, current, baseline);
                if (size > room) continue;
                _sel[j] = true;
                room -= size;
                updates++;
            }
        }

        var w = new WireWriter(dest);
        w.VarU((uint)removed);
        uint last = 0;
        for (int i = 0; i < removed; i++) { w.VarU(_removed[i] - last); last = _removed[i]; }
        int countAt = w.Position;
        w.Position += UpdateCountBytes;
        Span<long> values = stackalloc long[L.FieldCount];
        int n = 0;
        for (int i = 0, j = 0; i < current.Length; i++)
        {
            int at = j < cands && _cand[j] == i ? j++ : -1;
            if (at >= 0 && _sel[at])
            {
                // The entry is read back as the client will, so known holds what the client holds.
                int start = w.Position;
                WriteEntry(ref w, at, current[i], baseline);
                var back = new WireReader(dest[start..w.Position]);
                uint id = back.VarU();
                uint mask = 0;
                for (int m = 0; m < L.MaskBytes; m++) mask |= (uint)back.U8() << (8 * m);
                known[n++] = EntitySnapshotDecoder<T, TSchema>.ReadEntry(ref back, id, mask,
                    _baseIdx[i] >= 0 ? baseline[_baseIdx[i]] : default, values);
            }
            // A deferred or unchanged entity keeps the version the client holds, if it holds one.
            else if (_baseIdx[i] >= 0)
                known[n++] = EntitySnapshotDecoder<T, TSchema>.Aged(baseline[_baseIdx[i]]);
        }
        dest[countAt] = (byte)updates;
        dest[countAt + 1] = (byte)(updates >> 8);
        dest[countAt + 2] = (byte)(updates >> 16);
        knownCount = n;
        return new EntitySnapshotStats(w.Position, n, current.Length, updates, cands - updates, removed, !isDelta);
    }

    private int EntrySize(int j, ReadOnlySpan<T> current, ReadOnlySpan<T> baseline)
    {
        ref readonly T c = ref current[_cand[j]];
        bool spawn = (_change[j] & L.SpawnBit) != 0;
        int payload = TSchema.HandCoded
            ? spawn ? TSchema.SpawnSize(in c) : TSchema.UpdateSize(in baseline[_baseIdx[_cand[j]]], in c, _change[j])
            : L.Size(Cur(j), spawn ? default : Base(j), spawn ? AllGroups : _change[j], spawn);
        return WireWriter.VarUSize(TSchema.IdOf(in c)) + L.MaskBytes + payload;
    }

    private void WriteEntry(ref WireWriter w, int j, in T c, ReadOnlySpan<T> baseline)
    {
        bool spawn = (_change[j] & L.SpawnBit) != 0;
        w.VarU(TSchema.IdOf(in c));
        WriteMask(ref w, _change[j]);
        if (!TSchema.HandCoded)
            L.Write(ref w, Cur(j), spawn ? default : Base(j), spawn ? AllGroups : _change[j], spawn);
        else if (spawn)
            TSchema.WriteSpawn(ref w, in c);
        else
            TSchema.WriteUpdate(ref w, in baseline[_baseIdx[_cand[j]]], in c, _change[j]);
    }

    private int RemovalBytes(int removed)
    {
        int n = 0;
        uint last = 0;
        // Each id is coded as its gap from the one before, which suits ascending ids: 3, 10, 12
        // become gaps 3, 7, 2, one byte each.
        for (int i = 0; i < removed; i++) { n += WireWriter.VarUSize(_removed[i] - last); last = _removed[i]; }
        return n;
    }
}
