namespace Obririx.Net;

using System;
using System.Buffers.Binary;

/// <summary>
/// A party's sending half of the entity snapshot format: it owns the ring of what it has sent and its acknowledgement state, builds each state message, and accounts for the bytes it spends.
/// Data are supplied by the caller each tick — the state and its priority weights — in rows of <typeparamref name="T"/> the schema packs to the wire; the stream remembers only the few states a lossy link can still disagree about, not the whole state again.
/// </summary>
/// <remarks>
/// This is what `ship` and `remote_ship` do on the Godot side, written once: the sequence assignment, the ring buffer bookkeeping, the acknowledgement bookkeeping, and the byte accounting.
/// </remarks>
public sealed class EntityStream<T, TSchema>
    where T : unmanaged
    where TSchema : IEntitySchema<T> {

    private BaselineRing<T> _ring;

    /// <summary>Start a stream with room for <paramref name="ringSize"/> unconfirmed states, which must be at least two — the pair a one-tick loss has to choose between.</summary>
    public EntityStream(int ringSize = 32, bool pinned = false) {
        if (ringSize < 2) throw new ArgumentOutOfRangeException(nameof(ringSize));
        _ring = new BaselineRing<T>(ringSize, pinned);
    }

    /// <summary>The sequence the next state message will carry.</summary>
    public ushort NextSeq { get; private set; }

    /// <summary>Whether the client has confirmed <em>any</em> state yet — until it has, the only safe state to send is a full one.</summary>
    public bool HasAck { get; private set; }

    /// <summary>The newest state the client has confirmed.</summary>
    public ushort LastAck { get; private set; }

    public BaselineRing<T> Ring => _ring;

    /// <summary>The accounting of the last state message written.</summary>
    public EntitySnapshotStats LastStats { get; private set; }

    /// <summary>Record the client's acknowledgement of state <paramref name="seq"/>.</summary>
    public void Ack(ushort seq) {
        // NoSeq is the marker a full state carries as its baseline, so an ack of it names no state
        // and is dropped.
        if (seq == EntityFrame.NoSeq) return;
        // an ack for a state not sent yet is ignored, and so is one no newer than the ack already held
        if (unchecked((short)(seq - NextSeq)) >= 0) return;
        // Before the first ack, LastAck holds nothing meaningful, so the age comparison applies
        // only once HasAck is set.
        if (HasAck && unchecked((short)(seq - LastAck)) <= 0) return;
        LastAck = seq;
        HasAck = true;
    }

    /// <summary>Forget the acknowledgement state — for a link that has been re-established, after which the next state must be a full one.</summary>
    public void Reset() => HasAck = false;

    /// <summary>Remember states further back, so a longer loss can still delta. Older states are dropped; the current one is kept.</summary>
    public void Grow(int ringSize) => _ring = _ring.Grown(ringSize);

    /// <summary>Build the next state message into <paramref name="dest"/> and return its accounting, whose byte count includes the frame header.</summary>
    /// <param name="current">The authoritative state, one row per entity, in wire order.</param>
    /// <param name="weight">One priority weight per entity; higher goes first. Index-aligned.</param>
    /// <param name="budget">How many bytes this message may take — the transport's limit less the gamedata byte and anything the caller puts in front.</param>
    public EntitySnapshotStats Write(EntitySnapshotBuilder<T, TSchema> builder, ReadOnlySpan<T> current, ReadOnlySpan<int> weight, int budget, Span<byte> dest) {
        ArgumentNullException.ThrowIfNull(builder);
        // the header takes four bytes and the two counts another four, so there is nothing to send from a budget below that
        if (budget < EntityFrame.HeaderSize + 4) throw new ArgumentOutOfRangeException(nameof(budget), "budget below a frame header and two counts");

        ushort seq = NextSeq;
        // The sequence is taken and advanced before the build, so every message gets its own
        // sequence whether it turns out full or a delta.
        NextSeq = EntityFrame.Next(NextSeq);

        ReadOnlySpan<T> baseline = default;
        // Delta only if the acked state is fewer than Size sequences back; otherwise its slot may
        // already hold a newer state. With a ring of 32, seq 40 against ack 8 is 32 back and goes
        // full. The ushort cast handles wrap: seq 3 against ack 65530 is 9 back.
        bool delta = HasAck && unchecked((ushort)(seq - LastAck)) < _ring.Size && _ring.TryGet(LastAck, out baseline);

        // The slot is prepared before building so the builder writes the state it keeps straight
        // into the ring.
        Span<T> keep = _ring.Prepare(seq, current.Length);
        int stateBudget = budget - EntityFrame.HeaderSize;
        EntitySnapshotStats stats = builder.Build(baseline, delta, current, weight, stateBudget, stateBudget / 4, dest[EntityFrame.HeaderSize..], keep, out int known);
        _ring.Commit(seq, known);

        // The header is written last because its baseline field depends on whether the builder
        // fell back to a full state.
        BinaryPrimitives.WriteUInt16LittleEndian(dest, seq);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[2..], stats.Full ? EntityFrame.NoSeq : LastAck);
        // With the four-byte header, a builder result of 100 bytes is reported as 104.
        return LastStats = stats with { Bytes = stats.Bytes + EntityFrame.HeaderSize };
    }
}
