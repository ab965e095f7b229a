using System;

namespace Calrivan.Protocol;

/// <summary>
/// The wire's view of one surface strip: its packed id, where that says it sits, and one 4-bit code
/// a column — a type in the low three bits (<c>0</c> unknown, up to <see cref="MaxType"/>) plus
/// <see cref="EndingBit"/>.
/// </summary>
/// <remarks>
/// <para><b>The id names the place.</b> <c>id = (cell &lt;&lt; 7) | (row &lt;&lt; 1) | half</c>: a cell
/// is a 64&#215;64-tile chunk, the row one of its 64 rows, and the half which 32 columns of that row
/// the strip covers.</para>
///
/// <para><b>Four bits a column.</b> On the wire a strip is its first known column, then the run up to
/// its last known column, two codes to a byte in ascending columns, low nibble first. An all-zero
/// strip sends nothing.</para>
/// </remarks>
public struct SurfaceStripWire : IEquatable<SurfaceStripWire>
{
    /// <summary>One tile, in millimetres.</summary>
    public const int TileMm = 1000;
    /// <summary>Tiles along a chunk's side.</summary>
    public const int ChunkSide = 64;
    /// <summary>Half a chunk's side: the columns of one strip.</summary>
    public const int CellsPerSide = ChunkSide / 2;
    /// <summary>
    /// 32 × 32 chunks. IdAt lays out 32 chunks per world row, and ReadState rejects any cell id at
    /// or above this.
    /// </summary>
    public const int CellCount = 1024;
    public const int StripTiles = 32;
    /// <summary>Header plus sixteen bytes: one nibble for each of a strip's columns.</summary>
    public const int MaxStateSize = 1 + StripTiles / 2;

    public const byte TypeMask = 0x7;
    public const byte EndingBit = 0x8;
    public const byte MaxType = 4;

    public uint Id;
    public ulong Lo, Hi;                                      // columns 0..15 and 16..31, four bits each

    /// <summary>The id of a strip from its cell, row and half.</summary>
    public static uint IdOf(int cell, int row, int half) => (uint)((cell << 7) | (row << 1) | half);

    /// <summary>
    /// The cast to int before &gt;&gt;&gt; still shifts in zeros, so the top id bits cannot
    /// sign-extend.
    /// </summary>
    public readonly int Cell => (int)Id >>> 7;
    public readonly int Row  => (int)((Id >>> 1) & (ChunkSide - 1));
    public readonly int Half => (int)(Id & 1);

    /// <summary>
    /// The strip a world position is in, and the column within it.
    /// </summary>
    public static uint IdAt(int x, int y, out int col)
    {
        // Example: x = 70 500, y = 130 200 gives tile (70, 130), chunk 2 × 32 + 1 = 65, inChunk 6,
        // col 6, row 2, half 0.
        var cx = x / TileMm;
        var cy = y / TileMm;
        var chunk = cy / ChunkSide * CellsPerSide + cx / ChunkSide;
        var inChunk = cx % ChunkSide;
        col = inChunk % CellsPerSide;
        return IdOf(chunk, cy % ChunkSide, inChunk / CellsPerSide);
    }

    /// <summary>
    /// Columns 0..15 live in Lo and 16..31 in Hi, four bits each.
    /// </summary>
    public readonly byte CodeAt(int col) => (byte)((col < 16 ? Lo >> (col * 4) : Hi >> ((col - 16) * 4)) & 0xF);

    public void SetCode(int col, byte code)
    {
        // Clears the column's nibble, then ORs in only the low four bits of code.
        if (col < 16) Lo = (Lo & ~((ulong)0xF << (col * 4))) | ((ulong)(code & 0xF) << (col * 4));
        else Hi = (Hi & ~((ulong)0xF << ((col - 16) * 4))) | ((ulong)(code & 0xF) << ((col - 16) * 4));
    }

    /// <summary>Nothing to send: an all-zero strip sends no state at all.</summary>
    public readonly bool Empty => (Lo | Hi) == 0;

