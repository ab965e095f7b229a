using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>A short note shown above a player's head, bound to 120 UTF-8 bytes on the wire.</summary>
public static class MarkPacket
{
    /// <summary>
    /// The note's byte length travels in a single length byte, so this bound must stay at or below
    /// 255.
    /// </summary>
    public const int MaxNoteBytes = 120;
    public const int MinIntervalMs = 2000;

    /// <summary>
    /// Throws on malformed UTF-8 instead of substituting U+FFFD, so a bad sequence fails validation
    /// rather than turning into a replacement character. The false argument means no BOM.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(false, true);

    public const int MinSize = 2;
    /// <summary>
    /// The tag byte, the length byte and at most 120 note bytes make 122.
    /// </summary>
    public const int MaxSize = 2 + MaxNoteBytes;

    public static int Write(Span<byte> dest, string note)
    {
        note ??= string.Empty;
        // The count is measured in encoded bytes, not chars, because the wire bound is in bytes.
        var len = Encoding.UTF8.GetByteCount(note);
        if (len > MaxNoteBytes)
            throw new ArgumentOutOfRangeException(nameof(note), "mark note over the wire bound");
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.Mark);
        // The cast cannot truncate: len has been checked to be at most 120.
        w.U8((byte)len);
        if (len > 0) w.Position += Encoding.UTF8.GetBytes(note, w.Free);
        return w.Position;
    }

    /// <summary>Raw note bytes; the consumer runs them through TryNormalizeNote.</summary>
    public static ReadOnlySpan<byte> Read(ref WireReader r)
    {
        // The reader starts after the tag, which the caller has already consumed.
        var len = r.U8();
        if (len > MaxNoteBytes) throw new FormatException("mark note too long");
        var note = r.Bytes(len);
        // Trailing bytes after the note make the whole message invalid.
        if (r.Remaining != 0) throw new FormatException("mark size");
        return note;
    }

    /// <summary>Validate raw wire bytes into a display note. All text gates live in the
    /// string overload.</summary>
    public static bool TryNormalizeNote(ReadOnlySpan<byte> utf8, out string note)
    {
        note = string.Empty;
        // An empty note is valid and normalizes to the empty string.
        if (utf8.Length == 0) return true;
        // The length is checked before decoding, so an oversized input is never decoded.
        if (utf8.Length > MaxNoteBytes) return false;

        string s;
        try { s = Strict.GetString(utf8); }
        catch (ArgumentException) { return false; }   // malformed sequence
        return TryNormalizeNote(s, out note);
    }

    /// <summary>The note gates over decoded text: hard-reject line and paragraph separators,
    /// controls, format characters (zero-width) and lone surrogates; one trim; empty is OK.</summary>
    public static bool TryNormalizeNote(string raw, out string note)
    {
        note = string.Empty;
        if (string.IsNullOrEmpty(raw)) return true;

        for (var i = 0; i < raw.Length; i++)
            if (IsForbidden(raw, i)) return false;

        // Trimming only happens after every char has passed the gate, so a forbidden char is
        // rejected even at the ends. Trim never adds bytes.
        note = raw.Trim();
        // This check covers callers that pass a string straight in without going through the byte
        // overload.
        return Encoding.UTF8.GetByteCount(note) <= MaxNoteBytes;
    }

    /// <summary>Surrogate pairs are fine as text; lone surrogates are not.</summary>
    public static bool IsForbidden(string s, int i)
    {
        var c = s[i];
        // A high surrogate is forbidden when it is the last char or when no low surrogate follows
        // it.
        if (char.IsHighSurrogate(c)) return i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1]);
        // A low surrogate is forbidden when it starts the string or when no high surrogate
        // precedes it.
        if (char.IsLowSurrogate(c)) return i == 0 || !char.IsHighSurrogate(s[i - 1]);
        return CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.LineSeparator
            or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control or UnicodeCategory.Format;
    }

    /// <summary>The input-box gate: a forbidden char is replaced by a space instead of refusing
    /// the key; then trim and a 120-byte clamp without splitting a surrogate pair.</summary>
    public static string ClampNote(string typed)
    {
        if (string.IsNullOrEmpty(typed)) return string.Empty;

        var cleaned = new StringBuilder(typed.Length);
        for (var i = 0; i < typed.Length; i++)
            cleaned.Append(IsForbidden(typed, i) ? ' ' : typed[i]);
        var trimmed = cleaned.ToString().Trim();

        var bytes = 0;
        var take = 0;
        while (take < trimmed.Length)
        {
            // A valid pair is a UTF-16 unit of 4 UTF-8 bytes (a pair off the end is a forbidden
            // lone surrogate, space already).
            var unit = char.IsHighSurrogate(trimmed[take]) && take + 1 < trimmed.Length ? 2 : 1;
            var ub = Encoding.UTF8.GetByteCount(trimmed.AsSpan(take, unit));
            // The clamp stops at the first unit that would pass 120 bytes. For example, with 119
            // bytes taken, a 2-byte char is dropped along with everything after it.
            if (bytes + ub > MaxNoteBytes) break;
            bytes += ub;
            take += unit;
        }
        // The cut can leave a trailing space, so the end is trimmed again.
        return trimmed[..take].TrimEnd();
    }
}
