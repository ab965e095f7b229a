/*
 * Provides matched little-endian binary encoding for simulation data. SimWriter appends values to
 * a growable byte buffer, and SimReader reads them back from a span in the same order. Byte arrays
 * and strings carry a 32-bit length prefix, with strings in UTF-8. Fix64 and EntityId travel as
 * their raw 64-bit values. A truncated read or a negative length raises SimFormatException.
 */
using System.Buffers.Binary;
using System.Text;

namespace Obririx.Sim.Kernel;

/// Little-endian binary reader over a byte span.
public ref struct SimReader
{
    private readonly ReadOnlySpan<byte> _data;
    /// <summary>
    /// Only Take advances this, so it always stays between 0 and the data length.
    /// </summary>
    private int _pos;

    public SimReader(ReadOnlySpan<byte> data) { _data = data; _pos = 0; }

    public int Position => _pos;
    public int Remaining => _data.Length - _pos;
    public bool End => _pos >= _data.Length;

    private ReadOnlySpan<byte> Take(int n)
    {
        // Comparing n with the remaining count instead of computing _pos + n avoids int overflow.
        // This check also rejects a negative length prefix read from corrupt data.
        if (n < 0 || n > _data.Length - _pos)
            throw new SimFormatException($"unexpected end of data at byte {_pos} (need {n}, have {_data.Length - _pos})");
        var slice = _data.Slice(_pos, n);
        _pos += n;
        return slice;
    }

    public byte ReadByte() => Take(1)[0];
    /// <summary>
    /// Only 0 and 1 are accepted, matching WriteBool, so a stray byte fails instead of reading as
    /// true.
    /// </summary>
    public bool ReadBool() => ReadByte() switch { 0 => false, 1 => true, var b => throw new SimFormatException($"invalid bool byte {b}") };
    public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public Fix64 ReadFix64() => Fix64.FromRaw(ReadInt64());
    public EntityId ReadEntity() => EntityId.FromPacked(ReadUInt64());
    public ReadOnlySpan<byte> ReadBytes() => Take(ReadInt32());
    /// <summary>
    /// Reads a length the caller already knows; it pairs with WriteRaw, which writes no prefix.
    /// </summary>
    public ReadOnlySpan<byte> ReadRaw(int n) => Take(n);
    public string ReadString() => Encoding.UTF8.GetString(Take(ReadInt32()));
}

/// Malformed or truncated binary simulation data.
public sealed class SimFormatException(string message) : Exception(message);

/// Little-endian binary writer with a growable buffer.
public sealed class SimWriter
{
    private byte[] _buf;
    private int _len;

    /// <summary>
    /// The minimum of 16 keeps the doubling in Grow from looping forever when the buffer is
    /// zero-sized; for example, a capacity of 0 still allocates 16 bytes.
    /// </summary>
    public SimWriter(int capacity = 256) => _buf = new byte[IntMath.Max(16, capacity)];

    public int Length => _len;
    /// <summary>
    /// This is a view of the internal buffer, and a later resize in Grow leaves it pointing at the
    /// old array; ToArray copies instead.
    /// </summary>
    public ReadOnlySpan<byte> Span => _buf.AsSpan(0, _len);
    public byte[] ToArray() => _buf.AsSpan(0, _len).ToArray();
    public void Clear() => _len = 0;

    /// <summary>
    /// Reserves n bytes at the end for the caller to fill. For example, a 256-byte buffer holding
    /// 250 bytes asked for 20 doubles to 512.
    /// </summary>
    private Span<byte> Grow(int n)
    {
        if (_len + n > _buf.Length)
        {
            int cap = _buf.Length;
            while (cap < _len + n) cap *= 2;
            Array.Resize(ref _buf, cap);
        }

        var span = _buf.AsSpan(_len, n);
        _len += n;
        return span;
    }

    public void WriteByte(byte v) => Grow(1)[0] = v;
    public void WriteBool(bool v) => WriteByte(v ? (byte)1 : (byte)0);
    public void WriteInt16(short v) => BinaryPrimitives.WriteInt16LittleEndian(Grow(2), v);
    public void WriteUInt16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), v);
    public void WriteInt32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Grow(4), v);
    public void WriteUInt32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), v);
    public void WriteInt64(long v) => BinaryPrimitives.WriteInt64LittleEndian(Grow(8), v);
    public void WriteUInt64(ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Grow(8), v);
    public void WriteFix64(Fix64 v) => WriteInt64(v.Raw);
    public void WriteEntity(EntityId e) => WriteUInt64(e.Packed);

    public void WriteBytes(ReadOnlySpan<byte> bytes)
    {
        WriteInt32(bytes.Length);
        bytes.CopyTo(Grow(bytes.Length));
    }

    public void WriteRaw(ReadOnlySpan<byte> bytes) => bytes.CopyTo(Grow(bytes.Length));

    public void WriteString(string s)
    {
        // The byte count is computed first so the prefix precedes the bytes encoded straight into
        // the reserved span.
        int byteCount = Encoding.UTF8.GetByteCount(s);
        WriteInt32(byteCount);
        Encoding.UTF8.GetBytes(s.AsSpan(), Grow(byteCount));
    }
}
