using System.Buffers.Binary;
using System.Text;

namespace Obririx.Net;

/// <summary>Appends into a caller's span. Every primitive is little-endian.</summary>
public ref struct WireWriter
{
    private readonly Span<byte> _buf;
    public int Position;

    public WireWriter(Span<byte> buffer) => _buf = buffer;
    public readonly int Remaining => _buf.Length - Position;
    public readonly ReadOnlySpan<byte> Written => _buf[..Position];
    public readonly Span<byte> Free => _buf[Position..];

    /// <summary>
    /// The writer makes no room checks of its own; writing past the span throws from the span
    /// indexer.
    /// </summary>
    public void U8(byte v) => _buf[Position++] = v;
    public void U16(ushort v) { BinaryPrimitives.WriteUInt16LittleEndian(_buf[Position..], v); Position += 2; }
    public void I16(short v) { BinaryPrimitives.WriteInt16LittleEndian(_buf[Position..], v); Position += 2; }
    public void U32(uint v) { BinaryPrimitives.WriteUInt32LittleEndian(_buf[Position..], v); Position += 4; }

    /// <summary>
    /// Seven bits per byte, low group first, high bit meaning more follows: 300 becomes AC 02.
    /// </summary>
    public void VarU(uint v) { while (v >= 0x80) { _buf[Position++] = (byte)(v | 0x80); v >>= 7; } _buf[Position++] = (byte)v; }
    public void VarS(int v) => VarU(ZigZag(v));
    public void U64(ulong v) { BinaryPrimitives.WriteUInt64LittleEndian(_buf[Position..], v); Position += 8; }
    /// <summary>
    /// Reinterprets the two's-complement bits, so negative values round-trip through U64.
    /// </summary>
    public void I64(long v) => U64((ulong)v);
    public void Bool(bool v) => U8((byte)(v ? 1 : 0));

    /// <summary>Declared-length identifier: one byte of length, then bytes under the code alphabet. The bound is every call site's contract with the peer's cap.</summary>
    public void Code(string code, int maxBytes)
    {
        // The length prefix is one byte, so a bound above 255 is refused along with an over-long
        // code.
        if (code.Length > maxBytes || maxBytes > 255) throw new ArgumentOutOfRangeException(nameof(code), "code over the wire bound");
        U8((byte)code.Length);
        foreach (var c in code)
        {
            if (!WireReader.IsCodeChar(c)) throw new ArgumentException($"code '{code}' has a character outside [a-z0-9._-]", nameof(code));
            U8((byte)c);
        }
    }

    /// <summary>Declared-length UTF-8: a u16 byte length, then the bytes.</summary>
    public void Utf8(string text, int maxBytes)
    {
        // The size is counted first so the u16 prefix can precede the bytes.
        var size = Encoding.UTF8.GetByteCount(text);
        if (size > maxBytes || size > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(text), "text over the wire bound");
        U16((ushort)size);
        if (size > 0) Position += Encoding.UTF8.GetBytes(text, Free);
    }

    /// <summary>A u8 count then the items.</summary>
    public void List<T>(ReadOnlySpan<T> items, int max) where T : struct, IWireItem<T>
    {
        // The count is one byte, so max cannot exceed 255.
        if (items.Length > max || max > 255) throw new ArgumentOutOfRangeException(nameof(items), "list over the wire bound");
        U8((byte)items.Length);
        foreach (var item in items)
            item.Write(ref this);
    }

    /// <summary>
    /// Small magnitudes stay small: 0→0, -1→1, 1→2, -2→3.
    /// </summary>
    public static uint ZigZag(int v) => (uint)((v << 1) ^ (v >> 31));

    /// <summary>
    /// The unsigned shift keeps the top bit from smearing, which undoes ZigZag exactly.
    /// </summary>
    public static int UnZigZag(uint v) => ((int)v >>> 1) ^ -((int)v & 1);

    /// <summary>Bytes the VarU at v will occupy, for the entity frame's encoded-size gate.</summary>
    public static int VarUSize(uint v)
    {
        // 127 takes 1 byte, 300 takes 2, and uint.MaxValue takes 5; this must agree with VarU.
        var n = 1;
        while (v >= 0x80) { v >>= 7; n++; }
        return n;
    }

    public static int VarSSize(int v) => VarUSize(ZigZag(v));
}

