using System;

namespace Obririx.Net.Action;

/// The sender's ring of recent input, consecutive sequences indexed by
/// `seq % Size`. The next sequence is `Next`.
public sealed partial class InputHistory<T, TPolicy> : IInputSource<T>
    where T : unmanaged
    where TPolicy : ISequencedInput<T>
{
    private readonly T[] _ring;
    private long _next;

    public InputHistory(int size = 256)
    {
        // A power of two divides 65536, so a 16-bit sequence modulo `Size` picks the same slot as
        // the full sequence, even across the wrap.
        if (size < 2 || size > 32768 || (size & (size - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(size), "a power of two from 2 to 32768");
        _ring = new T[size];
    }

    public int Size => _ring.Length;

    /// Entries held.
    public int Count { get; private set; }

    public long Next => _next;

    /// The next input's sequence number, as it goes on the wire.
    public ushort NextSeq => (ushort)_next;

    /// Stamp `entry` with the next sequence and keep it, rotating the oldest
    /// out once `Size` are held. Returns the sequence stamped.
    public ushort Push(ref T entry)
    {
        ushort seq = NextSeq;
        entry = TPolicy.WithSeq(in entry, seq);
        _ring[seq % _ring.Length] = entry;
        _next++;
        if (Count < _ring.Length) Count++;
        return seq;
    }

    public bool TryGet(ushort seq, out T entry)
    {
        // 16-bit distance back from the newest held: 0 for the newest, Count - 1 for the oldest.
        if ((ushort)(NextSeq - 1 - seq) < Count)
        {
            entry = _ring[seq % _ring.Length];
            return true;
        }
        entry = default;
        return false;
    }

    /// Copy the newest inputs not yet acknowledged (every held one before any
    /// acknowledgement), at least one and at most `maxEntries`, oldest first,
    /// into `into`. Returns the entries written.
    public int Newest(ushort acked, bool hasAcked, int maxEntries, Span<T> into)
    {
        if (maxEntries < 1) throw new ArgumentOutOfRangeException(nameof(maxEntries));
        if (Count == 0) return 0;

        // 16-bit subtraction counts the sequences after `acked`: `NextSeq` 10 with `acked` 7 gives
        // 2 (sequences 8 and 9). An ack at or past the newest wraps to 0 or to a large value,
        // which the next lines bound.
        int unacked = hasAcked ? (ushort)(NextSeq - acked - 1) : Count;
        if (unacked > Count) unacked = Count;
        // At least one, so a packet always carries the newest input even when everything is acked.
        int count = unacked < 1 ? 1 : unacked > maxEntries ? maxEntries : unacked;

        for (int i = 0; i < count; i++)
        {
            // Oldest first: index i holds sequence `NextSeq - count + i`, kept in 16 bits.
            into[i] = _ring[(ushort)(NextSeq - count + i) % _ring.Length];
        }
        return count;
    }
}

/// Knobs for how often input goes out. Every default is a usable setting.
public sealed record InputSendSettings
{
    /// The longest a held input waits before it is sent anyway.
    public int SendIntervalMs { get; init; } = 50;

    /// A fresh submission produces a packet now, so `SendIntervalMs` doesn't
    /// hold back input-driven feedback.
    public bool SendOnAction { get; init; } = true;

    /// Caps one packet's entries however large the history.
    public int MaxEntriesPerPacket { get; init; } = 6;
}

/// When held input is due for the wire, and when each sequence was first
/// sent. Owns only *when*; the caller packs and sends the packet.
/// The stamp ring holds each sequence's first send time.
public sealed class InputSendSchedule
{
    private readonly InputSendSettings _settings;
    private readonly int _packetCapacity;
    private readonly int _regular;
    private readonly long[] _sentFor;
    private readonly long[] _firstSent;

    public InputSendSchedule(InputSendSettings settings, int packetCapacity, int stampSize = 256)
    {
        _settings = settings ?? new InputSendSettings();
        if (packetCapacity < 1) throw new ArgumentOutOfRangeException(nameof(packetCapacity));
        if (_settings.MaxEntriesPerPacket < 1) throw new ArgumentOutOfRangeException(nameof(settings));
        if (stampSize < 2 || stampSize > 32768 || (stampSize & (stampSize - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(stampSize), "a power of two from 2 to 32768");
        _packetCapacity = packetCapacity;
        // A regular packet holds the smaller of the setting and the packet capacity.
        _regular = _settings.MaxEntriesPerPacket < packetCapacity ? _settings.MaxEntriesPerPacket : packetCapacity;
        _sentFor = new long[stampSize];
        _firstSent = new long[stampSize];
        // -1 marks a slot never stamped, since sequences start at 0.
        Array.Fill(_sentFor, -1L);
    }

    public InputSendSettings Settings => _settings;

    /// The next entry's sequence.
    public long Next { get; private set; }

    /// Every entry below this one has been in a sent packet.
    public long UnsentFrom { get; private set; }

    /// Don't send before this, unless a submission or backlog forces it.
    public long NextSendMs { get; private set; }

    /// Every submitted input becomes an entry.
    public void Made() => Next++;

    public bool PacketFull => Next - UnsentFrom >= _packetCapacity;

    /// At least a regular packet's worth of entries has not been sent yet.
    public bool UnsentBacklog => Next - UnsentFrom >= _regular;

    /// Time to send — there is held input to carry and the interval has
    /// passed, input was just submitted while `SendOnAction` is set, or the
    /// unsent backlog fills a regular packet.
    public bool Due(long nowMs, bool action, int held)
        => held > 0 && (nowMs >= NextSendMs || (action && _settings.SendOnAction) || UnsentBacklog);

    /// How many entries the next packet should be packed with — the regular
    /// count, more when the unsent backlog is larger, never past the packet
    /// capacity.
    public int EntriesToSend
    {
        get
        {
            long unsent = Next - UnsentFrom;
            // Example: with a regular count of 6 and a capacity of 20, 2 unsent gives 6, 9 gives 9
            // and 30 gives 20.
            return unsent < _regular ? _regular : unsent > _packetCapacity ? _packetCapacity : (int)unsent;
        }
    }

    /// Everything up to `Next` counts as sent. The last `maxEntries`
    /// sequences get a first-send time unless they already had one. `Next`
    /// itself doesn't move.
    public void Sent(long nowMs, int maxEntries)
    {
        UnsentFrom = Next;
        // Early on, fewer than `maxEntries` sequences exist, so the start is clamped to 0.
        long first = Next - maxEntries;
        for (long i = first < 0 ? 0 : first; i < Next; i++)
        {
            int slot = (int)(i % _sentFor.Length);
            // A resent sequence keeps its first send time. Only a different sequence taking the
            // slot restamps it.
            if (_sentFor[slot] != i)
            {
                _sentFor[slot] = i;
                _firstSent[slot] = nowMs;
            }
        }
    }

    public void Scheduled(long nowMs) => NextSendMs = nowMs + _settings.SendIntervalMs;

    /// When a sequence first went onto the wire. False for one the stamp ring
    /// has since forgotten.
    public bool TryFirstSent(ushort seq, out long sentMs)
    {
        // Taken from the low 16 bits. It matches the full sequence's slot because the stamp size
        // divides 65536.
        int slot = seq % _sentFor.Length;
        long stamped = _sentFor[slot];
        sentMs = _firstSent[slot];
        // Only the low 16 bits are compared, and slots still at -1 never match.
        return stamped >= 0 && (ushort)stamped == seq;
    }
}
