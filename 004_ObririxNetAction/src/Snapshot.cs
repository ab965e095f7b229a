using System;

namespace Obririx.Net.Action;

/// A pair of states to interpolate between, or a single one when there is no
/// later state.
public readonly struct InterpolationSample<T> where T : struct
{
    public InterpolationSample(in T from, long fromMs, long fromUpdateTick, bool fromAfter, bool hasTo, in T to, long toMs, bool starved)
    {
        From = from;
        FromMs = fromMs;
        FromUpdateTick = fromUpdateTick;
        FromAfter = fromAfter;
        HasTo = hasTo;
        To = to;
        ToMs = toMs;
        Starved = starved;
    }

    public T From { get; }

    public long FromMs { get; }

    public long FromUpdateTick { get; }

    public bool FromAfter { get; }

    public bool HasTo { get; }

    public T To { get; }

    public long ToMs { get; }

    public bool Starved { get; }
}

/// The last `Size` snapshots' entity states, each slot keyed by its 16-bit
/// sequence.
public sealed partial class SnapshotHistory<T, TPolicy> where T : struct where TPolicy : ISnapshotEntity<T>
{
    private readonly T[][] _states;
    private readonly long[][] _updated;
    private readonly int[] _count;
    /// <summary>
    /// These are parallel per-slot arrays, and `_seq` tells which sequence a valid slot holds.
    /// </summary>
    private readonly ushort[] _seq;
    private readonly long[] _tick;
    private readonly long[] _received;
    private readonly bool[] _valid;
    private readonly int _msPerTick;

    public SnapshotHistory(int size, int msPerTick, int initialCapacity = 64)
    {
        if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
        if (msPerTick < 1) throw new ArgumentOutOfRangeException(nameof(msPerTick));

        _states = new T[size][];
        _updated = new long[size][];
        _count = new int[size];
        _seq = new ushort[size];
        _tick = new long[size];
        _received = new long[size];
        _valid = new bool[size];
        _msPerTick = msPerTick;

        for (int i = 0; i < size; i++)
        {
            // The `_updated` arrays stay null until `Prepare` first sizes them.
            _states[i] = new T[initialCapacity];
        }
    }

    public int Size => _states.Length;

    /// Drop every snapshot without releasing capacity. Use when the transport
    /// restarts its sequence.
    public void Clear()
    {
        // `_seq`, `_tick` and the state arrays remain, but every lookup ignores invalid slots.
        Array.Clear(_valid);
        Array.Clear(_count);
    }

    public bool TryGet(ushort seq, out ReadOnlySpan<T> states)
    {
        int slot = seq % _states.Length;
        // The sequence check rejects another sequence that maps to the same slot.
        if (_valid[slot] && _seq[slot] == seq)
        {
            states = _states[slot].AsSpan(0, _count[slot]);
            return true;
        }
        states = default;
        return false;
    }

    /// Whether the slot already holds `seq` or a newer snapshot.
    public bool HoldsSameOrNewer(ushort seq)
    {
        int slot = seq % _states.Length;
        // Compared as a signed 16-bit distance, so a held 2 counts as newer than an incoming
        // 65535.
        return _valid[slot] && ((short)(_seq[slot] - seq)) >= 0;
    }

    /// The slot's state array, grown to at least `capacity` entries, for the
    /// caller to decode into. The slot stays invalid until committed.
    public Span<T> Prepare(ushort seq, int capacity)
    {
        int slot = seq % _states.Length;
        int grown = _states[slot].Length;
        if (grown < capacity)
            _states[slot] = new T[grown > capacity / 2 ? 2 * grown : capacity];
        long[]? updated = _updated[slot];
        // Kept at least as long as the state array, so each entity index has a change tick.
        if (updated is null || updated.Length < _states[slot].Length)
            _updated[slot] = new long[_states[slot].Length];
        // Invalid until `Commit`, so lookups skip a slot that is being rewritten.
        _valid[slot] = false;
        return _states[slot];
    }

