namespace Obririx.Net;

using System;
using System.Buffers.Binary;

/// <summary>
/// A party's receiving half of the entity snapshot format: it owns the ring, the view of the newest state, and the bookkeeping the decoder needs — the previous snapshot to resolve a delta against, the states not yet merged, and the per-tick entity set.
/// </summary>
/// <remarks>
/// This is what `remote_ship` does on the Godot side. The total work it does needs no node, no scene, and no clock, which is the whole reason it is here as a class and not inside the node that drives it.
/// </remarks>
public sealed partial class EntityView<T, TSchema> : IEntitySnapshotReceiver
    where T : unmanaged
    where TSchema : IEntitySchema<T> {

    private static readonly EntityLayout L = EntityLayout.Of<T, TSchema>();

    private readonly BaselineRing<T> _ring;
    private int _count;
    private bool _have;
    // The merge runs every render frame between ticks and must not allocate, so it works in a pair of buffers it fills in turn rather than into a list: "next" is always the one being built and "latest" the one being read, and finishing a merge is a switch of references.
    private T[] _latest = new T[64], _next = new T[64];
    // The state's own sequence stamp of each entity in "latest", computed once when the state is decoded — an entity's stamp does not move between states, so comparing once a state and again per interpolated frame would redo work for nothing.
    private ushort[] _latestFrom = new ushort[64], _nextFrom = new ushort[64];
    /// <summary>
    /// Scratch for the decoder, grown before each decode so it never reallocates mid-decode.
    /// </summary>
    private uint[] _removed = new uint[64];

    /// <summary>Start a view that can resolve deltas against the last <paramref name="ringSize"/> states — enough for the receive delay it will be used at.</summary>
    public EntityView(int ringSize = 32) {
        if (ringSize < 2) throw new ArgumentOutOfRangeException(nameof(ringSize));
        _ring = new BaselineRing<T>(ringSize);
    }

    /// <summary>The newest state this view holds, ready to merge.</summary>
    public ReadOnlySpan<T> Entities => _latest.AsSpan(0, _count);

    /// <summary>Whether any state has been accepted yet — the begin command is not sent until it has.</summary>
    public bool HasSnapshot => _have;

    /// <summary>The sequence of the state in <see cref="Entities"/>.</summary>
    public ushort NewestSeq { get; private set; }

    /// <summary>How many states have been applied — what a readiness test waits for.</summary>
    public long Applied { get; private set; }

    /// <summary>How many states were thrown away for naming a baseline this view no longer, or never, had: loss the client cannot recover from alone.</summary>
    public long MissingBaselines { get; private set; }

    /// <summary>How many states arrived no newer than the one held: reordered or duplicated delivery.</summary>
    public long Stale { get; private set; }

    /// <summary>The accepted state <paramref name="seq"/>, still in the ring; what a renderer interpolates between. Returns false once the ring has moved on.</summary>
    public bool TryGetSnapshot(ushort seq, out ReadOnlySpan<T> entities) => _ring.TryGet(seq, out entities);

    /// <summary>Forget everything, as before a reconnect.</summary>
    public void Reset() {
        // The ring is left as it is; with _have false, the next message is accepted whatever its
        // sequence.
        _have = false;
        _count = 0;
    }

    /// <summary>
    /// Apply a state message: decode it into the new ring slot against its baseline and merge it into the view, returning whether it was accepted. <paramref name="ack"/> is set to the message's sequence.
    /// </summary>
    /// <remarks>
    /// Refusal is the recovery for a link that has lost a full state: the client cannot ask for one, but it can give no ack, and that is how the server is told at all. Anything not newer than the state in hand is neither a usable state nor a baseline, so from there the only cost of loss and reordering is that an interpolated frame is dropped in favour of the next — which is what interpolation does anyway.
    /// </remarks>
    public bool Apply(ReadOnlySpan<byte> frame, out ushort ack) {
        EntityFrame.ReadHeader(frame, out ushort seq, out ushort baseSeq);
        // Set before any check, so it holds the message's sequence whether or not it is accepted;
        // whether to send it follows from the return value.
        ack = seq;

        // The comparison is wrap-aware: after 65534, seq 2 is 4 ahead and accepted. A duplicate
        // differs by 0 and counts as stale.
        if (_have && unchecked((short)(seq - NewestSeq)) <= 0) {
            Stale++;
            return false;
        }

        ReadOnlySpan<T> baseline = default;
        // NoSeq names no baseline: the message is a full state and decodes against an empty one.
        if (baseSeq != EntityFrame.NoSeq) {
            // A baseline too old to be in the ring is not merely unusable: the slot it would have been read from now holds a later state, and a decoder handed it would resolve removals against the wrong ids and copies against the wrong layout's leftovers — silently. The age check is what turns that from a garbled world into an ignored packet; it is also the whole reason the ring is as deep as it is.
            if (unchecked((ushort)(seq - baseSeq) >= _ring.Size) || !_ring.TryGet(baseSeq, out baseline)) {
                MissingBaselines++;
                return false;
            }
        }

        ReadOnlySpan<byte> content = frame[EntityFrame.HeaderSize..];
        // The new state starts as the baseline, so the decode gets a destination sized for both: everything the baseline held plus room for the records the delta carries, plus one.
        Span<T> next = _ring.Prepare(seq, baseline.Length + content.Length / 2 + 1);
        // Doubled so a world that keeps growing does not reallocate on every message.
        if (_removed.Length < baseline.Length) _removed = new uint[baseline.Length * 2];
        int known = EntitySnapshotDecoder<T, TSchema>.Decode(content, baseline, next, _removed);
        _ring.Commit(seq, known);

        // Merge the decoded state into the view.
        _ring.TryGet(seq, out ReadOnlySpan<T> state);
        Merge(state, seq, baseSeq);

        // Updated only after the merge, so NewestSeq and Entities always describe the same state.
        NewestSeq = seq;
        _have = true;
        Applied++;
        return true;
    }

    /// <summary>
    /// Builds "next" from the decoded state, stamping each entity with the sequence it last changed
    /// in: this one for an entity the state wrote (age 0) or one the view did not hold, the held
    /// stamp otherwise; then "next" becomes "latest". A full state (no baseline) wrote everything.
    /// </summary>
    private void Merge(ReadOnlySpan<T> state, ushort seq, ushort baseSeq) {
        if (_next.Length < state.Length) {
            _next = new T[state.Length * 2];
            _nextFrom = new ushort[state.Length * 2];
        }
        for (int i = 0, held = 0; i < state.Length; i++) {
            uint id = TSchema.IdOf(in state[i]);
            // Both states are in ascending id order, so one cursor walks the held one.
            while (held < _count && TSchema.IdOf(in _latest[held]) < id) held++;
            bool kept = baseSeq != EntityFrame.NoSeq && TSchema.AgeOf(in state[i]) != 0
                && held < _count && TSchema.IdOf(in _latest[held]) == id;
            _next[i] = state[i];
            _nextFrom[i] = kept ? _latestFrom[held] : seq;
        }
        (_latest, _next) = (_next, _latest);
        (_latestFrom, _nextFrom) = (_nextFrom, _latestFrom);
        _count = state.Length;
    }
}
