using System;

namespace Obririx.Net.Action;

/// A snapshot entity whose id and change flag come from a schema held in the
/// type parameter, so the decoder dispatches statically.
public readonly partial struct SchemaEntity<T, TSchema> : ISnapshotEntity<T>
    where T : unmanaged
    where TSchema : IEntitySchema<T>
{
    public static uint IdOf(in T entry) => TSchema.IdOf(in entry);

    /// The decoder ages every entity a snapshot carried without writing it;
    /// one it wrote has age 0.
    public static bool Updated(in T entry) => TSchema.AgeOf(in entry) == 0;

    static uint ISnapshotEntity<T>.IdOf(in T entry) => SchemaEntity<T, TSchema>.IdOf(in entry);

    static bool ISnapshotEntity<T>.Updated(in T entry) => SchemaEntity<T, TSchema>.Updated(in entry);
}

public static class SchemaSnapshots
{
    /// Decode `frame` into `history` against the baseline its header names.
    /// False for a snapshot already held or older, or when a named baseline is
    /// out of range or no longer held. `removedScratch` grows as needed.
    public static bool Apply<T, TSchema>(
        SnapshotHistory<T, SchemaEntity<T, TSchema>> history,
        ReadOnlySpan<byte> frame,
        long tick,
        long receivedMs,
        ref uint[] removedScratch,
        out ushort seq)
        where T : unmanaged
        where TSchema : IEntitySchema<T>
    {
        ArgumentNullException.ThrowIfNull(history);

        EntityFrame.ReadHeader(frame, out seq, out ushort baselineSeq);

        // Checked before `Prepare`, which would invalidate the slot the held snapshot sits in.
        if (history.HoldsSameOrNewer(seq)) return false;

        ReadOnlySpan<T> baseline = default;
        // A baseline sequence of ushort.MaxValue marks a full snapshot with no baseline.
        bool delta = baselineSeq != ushort.MaxValue;
        // The 16-bit distance also rejects a baseline newer than `seq`, since that wraps to a
        // large value.
        if (delta && ((ushort)(seq - baselineSeq) >= history.Size || !history.TryGet(baselineSeq, out baseline)))
            return false;

        // The body follows the four header bytes.
        ReadOnlySpan<byte> body = frame[4..];
        // Room for every baseline entity, plus at most one per two body bytes, plus one.
        Span<T> scratch = history.Prepare(seq, baseline.Length + body.Length / 2 + 1);
        // Doubled so a slowly growing baseline doesn't reallocate on every frame.
        if (removedScratch.Length < baseline.Length) removedScratch = new uint[baseline.Length * 2];
        int written = EntitySnapshotDecoder<T, TSchema>.Decode(body, baseline, scratch, removedScratch);
        // The slot stays invalid until this commit, so a decode that throws leaves nothing
        // half-written visible.
        history.Commit(seq, written, tick, receivedMs, baseline, delta, baselineSeq);
        return true;
    }
}
