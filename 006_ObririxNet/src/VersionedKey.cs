/*
 * Builds connect keys of the form key/pN/build and parses a received key into a verdict against
 * the server's protocol. A mismatched client is answered with a small byte trailer, which
 * RejectData writes and TryReadReject parses back. Clip bounds build text on the key-parsing and
 * trailer-writing paths.
 */
using System.Globalization;

namespace Obririx.Net;

/// <summary>
/// The connect key with the protocol number and build appended, key/pN/build. A mismatch is
/// rejected with a trailer naming the server's protocol and build.
/// </summary>
public static class VersionedKey
{
    public const byte RejectTag = 86;

    public enum Verdict : byte
    {
        Accept,
        Mismatch,
        Bare,
        WrongKey,
    }

    public static string For(string key, int protocol, string build) =>
        $"{key}/p{protocol.ToString(CultureInfo.InvariantCulture)}/{build}";

    /// <summary>A bare key reads as protocol 1, build unknown; up to four digits of protocol.</summary>
    public static Verdict Check(
        string key, string received, int serverProtocol, int maxBuildLength, out int protocol, out string build)
    {
        protocol = 0;
        build = "";
        if (received == null)
            return Verdict.WrongKey;
        if (received == key)
        {
            protocol = 1;
            build = "?";
            return Verdict.Bare;
        }
        if (!received.StartsWith(key + "/p", StringComparison.Ordinal))
            return Verdict.WrongKey;

        // Skips the key and "/p": with key "k", "k/p12/b7" leaves "12/b7", giving digits "12",
        // protocol 12 and build "b7".
        var rest = received.AsSpan(key.Length + 2);
        var slash = rest.IndexOf('/');
        var digits = slash < 0 ? rest : rest[..slash];
        // Four digits cap the protocol at 9999, so the int accumulation cannot overflow; an empty
        // run such as "k/p/b" is refused.
        if (digits.Length == 0 || digits.Length > 4)
            return Verdict.WrongKey;
        foreach (var ch in digits)
        {
            if (ch is < '0' or > '9')
                return Verdict.WrongKey;
            protocol = protocol * 10 + (ch - '0');
        }

        // With no slash after the digits, the build is unknown and shown as "?".
        build = slash >= 0 ? Clip(rest[(slash + 1)..].ToString(), maxBuildLength) : "?";
        return protocol == serverProtocol ? Verdict.Accept : Verdict.Mismatch;
    }

    /// <summary>Tag, protocol byte, build length, then the build's ASCII.</summary>
    public static byte[] RejectData(int serverProtocol, string serverBuild, int maxBuildLength)
    {
        // The 255 cap keeps the length within the single length byte at data[2].
        var clipped = Clip(serverBuild, Math.Min(maxBuildLength, 255));
        var data = new byte[3 + clipped.Length];
        data[0] = RejectTag;
        // Only the protocol's low byte is written, so 300 goes out as 44.
        data[1] = (byte)(serverProtocol & 0xFF);
        data[2] = (byte)clipped.Length;
        for (var i = 0; i < clipped.Length; i++)
            data[3 + i] = (byte)clipped[i];
        return data;
    }

    public static bool TryReadReject(ReadOnlySpan<byte> data, out int serverProtocol, out string serverBuild)
    {
        serverProtocol = 0;
        serverBuild = "";
        // The declared length must match the remaining bytes exactly, so extra or missing bytes
        // both fail.
        if (data.Length < 3 || data[0] != RejectTag || data.Length != 3 + data[2])
            return false;

        var chars = new char[data[2]];
        for (var i = 0; i < chars.Length; i++)
        {
            var b = data[3 + i];
            chars[i] = b >= 0x80 ? '?' : (char)b;
        }
        serverProtocol = data[1];
        serverBuild = new string(chars);
        return true;
    }

    /// <summary>At most maxLength characters, anything outside printable ASCII as '?'.</summary>
    public static string Clip(string s, int maxLength)
    {
        var chars = new char[Math.Min(s.Length, maxLength)];
        for (var i = 0; i < chars.Length; i++)
        {
            var c = s[i];
            // Control characters, DEL and anything above become '?'.
            chars[i] = c >= ' ' && c < 127 ? c : '?';
        }
        return new string(chars);
    }
}
