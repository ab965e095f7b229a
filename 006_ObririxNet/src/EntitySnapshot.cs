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
