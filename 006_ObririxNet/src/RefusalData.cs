namespace Obririx.Net;

/// <summary>
/// The data a refusal or a kick carries: a tag, a u16-length UTF-8 code, then optionally the
/// refusal's expiry as i64 Unix milliseconds. Anything else, trailing bytes included, is not one.
/// </summary>
public static class RefusalData
{
    /// <summary>First byte; distinct from the version reject's 86 and the update offer's 85.</summary>
    public const byte Tag = 82;

    /// <summary>The longest code, in UTF-8 bytes.</summary>
    public const int MaxCodeBytes = 255;

    public static byte[] Write(string code, DateTimeOffset? until = null)
    {
        var buffer = new byte[1 + 2 + MaxCodeBytes + 8];
        var w = new WireWriter(buffer);
        w.U8(Tag);
        w.Utf8(code, MaxCodeBytes);
        if (until is DateTimeOffset u) w.I64(u.ToUnixTimeMilliseconds());
        return w.Written.ToArray();
    }

    public static bool TryRead(ReadOnlySpan<byte> data, out string code, out DateTimeOffset? until)
    {
        code = "";
        until = null;
        if (data.IsEmpty || data[0] != Tag) return false;
        var r = new WireReader(data[1..]);
        try
        {
            string read = r.Utf8(MaxCodeBytes);
            if (r.Remaining == 8) until = DateTimeOffset.FromUnixTimeMilliseconds(r.I64());
            r.End("refusal");
            code = read;
            return true;
        }
        catch (Exception e) when (e is FormatException or ArgumentOutOfRangeException)
        {
            until = null;
            return false;
        }
    }
}
