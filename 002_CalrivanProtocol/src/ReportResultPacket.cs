/*
 * Frames the store's result for one report as the tag, the report id and one result byte.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>The store's outcome for one report.</summary>
public static class ReportResultPacket
{
    public const int Size = 1 + 2 + 1;

    public static int Write(Span<byte> dest, ushort report, ReportResult result)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.ReportResult);
        w.U16(report);
        w.U8((byte)result);
        return w.Position;
    }

    public static (ushort Report, ReportResult Result) Read(ref WireReader r)
    {
        var report = r.U16();
        var b = r.U8();
        // Result bytes 0 to 3 pass; a larger value or any trailing byte throws the same
        // FormatException.
        if (b > 3 || r.Remaining != 0) throw new FormatException("report result");
        return (report, (ReportResult)b);
    }
}
