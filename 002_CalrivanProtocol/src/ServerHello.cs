using System;
using System.Buffers.Binary;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>The login gate: a client asks what the server holds before exchanging game
/// state. Answer, little-endian: the protocol revision, whether this gate admits logins,
/// and one 32-bit world identity. The client compares the identity; on a mismatch it
/// discards its world cache.
///
/// Cross-ref CLIENT hg/net.lua M.HELLO_QUERY, M.HELLO_ANSWER — the layout and the bytes.</summary>
public static class ServerHello
{
    public const int QuerySize = 16, AnswerSize = 11;
    public const byte FlagLogin = 1;

    public static readonly HelloProbe Probe = new("HG-HELLO?"u8, QuerySize, "HG-HI"u8);

    /// <summary>
    /// The revision in the query and in the answer's byte 0 are separate literals. Both must change
    /// together.
    /// </summary>
    public static byte[] Query() => Probe.Query([140]);
    public static bool IsQuery(ReadOnlySpan<byte> data) => Probe.IsQuery(data);

    public static byte[] Answer(bool login, int worldId)
    {
        Span<byte> a = stackalloc byte[6];
        a[0] = 140;  // protocol revision
        a[1] = login ? FlagLogin : (byte)0;
        // World identity fills payload bytes 2..5, little-endian, for the client to compare.
        BinaryPrimitives.WriteInt32LittleEndian(a[2..], worldId);
        return Probe.Answer(a);
    }

    public readonly record struct Info(int Protocol, bool Login, int WorldId);

    public static bool TryReadAnswer(ReadOnlySpan<byte> data, out Info info)
    {
        info = default;
        if (!Probe.TryReadAnswer(data, 6, out var app)) return false;
        // Only the FlagLogin bit of byte 1 is read. Other bits are ignored.
        info = new Info(app[0], (app[1] & FlagLogin) != 0, BinaryPrimitives.ReadInt32LittleEndian(app[2..]));
        return true;
    }
}
