using System;
using System.Runtime.InteropServices;

namespace Obririx.Net;

/// <summary>
/// Per-client baseline history: a ring of state buffers keyed by packet
/// sequence number. The producer prepares and commits a buffer for each
/// sequence, and acknowledged sequences are looked up as the baseline the
/// next delta is encoded against. Buffers may be allocated pinned.
/// </summary>
public sealed class BaselineRing<T> where T : unmanaged {
	private readonly ushort[] _seq;
	private readonly bool[] _valid;
	private readonly T[][] _states;
	private readonly int[] _count;
	private readonly bool _pinned;

	public BaselineRing(int size, bool pinned = true) : this(size, pinned, true) { }

	private BaselineRing(int size, bool pinned, bool storage) {
		// A power of two divides 65536, so seq % size stays continuous when the ushort sequence
		// wraps: 65535 and 0 land in adjacent slots.
		if (!int.IsPow2(size) || size > 32768)
			throw new ArgumentOutOfRangeException(nameof(size), size, "a power of two up to 32768");
		_seq = new ushort[size];
		_valid = new bool[size];
		_states = new T[size][];
		_count = new int[size];
		_pinned = pinned;
		// Grown passes false because it places buffers itself and fills the remaining slots
		// afterwards.
		if (storage)
			for (int i = 0; i < size; ++i)
				_states[i] = Array.Empty<T>();
	}

	/// <summary>The ring's slot count.</summary>
	public int Size => _seq.Length;

	/// <summary>
	/// A ring of a new size that carries every committed baseline over to
	/// its slot in the new ring, still addressable by its sequence. Slots
	/// that receive no baseline start with empty storage.
	/// </summary>
	public BaselineRing<T> Grown(int size) {
		var grown = new BaselineRing<T>(size, _pinned, false);
		for (int i = 0; i < _seq.Length; ++i) {
			if (!_valid[i])
				continue;
			// A smaller ring can map two baselines to one slot, and the later old slot wins.
			// Buffers move by reference and are not copied.
			int at = _seq[i] % size;
			grown._states[at] = _states[i];
			grown._seq[at] = _seq[i];
			grown._count[at] = _count[i];
			grown._valid[at] = true;
		}
		for (int i = 0; i < size; ++i)
			grown._states[i] ??= Array.Empty<T>();
		return grown;
	}

	/// <summary>Slot address for the producer to wrap into a snapshot.</summary>
	public T[] Storage(int slot) => _states[slot];

	public bool TryGet(ushort seq, out ReadOnlySpan<T> states) {
		int slot = seq % _seq.Length;
		if (_valid[slot] && _seq[slot] == seq) {
			// The buffer may be longer than the committed count, so the span stops at the count.
			states = _states[slot].AsSpan(0, _count[slot]);
			return true;
		}
		states = default;
		return false;
	}

	/// <summary>
	/// Buffer for recording sequence <paramref name="seq"/>, of at least
	/// <paramref name="capacity"/> entries. The slot stays invalid until
	/// <see cref="Commit"/>. A buffer that is too small is replaced by a
	/// fresh, larger one without copying its contents, so the slot's
	/// address changes.
	/// </summary>
	public Span<T> Prepare(ushort seq, int capacity) {
		int slot = seq % _seq.Length;
		// Invalidated first, so the slot's previous sequence is never returned while its buffer is
		// being rewritten.
		_valid[slot] = false;
		if (_states[slot].Length < capacity)
			_states[slot] = NewStates(GrownLength(_states[slot].Length, capacity));
		return _states[slot];
	}

	/// <summary>
	/// The new buffer length for a growing slot: the larger of the request
	/// plus a sixteenth and the current length plus a quarter, rounded up
	/// to a multiple of 16 entries.
	/// </summary>
	public static int GrownLength(int length, int capacity) {
		// Example: length 0 and capacity 100 give 106, rounded to 112. Length 100 and capacity 101
		// give 125, rounded to 128. The + binds tighter than &.
		int grown = Math.Max(capacity + capacity / 16, length + length / 4);
		return grown + 15 & ~15;
	}

	/// <summary>
	/// The GC does not move a pinned array, so its address stays fixed.
	/// </summary>
	private T[] NewStates(int length) => GC.AllocateArray<T>(length, _pinned);

	/// <summary>Mark the buffer filled at sequence <paramref name="seq"/>.</summary>
	public void Commit(ushort seq, int count) {
		int slot = seq % _seq.Length;
		_seq[slot] = seq;
		_count[slot] = count;
		_valid[slot] = true;
	}

	/// <summary>Total bytes held across the ring's buffers, for diagnostics.</summary>
	public long MemoryBytes() {
		long bytes = 0;
		foreach (var buffer in _states)
			bytes += (long)buffer.Length * Marshal.SizeOf<T>();
		return bytes;
	}
}
