using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// The arrows in flight, as a count byte followed by fixed-size entries.
/// </summary>
public static class ArrowBlock
{
    /// <summary>
    /// Id 2 + position 4 + velocity 4 + age 1 + own 1 + attack 1 gives 13.
    /// </summary>
    public const int EntrySize = 13;
    public const int MaxArrows = 24;
    /// <summary>
    /// 1 + 24 × 13 gives 313.
    /// </summary>
    public const int MaxSize = 1 + MaxArrows * EntrySize;
    /// <summary>The high bit of the age byte carries <see cref="ArrowState.Burning"/>.</summary>
    public const byte BurningBit = 128;
    public const byte MaxAge = 127;

    public static void WriteEntry(ref WireWriter w, in ArrowState a)
    {
        w.U16(a.Id);
        w.U16(a.Qx); w.U16(a.Qy);
        w.I16(a.Vx); w.I16(a.Vy);
        // Clamping to 127 keeps the age out of the burning bit. Example: age 200 while burning
        // writes 127 | 128 = 255.
        w.U8((byte)(Math.Min(a.Age, MaxAge) | (a.Burning ? BurningBit : 0)));
        w.U8(a.Own);
        w.U8(a.Attack);
    }

    /// <summary>Reads the block into <paramref name="dest"/>; an empty source holds no arrows.</summary>
    public static int Read(ReadOnlySpan<byte> src, Span<ArrowState> dest)
    {
        // An empty source means no arrows, not an error.
        if (src.Length == 0) return 0;
        var r = new WireReader(src);
        int n = r.U8();
        // The count is checked against both limits and the source length before any entry is read.
        if (n > MaxArrows || n > dest.Length || src.Length < 1 + n * EntrySize) throw new FormatException("arrow block");
        for (int i = 0; i < n; i++)
        {
            var a = new ArrowState { Id = r.U16(), Qx = r.U16(), Qy = r.U16(), Vx = r.I16(), Vy = r.I16() };
            int age = r.U8();
            // Masking drops the burning bit, leaving the 0-127 age.
            a.Age = (byte)(age & MaxAge);
            a.Burning = (age & BurningBit) != 0;
            a.Own = r.U8();
            a.Attack = r.U8();
            dest[i] = a;
        }
        return n;
    }
}

/// <summary>
/// One arrow in flight: id, position, velocity, age, owner and attack.
/// </summary>
public struct ArrowState
{
    public ushort Id;
    public ushort Qx, Qy;
    public short Vx, Vy;
    public byte Age;                // 0-127
    public bool Burning;            // palette hint only
    /// <summary>
    /// Example: a 101 ms rewind stores 1 + 50 = 51 and reads back as 100 ms. Byte 1 means zero
    /// rewind, distinct from 0.
    /// </summary>
    public byte Own;                // 0 = nobody's bow, else 1 + creator rewind ms / 2
    public byte Attack;

    /// <summary>The wire byte for this arrow's creator rewind: <c>1 + clamp(rewind,0,508)/2</c>, so the byte
    /// reaches 255 and saturates rather than wrapping. <see cref="OwnRewindMs"/> is its inverse.</summary>
    public static byte OwnByte(int rewindMs) => (byte)(1 + Math.Clamp(rewindMs, 0, 508) / 2);

    /// The creator rewind the byte carries, or -1 for nobody's bow (a monster shot).
    public readonly int OwnRewindMs => Own == 0 ? -1 : (Own - 1) * 2;
}
