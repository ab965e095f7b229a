using Obririx.Net;

namespace Calrivan.Protocol;

/// One name in one log. <see cref="SizeCm"/> is the catch's own length, so the boards
/// can compare two people's prides directly.
public readonly record struct FishRecord(string Name, int SizeCm);

/// One fish's top names on one board.
public readonly record struct FishBoardLine(uint Fish, FishRecord[] Records);

/// Server → client, one board at a time.
public struct FishBoardPacket : IPacket<FishBoardPacket>
{
    /// Worst case: 32 fish with five records each.
    public const int MaxSize = 1 + 1 + 1 + 32 *
        (4 + 1 + 5 * 51);

    public static PacketType Type => PacketType.FishBoard;
    /// <summary>
    /// 8323 bytes: three header bytes plus 32 lines of 260 (hash, record count, five 51-byte
    /// records).
    /// </summary>
    public static int MaxBytes => MaxSize;

    public byte Board;
    public FishBoardLine[] Lines;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.FishBoard);
        w.U8(Board);
        // A null board goes out as zero lines.
        var lines = Lines ?? Array.Empty<FishBoardLine>();
        w.U8((byte)lines.Length);
        foreach (var line in lines)
        {
            w.U32(line.Fish);
            w.U8((byte)line.Records.Length);
            foreach (var record in line.Records)
            {
                Nickname.Write(ref w, record.Name);
                // Sizes clamp at 255 cm, so catches at or past that length tie.
                w.U8((byte)Math.Min(record.SizeCm, byte.MaxValue));
            }
        }
        return w.Position;
    }

    public static FishBoardPacket Read(ref WireReader r)
    {
        var board = r.U8();
        int count = r.U8();
        if (count > 32) throw new FormatException("fish board");
        var lines = new FishBoardLine[count];
        for (int i = 0; i < count; i++)
        {
            var fish = r.U32();
            int records = r.U8();
            // Five records per fish, matching the MaxSize budget.
            if (records > 5) throw new FormatException("fish board records");
            var recs = new FishRecord[records];
            for (int j = 0; j < records; j++)
                recs[j] = new FishRecord(Nickname.Decode(Nickname.ReadBytes(ref r)), r.U8());
            lines[i] = new FishBoardLine(fish, recs);
        }
        r.End("fish board");
        return new FishBoardPacket { Board = board, Lines = lines };
    }
}
