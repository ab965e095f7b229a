using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>A player report, alive or dead. Two kinds, one wire packet (MESSAGE.md):
/// a player filing a complaint, and the client shipping its own crash log. Both are
/// rare by construction, so this is wire format, not hot path.
///
/// What arrives is evidence, not a verdict: a moderation tool shows the description,
/// the client's info lines, a screenshot and a log that ends at the instant of filing.</summary>
public sealed class ReportBody
{
    public const byte Version = 2;                 // v2: +Kind (report vs crash), +Info
    public const int MaxDescriptionBytes = 1_000;  // the reporter's words
    public const int MaxInfoBytes = 2_000;         // client-generated "key=value" lines
    public const int MaxScreenshotBytes = 640 * 1024;
    public const int MaxLogBytes = 384 * 1024;     // gzipped; the ring is gated by this
    /// <summary>
    /// Every field at its cap plus its length prefix: 6 header bytes, then 2+1000, 2+2000, 4+655360
    /// and 4+393216, for 1,051,594 in all. TryDecode rejects anything longer before parsing.
    /// </summary>
    public const int MaxEncodedBytes = 1 + 1 + 4 + 2 + MaxDescriptionBytes + 2 + MaxInfoBytes
                                     + 4 + MaxScreenshotBytes + 4 + MaxLogBytes;

    public const int MinIntervalMs = 30_000;
    public const int WindowMs = 5 * 60_000;

    /// <summary>
    /// Counts log text before gzip. The gzipped result must still fit MaxLogBytes on the wire.
    /// </summary>
    public const int MaxCrashLogBytes = 64 * 1024; // uncompressed; the wire wants far less
    public const int CrashMinIntervalMs = 10 * 60_000; // a crash loop must not file into a ring

    public ReportKind Kind { get; init; }
    public uint ClientTick { get; init; }
    public string Description { get; init; } = "";
    public string Info { get; init; } = "";
    public byte[] Screenshot { get; init; } = [];
    public byte[] Log { get; init; } = [];

    private static readonly UTF8Encoding Strict = new(false, true);

    public byte[] Encode()
    {
        // Only the blobs throw. Description and Info are trimmed to their caps by Clean, so they
        // can never overflow.
        if (Screenshot.Length > MaxScreenshotBytes) throw new ArgumentOutOfRangeException(nameof(Screenshot));
        if (Log.Length > MaxLogBytes) throw new ArgumentOutOfRangeException(nameof(Log));
        byte[] desc = Encoding.UTF8.GetBytes(Clean(Description, MaxDescriptionBytes));
        byte[] info = Encoding.UTF8.GetBytes(Clean(Info, MaxInfoBytes));
        // The 8 is version, kind, tick and the description's U16 prefix. Each later blob adds its
        // own prefix.
        var b = new byte[8 + desc.Length + 2 + info.Length + 4 + Screenshot.Length + 4 + Log.Length];
        var w = new WireWriter(b);
        w.U8(Version);
        w.U8((byte)Kind);
        w.U32(ClientTick);
        Blob16(ref w, desc);
        Blob16(ref w, info);
        Blob32(ref w, Screenshot);
        Blob32(ref w, Log);
        return b;
    }

    private static void Blob16(ref WireWriter w, byte[] b)
    {
        // The cast cannot wrap: Clean caps both strings at 2,000 bytes or less, well under 65,535.
        w.U16((ushort)b.Length);
        b.CopyTo(w.Free);
        w.Position += b.Length;
    }

    private static void Blob32(ref WireWriter w, byte[] b)
    {
        w.U32((uint)b.Length);
        b.CopyTo(w.Free);
        w.Position += b.Length;
    }