    /// The entity's state from the held snapshot where it changed most
    /// recently, with that change's tick and the snapshot's arrival time.
    public bool TryLatest(uint id, out T state, out long updateTick, out long receivedMs)
    {
        int bestSlot = -1;
        int bestIndex = -1;
        // Entity time orders the change, newest snapshot breaks the tie — a
        // resend keeps the value it rode in with, so value alone would stall.
        long bestUpdate = long.MinValue;
        long bestTick = long.MinValue;
        // A linear scan of every held snapshot.
        for (int i = 0; i < _states.Length; i++)
        {
            if (!_valid[i]) continue;
            int index = Find(_states[i].AsSpan(0, _count[i]), id);
            if (index < 0) continue;
            long update = _updated[i][index];
            if (update < bestUpdate) continue;
            // On an equal change tick, only a strictly newer snapshot tick replaces the pick.
            if (update == bestUpdate && _tick[i] <= bestTick) continue;
            bestUpdate = update;
            bestTick = _tick[i];
            bestSlot = i;
            bestIndex = index;
        }
        // An id absent from every held snapshot gives default values and false.
        if (bestSlot < 0)
        {
            state = default;
            updateTick = 0;
            receivedMs = 0;
            return false;
        }
        state = _states[bestSlot][bestIndex];
        updateTick = bestUpdate;
        receivedMs = _received[bestSlot];
        return true;
    }

    /// Mark the slot `Prepare` gave for `seq` filled with `count` states of
    /// server tick `tick`. Each entity's change tick is `tick` when this
    /// snapshot wrote it (or it is new, or the snapshot is full), else the one
    /// it had in the baseline it was carried from.
    public void Commit(ushort seq, int count, long tick, long receivedMs,
        ReadOnlySpan<T> baseline, bool delta, ushort baselineSeq)
    {
        int slot = seq % _states.Length;
        int baseSlot = baselineSeq % _states.Length;
        // The baseline's change ticks are only still there if its slot was not the one just prepared.
        bool carried = delta && baseSlot != slot && _valid[baseSlot] && _seq[baseSlot] == baselineSeq;
        T[] states = _states[slot];
        long[] updated = _updated[slot]!;
        for (int i = 0; i < count; i++)
        {
            int at = carried && !TPolicy.Updated(in states[i]) ? Find(baseline, TPolicy.IdOf(in states[i])) : -1;
            updated[i] = at >= 0 ? _updated[baseSlot][at] : tick;
        }
        _seq[slot] = seq;
        _count[slot] = count;
        _tick[slot] = tick;
        _received[slot] = receivedMs;
        _valid[slot] = true;
    }

    /// The entity's states around `atMs` on the server clock (a snapshot of
    /// tick t stands at t times the tick length): `From` the newest at or
    /// before it, `To` the oldest after it. With nothing at or before, `From`
    /// is the oldest after (`FromAfter`); with nothing after, there is no `To`
    /// and the sample is starved. False when no held snapshot has the entity.
    public bool TrySample(uint id, long atMs, out InterpolationSample<T> sample)
    {
        int fromSlot = -1, fromIndex = -1, toSlot = -1, toIndex = -1;
        for (int i = 0; i < _states.Length; i++)
        {
            if (!_valid[i]) continue;
            int index = Find(_states[i].AsSpan(0, _count[i]), id);
            if (index < 0) continue;
            long ms = _tick[i] * _msPerTick;
            if (ms <= atMs)
            {
                if (fromSlot < 0 || ms > _tick[fromSlot] * _msPerTick) { fromSlot = i; fromIndex = index; }
            }
            else if (toSlot < 0 || ms < _tick[toSlot] * _msPerTick) { toSlot = i; toIndex = index; }
        }
        if (fromSlot < 0 && toSlot < 0)
        {
            sample = default;
            return false;
        }
        bool after = fromSlot < 0;
        if (after) (fromSlot, fromIndex) = (toSlot, toIndex);
        bool hasTo = !after && toSlot >= 0;
        sample = new InterpolationSample<T>(in _states[fromSlot][fromIndex], _tick[fromSlot] * _msPerTick,
            _updated[fromSlot][fromIndex], after, hasTo,
            hasTo ? _states[toSlot][toIndex] : default, hasTo ? _tick[toSlot] * _msPerTick : 0, !after && !hasTo);
        return true;
    }

    /// Index of `id` in a snapshot's states, which the decoder leaves in
    /// ascending id order; -1 when absent.
    private static int Find(ReadOnlySpan<T> states, uint id)
    {
        int lo = 0, hi = states.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >>> 1;
            uint at = TPolicy.IdOf(in states[mid]);
            if (at == id) return mid;
            if (at < id) lo = mid + 1; else hi = mid - 1;
        }
        return -1;
    }
}
