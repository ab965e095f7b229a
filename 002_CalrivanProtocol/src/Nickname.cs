using System.Text;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// The signed-in nickname: at most <see cref="MaxChars"/> characters of Latin letters and digits, with at most
/// one internal space or hyphen. A name is normalized once to its composed form, and that one form is both
/// what is checked and what is shown.
/// </summary>
public static partial class Nickname
{
    /// <summary>At most this many characters in a canonical name.</summary>
    public const int MaxChars = 16;

    /// <summary>The UTF-8 bound over the wire.</summary>
    public const int MaxBytes = 48;

    /// <summary>
    /// Both tables are built once, when the type is first used, from LatinComposition.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<int, char> Compose = BuildCompose();
    static readonly System.Collections.Generic.Dictionary<char, byte> MarkClass = BuildMarks();

    /// <summary>Decodes raw bytes off the wire, normalizes, and validates. An empty name is valid; bytes that are
    /// not UTF-8 or exceed <see cref="MaxBytes"/> are not.</summary>
    public static bool TryNormalize(ReadOnlySpan<byte> utf8, out string name)
    {
        name = string.Empty;
        // Empty input is a valid empty name, not a failure.
        if (utf8.Length == 0) return true;
        // The byte bound is checked before decoding, so oversized input is never turned into a
        // string.
        if (utf8.Length > MaxBytes) return false;
        string raw;
        // Invalid UTF-8 makes the strict decoder throw an ArgumentException, which becomes a plain
        // false.
        try { raw = Strict.GetString(utf8); }
        catch (ArgumentException) { return false; }
        return TryNormalize(raw, out name);
    }

    /// <summary>Normalizes and validates a name from an untrusted source. Control characters are refused,
    /// surrounding whitespace is trimmed, Latin base+mark pairs are composed, and the result must be
    /// canonical.</summary>
    public static bool TryNormalize(string raw, out string name)
    {
        name = string.Empty;
        // Null and empty both succeed with an empty name.
        if (string.IsNullOrEmpty(raw)) return true;
        foreach (char c in raw)
        {
            // Control characters are checked before trimming, so a trailing newline fails instead
            // of being trimmed away.
            if (char.IsControl(c)) return false;
        }
        var trimmed = raw.Trim();
        // Whitespace-only input fails here, unlike empty input. This bound counts characters
        // before composition; MaxChars applies after it, so ten letters each followed by a mark
        // (20 chars) can still pass as 10.
        if (trimmed.Length == 0 || trimmed.Length > MaxBytes) return false;
        var nfc = ComposeLatin(trimmed);
        // The check runs on the composed text, so a base+mark pair counts as one character and the
        // stored name is that composed form.
        if (!IsCanonical(nfc)) return false;
        name = nfc;
        return true;
    }

