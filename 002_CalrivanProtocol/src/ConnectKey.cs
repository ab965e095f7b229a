using System;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// The login key's version self-identification, and the updater's offer. The generic form is
/// Obririx.Net.VersionedKey; this class supplies this build's protocol and commit.
/// </summary>
public static class ConnectKey
{
    /// <summary>The key with this build's protocol and commit attached.</summary>
    public static string For(string key) => For(key, BuildInfo.Protocol, BuildInfo.Commit);
    public static string For(string key, int protocol, string commit)
        => VersionedKey.For(key, protocol, commit);

    /// <summary>Whether a received key names this build.</summary>
    public static Verdict Check(string key, string received, out int protocol, out string build)
    {
        // 16 bounds the build text, matching the 16-character cut in RejectData. Any verdict other
        // than Accept or Mismatch becomes WrongKey.
        return VersionedKey.Check(key, received, BuildInfo.Protocol, 16,
                out protocol, out build) switch
        {
            VersionedKey.Verdict.Accept => Verdict.Accept,
            VersionedKey.Verdict.Mismatch => Verdict.Mismatch,
            _ => Verdict.WrongKey,
        };
    }

    /// <summary>The text a player sees for a version mismatch, naming both builds.</summary>
    public static string Mismatch(string serverBuild, int serverProtocol, string clientBuild, int clientProtocol)
        => $"version mismatch: server {serverBuild} (protocol {(serverProtocol > 0 ? serverProtocol.ToString(System.Globalization.CultureInfo.InvariantCulture) : "1 or none")}), " +
           $"client {clientBuild} (protocol {clientProtocol.ToString(System.Globalization.CultureInfo.InvariantCulture)})";

    /// <summary>The reject's data: this build's protocol and commit, the commit cut to 16 characters.</summary>
    public static byte[] RejectData()
        => VersionedKey.RejectData(BuildInfo.Protocol, BuildInfo.Commit, 16);

    /// <summary>What a client shows for a refusal: a login refusal, an update offer, a named version
    /// mismatch, or a bare mismatch when the reject carried nothing readable.</summary>
    public static string Describe(ReadOnlySpan<byte> rejectData)
    {
        // Order matters: a login refusal is tried first, then an update offer, then a version
        // reject. A payload is shown as an offer only if LoginRefusal does not read it.
        if (LoginRefusal.TryRead(rejectData, out var tag, out var reopens))
            return LoginRefusal.Describe(tag, reopens);
        if (UpdateOffer.TryRead(rejectData, out var offer)) return offer.Describe();
        // Without a readable reject, the server side shows "?" and protocol 0, which Mismatch
        // prints as "1 or none".
        return VersionedKey.TryReadReject(rejectData, out var protocol, out var server)
            ? Mismatch(server, protocol, BuildInfo.Commit, BuildInfo.Protocol)
            : Mismatch("?", 0, BuildInfo.Commit, BuildInfo.Protocol) + " (or a wrong key)";
    }

    public enum Verdict : byte { Accept, Mismatch, WrongKey }
}

/// <summary>
/// The reject packet's update offer: a tag, a version, then the build and the URL to fetch it from, each
/// length-prefixed. A body whose lengths do not match exactly is refused.
/// </summary>
public readonly record struct UpdateOffer(string Build, string Url) : IEquatable<UpdateOffer>
{
    /// <summary>The tag that opens the payload.</summary>
    public const byte Tag = 85;
    /// <summary>The payload version; any other is refused.</summary>
    public const byte Version = 1;
    /// <summary>The longest URL accepted.</summary>
    public const int MaxUrlLength = 512;

    public byte[] Data()
    {
        // Layout: tag, version, build length byte, build, u16 URL length, URL. Build must stay
        // under 256 characters and Url under 65536, or the length fields wrap. Example: build
        // "abc" with a 10-character URL gives 18 bytes.
        var data = new byte[1 + 1 + 1 + Build.Length + 2 + Url.Length];
        data[0] = Tag; data[1] = Version; data[2] = (byte)Build.Length;
        System.Text.Encoding.ASCII.GetBytes(Build.AsSpan(), data.AsSpan(3));
        // Little-endian, the same order TryRead uses.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(3 + Build.Length), (ushort)Url.Length);
        System.Text.Encoding.ASCII.GetBytes(Url.AsSpan(), data.AsSpan(5 + Build.Length));
        return data;
    }

    /// <summary>Parses a payload that begins with the tag and version.</summary>
    public static bool TryRead(ReadOnlySpan<byte> data, out UpdateOffer offer)
    {
        offer = default;
        // Five is the smallest header: tag, version, build length and the two URL-length bytes.
        if (data.Length < 5 || data[0] != Tag || data[1] != Version) return false;
        int buildLength = data[2];
        // This makes sure both URL-length bytes lie inside the data before they are read.
        if (buildLength == 0 || data.Length < 5 + buildLength) return false;
        int urlLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[(3 + buildLength)..]);
        // Exact: a body longer than its lengths is refused.
        if (urlLength == 0 || urlLength > MaxUrlLength || data.Length != 5 + buildLength + urlLength) return false;
        var build = System.Text.Encoding.ASCII.GetString(data.Slice(3, buildLength));
        var url = System.Text.Encoding.ASCII.GetString(data.Slice(5 + buildLength, urlLength));
        // Neither may carry a space or a control character.
        if (!IsToken(build) || !IsToken(url)) return false;
        offer = new UpdateOffer(build, url);
        return true;
    }

    public string Describe() => "update needed: the server wants build " + Build + ", this is " + BuildInfo.Commit;

    /// <summary>Whether a string is non-empty and made only of printable ASCII other than space.</summary>
    internal static bool IsToken(string s)
    {
        if (s.Length == 0) return false;
        foreach (var c in s)
            if ((uint)(c - '!') > (uint)('~' - '!')) return false;
        return true;
    }

    /// <summary>Whether a string is a build id: 1 to 16 ASCII letters, digits, '-', '.' or '_'.</summary>
    public static bool IsBuildId(string s)
    {
        // 16 matches the commit cut used in the reject data.
        if (s.Length is 0 or > 16) return false;
        foreach (char c in s)
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or '_')) return false;
        return true;
    }
}