/// <summary>Reads from a span; the reader reports the first shape it refused as FormatException.</summary>
public ref struct WireReader
{
    /// <summary>
    /// No BOM, and throwOnInvalid: malformed bytes raise instead of becoming U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private readonly ReadOnlySpan<byte> _buf;
    public int Position;

    public WireReader(ReadOnlySpan<byte> buffer) => _buf = buffer;

    public readonly int Remaining => _buf.Length - Position;

    private readonly void Need(int n)
    {
        // Every read checks first, so a short buffer surfaces as FormatException, not an index
        // error.
        if (Position + n > _buf.Length) throw new FormatException("truncated packet");
    }

    public byte U8() { Need(1); return _buf[Position++]; }
    public ushort U16() { Need(2); var v = BinaryPrimitives.ReadUInt16LittleEndian(_buf[Position..]); Position += 2; return v; }
    public short I16() { Need(2); var v = BinaryPrimitives.ReadInt16LittleEndian(_buf[Position..]); Position += 2; return v; }
    public uint U32() { Need(4); var v = BinaryPrimitives.ReadUInt32LittleEndian(_buf[Position..]); Position += 4; return v; }
    public ulong U64() { Need(8); var v = BinaryPrimitives.ReadUInt64LittleEndian(_buf[Position..]); Position += 8; return v; }
    public long I64() => (long)U64();

    /// <summary>
    /// Only 0 or 1 is a bool; any other byte marks the packet malformed.
    /// </summary>
    public bool Bool() => U8() switch { 0 => false, 1 => true, _ => throw new FormatException("bad bool") };

    /// <summary>Code charset guard: only [a-z0-9._-] is accepted, so a parsed code carries no path separators.</summary>
    public string Code(int maxBytes)
    {
        var len = U8();
        // The cap is checked before any bytes are taken; len is a byte, so the stackalloc stays at
        // 255 chars or fewer.
        if (len > maxBytes) throw new FormatException("code too long");
        var bytes = Bytes(len);
        Span<char> chars = stackalloc char[len];
        for (var i = 0; i < len; i++)
        {
            if (!IsCodeChar((char)bytes[i])) throw new FormatException("bad code byte");
            chars[i] = (char)bytes[i];
        }
        return new string(chars);
    }

    /// <summary>Declared-length UTF-8, strictly rejected as the text packets' charset guard: a line that will be logged and named to players arrives valid, or not at all.</summary>
    public string Utf8(int maxBytes)
    {
        var size = U16();
        if (size > maxBytes) throw new FormatException("text too long");
        if (size == 0) return string.Empty;
        // The strict decoder's DecoderFallbackException is an ArgumentException, which this catch
        // turns into a FormatException.
        try { return StrictUtf8.GetString(Bytes(size)); }
        catch (ArgumentException) { throw new FormatException("text is not valid UTF-8"); }
    }

    public readonly void End(string packet)
    {
        // Leftover bytes fail the packet, so every field must be consumed exactly.
        if (Remaining != 0) throw new FormatException(packet + " size");
    }

    internal static bool IsCodeChar(char c)
    {
        var okay = c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '.' or '-' or '_';
        return okay;
    }

    public uint VarU()
    {
        uint v = 0;
        // At most five bytes carry a u32: shifts 0, 7, 14, 21, 28.
        for (int shift = 0; shift < 35; shift += 7)
        {
            var b = U8();
            // The fifth byte's last four bits are all a u32 can use; anything above is a value
            // over 32 bits, which would otherwise read as modular arithmetic rather than a malformed packet.
            if (shift == 28 && b > 0x0F) throw new FormatException("varint over 32 bits");
            v |= (uint)(b & 0x7F) << shift;
            // A clear high bit ends the varint.
            if (b < 0x80) return v;
        }
        throw new FormatException("varint too long");
    }

    public int VarS() => WireWriter.UnZigZag(VarU());

    /// <summary>A u8 count then the items, as WireWriter.List writes them; a count over max fails the packet, named by what.</summary>
    public T[] List<T>(int max, string what) where T : struct, IWireItem<T>
    {
        var count = U8();
        if (count > max) throw new FormatException(what + " count");
        var items = new T[count];
        for (var i = 0; i < count; i++) items[i] = T.Read(ref this);
        return items;
    }

    public ReadOnlySpan<byte> Bytes(int n) { Need(n); var s = _buf.Slice(Position, n); Position += n; return s; }
}

/// <summary>One element of WireWriter.List.</summary>
public interface IWireItem<TSelf> where TSelf : struct, IWireItem<TSelf>
{
    void Write(ref WireWriter w);
    static abstract TSelf Read(ref WireReader r);
}