    /// <summary>The canonical-form check: the letter allowlist, digits, a single internal separator that is
    /// neither first nor last, and the <see cref="MaxChars"/> bound.</summary>
    public static bool IsCanonical(string name)
    {
        // Empty is canonical, which matches TryNormalize accepting empty input.
        if (name.Length == 0) return true;
        if (name.Length > MaxChars) return false;
        int separators = 0;
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == ' ' || c == '-')
            {
                // At most one separator, and never at either end: "a-b" passes; "-ab", "ab-" and
                // "a-b c" fail.
                if (++separators > 1 || i == 0 || i == name.Length - 1) return false;
                continue;
            }
            if (c >= '0' && c <= '9') continue;
            // Anything else fails, including punctuation, combining marks and non-Latin scripts.
            if (!IsLatinLetter(c)) return false;
        }
        return true;
    }

    static bool IsLatinLetter(char c)
    {
        // ASCII letters and the precomposed Latin blocks; combining marks are excluded.
        bool range =
            (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') ||
            (c >= 0x00C0 && c <= 0x024F) ||      // Latin-1 Supplement + Extended-A, B
            (c >= 0x1E00 && c <= 0x1EFF);        // Latin Extended Additional
        // The ranges also hold non-letters such as × and ÷, which the category check drops.
        if (!range) return false;
        // Within those ranges only letters pass.
        return System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.UppercaseLetter
            or System.Globalization.UnicodeCategory.LowercaseLetter
            or System.Globalization.UnicodeCategory.TitlecaseLetter
            or System.Globalization.UnicodeCategory.OtherLetter;
    }

    /// <summary>Writes a name onto the wire: one length byte, then the UTF-8. Throws when the name exceeds
    /// <see cref="MaxBytes"/>.</summary>
    public static void Write(ref WireWriter w, string name)
    {
        // Counting first means a name over the bound throws instead of writing a wrong length
        // byte. 48 always fits in one byte.
        int bytes = Encoding.UTF8.GetByteCount(name);
        if (bytes > MaxBytes) throw new ArgumentOutOfRangeException(nameof(name), "nickname over the wire bound");
        w.U8((byte)bytes);
        // An empty name writes only the zero length byte.
        if (bytes > 0) w.Position += Encoding.UTF8.GetBytes(name, w.Free);
    }

    /// <summary>Reads a name off the wire: the length byte, then exactly that many raw bytes, un-decoded;
    /// <see cref="Decode"/> converts them when a caller wants text.</summary>
    public static ReadOnlySpan<byte> ReadBytes(ref WireReader r)
    {
        int length = r.U8();
        // This is the same bound the writer enforces, checked before any name bytes are taken.
        if (length > MaxBytes) throw new FormatException("nickname too long");
        return r.Bytes(length);
    }

    /// <summary>Converts the raw name bytes <see cref="ReadBytes"/> returned to a string.</summary>
    public static string Decode(ReadOnlySpan<byte> utf8)
    {
        // This only decodes; no trimming, composition or canonical check happens here.
        if (utf8.Length == 0) return string.Empty;
        try { return Strict.GetString(utf8); }
        catch (ArgumentException) { throw new FormatException("nickname is not valid UTF-8"); }
    }

    /// <summary>Composes the Latin base+mark pairs of <see cref="LatinComposition"/>: the marks after a base are put
    /// in canonical order, then each joins the base unless an earlier mark left standing has the same or a higher
    /// class. Everything outside the tables passes unchanged.</summary>
    internal static string ComposeLatin(string text)
    {
        var sb = new StringBuilder(text.Length);
        var marks = new System.Collections.Generic.List<char>();
        for (int i = 0; i < text.Length;)
        {
            char starter = text[i++];
            marks.Clear();
            while (i < text.Length && MarkClass.ContainsKey(text[i])) marks.Add(text[i++]);
            // A stable sort by class: marks of the same class keep their order.
            for (int a = 1; a < marks.Count; a++)
                for (int b = a; b > 0 && MarkClass[marks[b - 1]] > MarkClass[marks[b]]; b--)
                    (marks[b - 1], marks[b]) = (marks[b], marks[b - 1]);
            int at = sb.Length;
            sb.Append(starter);
            byte lastClass = 0;
            foreach (char mark in marks)
            {
                byte cls = MarkClass[mark];
                if (lastClass < cls && Compose.TryGetValue((sb[at] << MaxChars) | mark, out char composed))
                {
                    sb[at] = composed;
                    continue;
                }
                sb.Append(mark);
                lastClass = cls;
            }
        }
        return sb.ToString();
    }

    /// <summary>Strict UTF-8: bytes that are not valid UTF-8 fault rather than becoming U+FFFD.</summary>
    static readonly UTF8Encoding Strict = new(false, throwOnInvalidBytes: true);

    static System.Collections.Generic.Dictionary<int, char> BuildCompose()
    {
        // Keyed by the base in the high bits and the mark in the low 16.
        var table = new System.Collections.Generic.Dictionary<int, char>(LatinComposition.Pairs.Length);
        foreach (var (baseScalar, markScalar, precomposed) in LatinComposition.Pairs)
            table[(baseScalar << MaxChars) | markScalar] = precomposed;
        return table;
    }

    static System.Collections.Generic.Dictionary<char, byte> BuildMarks()
    {
        var table = new System.Collections.Generic.Dictionary<char, byte>(LatinComposition.Marks.Length);
        // A repeated mark keeps the last class listed.
        foreach (var (scalar, cls) in LatinComposition.Marks) table[scalar] = cls;
        return table;
    }
}
