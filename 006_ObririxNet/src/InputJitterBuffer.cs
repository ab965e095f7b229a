namespace Obririx.Net;

using System;

/// <summary>
/// The server's half of its input streams: a jitter buffer per client that delivers one input per simulation tick, in order and regardless of how the packets arrived.
/// Generic over the input type and a policy that says how the buffer treats it.
/// </summary>
public class InputJitterBuffer<T, TPolicy>
    where T : unmanaged
    where TPolicy : IInputPolicy<T> {

    /// <summary>How many inputs are buffered for one client at a time.</summary>
    public const int Size = 64;

    /// <summary>
    /// Pinned allocation.
    /// </summary>
    private readonly T[] _ring = GC.AllocateArray<T>(Size, true);
    private readonly long[] _seqAt = GC.AllocateArray<long>(Size, true);
    /// <summary>
    /// -1 means no input has been seen or played yet.
    /// </summary>
    private long _next = -1, _newest = -1;
    private int _starvedInRow;
    private bool _started;

    /// <summary>
    /// -1 marks an empty slot, since sequence 0 is a real input.
    /// </summary>
    public InputJitterBuffer() => Array.Fill(_seqAt, -1L);

    /// <summary>The seq of the newest input known to exist — whether or not it is buffered yet, since a client only ever knows about the inputs it has sent.</summary>
    public long Newest => _newest;
    /// <summary>When the newest input was received, in the clock's milliseconds.</summary>
    public long NewestArrivalMs { get; private set; }
    /// <summary>The last seq actually consumed, or -1 if none has been.</summary>
    public long LastConsumed { get; private set; } = -1;

    /// <summary>How many ticks the buffer has gone without anything to play.</summary>
    public long Starved { get; private set; }
    /// <summary>How many skip-ahead recoveries have happened.</summary>
    public long CaughtUp { get; private set; }
    /// <summary>How many inputs were skipped or discarded during recoveries.</summary>
    public long Skipped { get; private set; }

    /// <summary>Whether the current tick had nothing to play. The caller decides what starvation means.</summary>
    public bool StarvedThisTick { get; private set; }

    /// <summary>How many consecutive inputs are buffered, starting from the next one to play.</summary>
    public int Depth {
        get {
            if (_next < 0) return 0;
            int i = 0;
            while (i < Size && _seqAt[(int)((_next + i) % Size)] == _next + i) i++;
            return i;
        }
    }

    private void Restart(long seq) {
        Array.Fill(_seqAt, -1L);
        Skipped += seq - _next;
        _next = seq;
        _starvedInRow = 0;
        _started = false;
    }

    /// <summary>
    /// Widens a 16-bit wire sequence to the nearest 64-bit one around _next, within ±32768. With
    /// _next 65534, seq 1 gives delta 3 and unwraps to 65537. Before anything has played, a
    /// sequence maps to itself.
    /// </summary>
    private long Unwrap(ushort seq) {
        long next = _next < 0 ? seq : _next;
        short delta = unchecked((short)(seq - (ushort)next));
        return next + delta;
    }

    private T Pop() {
        int slot = (int)(_next % Size);
        T input = _ring[slot];
        // Clearing the slot is what stops Depth at it and lets a later arrival 64 sequences on
        // reuse it.
        _seqAt[slot] = -1;
        LastConsumed = _next;
        _next++;
        return input;
    }
}
