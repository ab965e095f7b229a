/*
 * Carries a player's fish log to the server as up to 32 fixed 10-byte lines. Each line names a
 * species by its def hash and holds a catch count, best length, perfect count and a seen flag. Of
 * builds the packet from the log and the species list. Write clamps wide values to their field
 * widths, and Read rebuilds the lines in the same field order.
 */
using Obririx.Net;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// Client → server, once per connection.
public struct FishLogPacket : IPacket<FishLogPacket>
{
    public const int LineBytes = 4 + 2 + 1 + 2 + 1;
    public const int MaxSize = 1 + 1 + 32 * LineBytes;

    public static PacketType Type => PacketType.FishLog;
    public static int MaxBytes => MaxSize;

    public FishLogLine[] Lines;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.FishLog);
        w.U8((byte)Lines.Length);
        foreach (var line in Lines)
        {
            w.U32(line.Fish);
            w.U16((ushort)Math.Min(line.Count, ushort.MaxValue));
            w.U8((byte)Math.Min(line.BestCm, byte.MaxValue));
            w.U16((ushort)Math.Min(line.Perfects, ushort.MaxValue));
            w.U8(line.Seen ? (byte)1 : (byte)0);
        }
        return w.Position;
    }

    public static FishLogPacket Read(ref WireReader r)
    {
        int count = r.U8();
        if (count > 32) throw new FormatException("fish log");
        var lines = new FishLogLine[count];
        for (int i = 0; i < count; i++)
            lines[i] = new FishLogLine(r.U32(), r.U16(), r.U8(), r.U16(), r.U8() != 0);
        r.End("fish log");
        return new FishLogPacket { Lines = lines };
    }

    /// Lines for every species with anything to say, up to 32 slots.
    public static FishLogPacket Of(in FishLogEntries log, IReadOnlyList<FishDef> fish)
    {
        var lines = new List<FishLogLine>(fish.Count);
        // Only the first 32 species are reported, matching the 32-line cap that Read enforces. Log
        // slot i belongs to fish[i].
        var n = Math.Min(fish.Count, 32);
        for (var i = 0; i < n; i++)
        {
            var entry = log[i];
            // Species that were never caught or seen are skipped, so the packet may hold fewer
            // lines than there are species.
            if (entry.Count > 0 || entry.Seen)
                lines.Add(new FishLogLine(fish[i].Hash, entry.Count, entry.BestCm, entry.Perfects, entry.Seen));
        }
        return new FishLogPacket { Lines = lines.ToArray() };
    }
}