    /// <summary>
    /// Millimetres from the origin to the <b>centre of the strip</b>: x is the middle of its 32
    /// columns (16 000 = half the 32m strip), y the middle of its row.
    /// </summary>
    public readonly void Centre(out int x, out int y)
    {
        // Example: cell 65, half 0 gives x = (1 × 64) × 1000 + 16 000 = 80 000. Row 2 gives y = (2
        // × 64 + 2) × 1000 + 500 = 130 500.
        x = ((Cell % CellsPerSide) * ChunkSide + Half * CellsPerSide) * TileMm + 16000;
        y = ((Cell / CellsPerSide) * ChunkSide + Row) * TileMm + 500;
    }

    /// <summary>Header plus one nibble a column, low nibble the even column.</summary>
    public readonly int WriteState(Span<byte> dest)
    {
        // The run: first and last column with an open code. Everything between rides, empty or not,
        // so a void column inside a run costs a zero nibble rather than a second header.
        var first = -1;
        var last = -1;
        for (var i = 0; i < StripTiles; i++)
        {
            if (CodeAt(i) == 0) continue;
            if (first < 0) first = i;
            last = i;
        }
        // Returns 0 with dest untouched. Callers read a zero length as no state for this strip.
        if (first < 0) return 0;                              // nothing known here: nothing to say about it

        var runLength = last - first + 1;
        // Rounds up: a run of 5 columns takes 3 bytes, and the last high nibble is padding.
        var bytes = (runLength + 1) / 2;
        dest[0] = (byte)first;
        for (var k = 0; k < bytes; k++)
        {
            var col = first + 2 * k;
            var even = CodeAt(col);
            // Columns past the run are padded with zero, which ReadState skips.
            var odd = col + 1 <= last ? CodeAt(col + 1) : (byte)0;
            dest[1 + k] = (byte)(even | (odd << 4));
        }
        return 1 + bytes;
    }

    /// <summary>Reads a strip back out of its id and state — the inverse of <see cref="WriteState"/>.</summary>
    public static SurfaceStripWire ReadState(uint id, ReadOnlySpan<byte> state)
    {
        // Row and half always come out in range through their masks, so only the cell needs
        // bounding.
        if (id >> 7 >= CellCount) throw new FormatException("surface strip cell");
        // Between 2 and 17 bytes: the header plus at least one and at most sixteen code bytes.
        if (state.Length < 2 || state.Length > MaxStateSize) throw new FormatException("surface strip size");
        int first = state[0];
        // This counts the padding nibble too. Zero nibbles are skipped below, so the pad never
        // lands.
        var runLength = 2 * (state.Length - 1);
        if (first >= StripTiles) throw new FormatException("surface strip first column");

        var strip = new SurfaceStripWire { Id = id };
        for (var i = 0; i < runLength; i++)
        {
            var nibble = ((state[1 + (i >> 1)] >> ((i & 1) << 2)) & 0xF);
            if (nibble == 0) continue;
            // A nonzero code must carry type 1..4; EndingBit on a zero type is refused.
            if ((nibble & TypeMask) > MaxType || (nibble & TypeMask) == 0)
                throw new FormatException("surface strip code");
            // Checked only for nonzero codes, so zero padding running past column 31 is accepted.
            if (first + i >= StripTiles) throw new FormatException("surface strip run");
            strip.SetCode(first + i, (byte)nibble);
        }
        // WriteState returns nothing for an all-zero strip, so a state that decodes to one is
        // refused.
        if (strip.Empty) throw new FormatException("surface strip empty");   // the encoder never says that
        return strip;
    }

    public readonly bool Equals(SurfaceStripWire o) => Id == o.Id && Lo == o.Lo && Hi == o.Hi;
    public override readonly bool Equals(object? obj) => obj is SurfaceStripWire s && Equals(s);
    public override readonly int GetHashCode() => HashCode.Combine(Id, Lo, Hi);
}
