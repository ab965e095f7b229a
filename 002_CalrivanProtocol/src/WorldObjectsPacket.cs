using System;
using Obririx.Net;

namespace Calrivan.Protocol;

public static class WorldObjectsPacket
{
    /// <summary>type:u8 tick:u32 count:u8.</summary>
    public const int HeaderSize = 1 + 4 + 1;
    /// <summary>kind:u8 id:u32 stateLength:u8.</summary>
    public const int EntryHeaderSize = 1 + 4 + 1;
    /// <summary>The largest state an object may put on the wire.</summary>
    public const int MaxStateBytes = 0x20;
    /// <summary>One-byte count ceiling.</summary>
    public const int MaxEntries = 0xFF;
    /// <summary>
    /// The writer clamps its buffer to this, so Fits refuses entries that would push the packet
    /// past 1000 bytes. At 6 + 32 = 38 bytes per full entry, that allows 26 full-size entries.
    /// </summary>
    public const int MaxSize = 1000;

    public static WorldObjectsWriter Begin(Span<byte> dest, uint tick) => new(dest, tick);

    /// <summary>
    /// Reads from just after the type byte, which the caller has already consumed.
    /// </summary>
    public static (uint Tick, int Count) ReadHeader(ref WireReader r) => (r.U32(), r.U8());

    public static WorldObjectEntry ReadEntry(ref WireReader r)
    {
        var kind = (WorldObjectKind)r.U8();
        // An undefined kind fails the whole packet instead of being skipped.
        if (!Enum.IsDefined(kind)) throw new FormatException("world object kind");
        var id = r.U32();
        var len = r.U8();
        if (len > MaxStateBytes) throw new FormatException("world object state length");
        return new WorldObjectEntry(kind, id, r.Bytes(len));
    }

    public static void End(ref WireReader r)
    {
        // Bytes left after the last counted entry fail the packet.
        if (r.Remaining != 0) throw new FormatException("world objects size");
    }
}

public ref struct WorldObjectsWriter
{
    private readonly Span<byte> _buf;
    private WireWriter _w;
    public int Count;

    public WorldObjectsWriter(Span<byte> dest, uint tick)
    {
        _buf = dest.Length > WorldObjectsPacket.MaxSize
            ? dest[..WorldObjectsPacket.MaxSize] : dest;
        _w = new WireWriter(_buf);
        _w.U8(31);   // packet type
        _w.U32(tick);
        // This is offset 5, after the type and tick bytes, where Finish writes the real count.
        _w.U8(0);    // count byte: patched by Finish
        Count = 0;
    }

    /// <summary>
    /// Count stays below 255 so the one-byte count cannot wrap. The entry header and its state must
    /// also fit in the space left.
    /// </summary>
    public readonly bool Fits(int stateLength) =>
        Count < WorldObjectsPacket.MaxEntries &&
        _w.Remaining >= WorldObjectsPacket.EntryHeaderSize + stateLength;

    /// <summary>Add one entry; throws when it does not fit (callers check Fits first).</summary>
    public void Add(WorldObjectKind kind, uint id, ReadOnlySpan<byte> state)
    {
        // Fits does not check the state cap, so it is tested here. The reader rejects any state
        // longer than 32 bytes.
        if (state.Length > WorldObjectsPacket.MaxStateBytes || !Fits(state.Length))
            throw new ArgumentOutOfRangeException(nameof(state), "world object over the wire bound");
        _w.U8((byte)kind);
        _w.U32(id);
        _w.U8((byte)state.Length);
        state.CopyTo(_w.Free);
        // The raw copy does not advance the writer, so the position is moved by hand.
        _w.Position += state.Length;
        Count++;
    }

    /// <summary>A gone marker: state_len 0.</summary>
    public void Gone(WorldObjectKind kind, uint id) => Add(kind, id, ReadOnlySpan<byte>.Empty);

    /// <summary>Patch the count byte; returns the packet length.</summary>
    public readonly int Finish()
    {
        _buf[5] = (byte)Count;
        return _w.Position;
    }
}

public readonly ref struct WorldObjectEntry
{
    public WorldObjectEntry(WorldObjectKind kind, uint id, ReadOnlySpan<byte> state)
    {
        Kind = kind;
        Id = id;
        State = state;
    }
    public WorldObjectKind Kind { get; }
    public uint Id { get; }
    /// <summary>The object's wire state — empty for a gone marker.</summary>
    public ReadOnlySpan<byte> State { get; }
    /// <summary>
    /// Any zero-length state reads as gone, so a live object must send at least one state byte.
    /// </summary>
    public bool Gone => State.IsEmpty;
}
