/*
 * Carries the lobby's best-runs board: up to five summary rows, each with up to four names. Write
 * puts a kind byte first, and Read starts at the row count after it. Each row's fields go in the
 * same order both ways: reason, act, depth, last depth, four bytes of Embers, name count, then the
 * names through Nickname. Read rejects any row whose values fall outside their ranges. Equality
 * compares rows by value.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>One row of the lobby's best-runs board. A row is a summary, never a replay: no depth-by-depth history,
/// just the verdict on the run and the names that made it.</summary>
public readonly record struct RunBoardRow(RunEndReason Reason, byte Act, byte Depth, byte LastDepth,
    uint Embers, IReadOnlyList<string> Names)
{
    /// <summary>
    /// Record equality would compare the Names list by reference, so this compares the names in
    /// order and ordinally instead.
    /// </summary>
    public bool Equals(RunBoardRow other)
        => Reason == other.Reason && Act == other.Act && Depth == other.Depth && LastDepth == other.LastDepth
        && Embers == other.Embers && Names.SequenceEqual(other.Names, StringComparer.Ordinal);

    /// <summary>
    /// Hashes the name count rather than the names, which still agrees with Equals, because rows
    /// whose names match in order have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Reason, Act, Depth, LastDepth, Embers, Names.Count);
}

public struct RunBoardPacket : IPacket<RunBoardPacket>, IEquatable<RunBoardPacket>
{
    public const int MaxRows = 5;
    public const int MaxNames = 4;
    const int RowHead = 1 + 1 + 1 + 1 + 4 + 1;
    // kind + count, then per row [head] + per name [len][bytes].
    public const int MaxSize = 1027;
    public IReadOnlyList<RunBoardRow> Rows;

    public static PacketType Type => PacketType.RunBoard;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        // A null Rows is written as an empty board, with a count byte of 0.
        IReadOnlyList<RunBoardRow> rows = Rows ?? [];
        // The row count is checked before anything is written, but the name limit is checked per
        // row, after earlier rows are already in dest.
        if (rows.Count > MaxRows) throw new ArgumentOutOfRangeException(nameof(dest), "run board over its rows");
        WireWriter w = new(dest);
        w.U8((byte)PacketType.RunBoard);
        w.U8((byte)rows.Count);
        foreach (RunBoardRow row in rows)
        {
            if (row.Names.Count > MaxNames) throw new ArgumentOutOfRangeException(nameof(dest), "run board row over its names");
            w.U8((byte)row.Reason); w.U8(row.Act); w.U8(row.Depth); w.U8(row.LastDepth); w.U32(row.Embers);
            w.U8((byte)row.Names.Count);
            foreach (string name in row.Names) Nickname.Write(ref w, name);
        }
        // Bytes written, kind byte included.
        return w.Position;
    }

    public static RunBoardPacket Read(ref WireReader r)
    {
        // The count is checked before the array is sized, so at most five rows are allocated.
        int count = r.U8();
        if (count > MaxRows) throw new FormatException($"run board: {count} rows");
        RunBoardRow[] rows = new RunBoardRow[count];
        for (int i = 0; i < count; i++)
        {
            RunEndReason reason = (RunEndReason)r.U8();
            byte act = r.U8();
            byte depth = r.U8();
            byte last = r.U8();
            uint embers = r.U32();
            int names = r.U8();
            // Reasons run from 0 to 3, Cleared to Abandoned, because Wiped and Left are aliases
            // that add no values.
            if ((byte)reason > (byte)RunEndReason.Abandoned) throw new FormatException($"run board: reason {(byte)reason}");
            if (act is < 1 or > 4) throw new FormatException($"run board: act {act}");
            // Depth must lie in 1 through last, and last must be at most 20, so depth 7 of 5 or 0
            // of 5 throws.
            if (depth < 1 || depth > last || last > 20) throw new FormatException($"run board: depth {depth} of {last}");
            if (embers > 4_000_000) throw new FormatException($"run board: {embers} embers");
            if (names > MaxNames) throw new FormatException($"run board: {names} names");
            string[] entries = new string[names];
            for (int n = 0; n < names; n++) entries[n] = Nickname.Decode(Nickname.ReadBytes(ref r));
            rows[i] = new(reason, act, depth, last, embers, entries);
        }
        r.End("run board");
        return new() { Rows = rows };
    }

    /// <summary>
    /// A null Rows equals an empty one, and rows compare with RunBoardRow.Equals.
    /// </summary>
    public readonly bool Equals(RunBoardPacket other)
        => (Rows ?? Array.Empty<RunBoardRow>()).SequenceEqual(other.Rows ?? Array.Empty<RunBoardRow>());

    public override readonly bool Equals(object obj) => obj is RunBoardPacket other && Equals(other);

    /// <summary>
    /// The row count is the hash, so null and empty both give 0, matching Equals.
    /// </summary>
    public override readonly int GetHashCode() => Rows?.Count ?? 0;
}