    /// <summary>False on any shape or bound violation. The description is rendered on
    /// another client, so it crosses the same wall: forbidden code points folded,
    /// bytes bounded and never split a character.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> data, out ReportBody body)
    {
        body = new ReportBody();
        // This size bound comes before any parsing, so oversized input costs nothing to refuse.
        if (data.Length > MaxEncodedBytes) return false;
        try
        {
            var r = new WireReader(data);
            if (r.U8() != Version) return false;
            byte kind = r.U8();
            // Only kinds up to Crash are accepted. A new ReportKind beyond it is refused here
            // until this check moves.
            if (kind > (byte)ReportKind.Crash) return false;
            uint tick = r.U32();
            int dl = r.U16();
            if (dl > MaxDescriptionBytes) return false;
            // Strict throws on malformed UTF-8 rather than substituting. The
            // DecoderFallbackException it throws is an ArgumentException, which the filter below
            // catches.
            string desc = Strict.GetString(r.Bytes(dl));
            int il = r.U16();
            if (il > MaxInfoBytes) return false;
            string info = Strict.GetString(r.Bytes(il));
            uint sl = r.U32();
            if (sl > MaxScreenshotBytes) return false;
            byte[] shot = r.Bytes((int)sl).ToArray();
            uint ll = r.U32();
            if (ll > MaxLogBytes) return false;
            byte[] log = r.Bytes((int)ll).ToArray();
            // Trailing bytes make the whole report invalid, not just ignored.
            if (r.Remaining != 0) return false;
            body = new ReportBody
            {
                Kind = (ReportKind)kind, ClientTick = tick,
                Description = Clean(desc, MaxDescriptionBytes), Info = Clean(info, MaxInfoBytes),
                Screenshot = shot, Log = log,
            };
            return true;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>The value after the space-separated "key=value" of an Info string, or
    /// empty when absent — the moderator tool's reading of <see cref="Info"/>.</summary>
    public static string InfoValue(string info, string key)
    {
        string needle = key + "=";
        int i = info.IndexOf(needle, StringComparison.Ordinal);
        while (i >= 0)
        {
            // A match counts only at the start or after a space or newline, so key "id" does not
            // match inside "uid=7".
            if (i == 0 || info[i - 1] == ' ' || info[i - 1] == '\n')
            {
                int s = i + needle.Length, e = s;
                while (e < info.Length && info[e] != ' ' && info[e] != '\n') e++;
                return info[s..e];
            }
            // Step one character past the rejected match and search again.
            i = info.IndexOf(needle, i + 1, StringComparison.Ordinal);
        }
        return string.Empty;
    }

    /// <summary>Gzip newline-joined <paramref name="lines"/> within <paramref name="maxBytes"/>,
    /// dropping from the middle when they overflow: the first <paramref name="keepFirst"/> lines
    /// (the crash's provenance preamble) are kept and the most recent ones follow, so the start
    /// of the file and the end of a run always both survive. Empty when they will not fit at all.</summary>
    public static byte[] GzipLines(IReadOnlyList<string> lines, int maxBytes, int keepFirst = 0)
    {
        // Lines in [keepFirst, drop) are the ones left out. Starting at keepFirst means the first
        // try omits nothing.
        int drop = Math.Min(keepFirst, lines.Count);
        while (true)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < lines.Count; i++) if (i < keepFirst || i >= drop) sb.Append(lines[i]).Append('\n');
            using var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal)) gz.Write(Encoding.UTF8.GetBytes(sb.ToString()));
            byte[] packed = ms.ToArray();
            if (packed.Length <= maxBytes) return packed;
            // Everything after the preamble is already gone, so even the preamble alone does not
            // fit.
            if (drop >= lines.Count) return [];
            // Each round drops a quarter of what is left, and at least one line so the loop ends.
            // With 100 lines and keepFirst 5, drop runs 5, 28, 46, ...
            drop += Math.Max(1, (lines.Count - drop) / 4);
        }
    }

    /// <summary>Folds CR to nothing and every forbidden code point to a space, then bounds
    /// the bytes without splitting a character or trailing whitespace.</summary>
    public static string Clean(string text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // CR is removed outright, so CRLF becomes a single LF.
            if (c == '\r') continue;
            // IsForbidden gets the whole text and index, not just c, so a check can span a
            // surrogate pair.
            sb.Append(c == '\n' ? '\n' : MarkPacket.IsForbidden(text, i) ? ' ' : c);
        }
        // Trimmed before bounding, so leading whitespace never uses up the byte budget.
        string cleaned = sb.ToString().Trim();
        int bytes = 0, i2 = 0;
        while (i2 < cleaned.Length)
        {
            // A surrogate pair is measured as one unit, so the cut never separates its halves. A
            // lone high surrogate at the end counts alone.
            int len = char.IsHighSurrogate(cleaned[i2]) && i2 + 1 < cleaned.Length ? 2 : 1;
            int n = Encoding.UTF8.GetByteCount(cleaned.AsSpan(i2, len));
            if (bytes + n > maxBytes) break;
            bytes += n;
            i2 += len;
        }
        // The cut may land just after a space or newline, so trim again.
        return cleaned[..i2].TrimEnd();
    }
}
