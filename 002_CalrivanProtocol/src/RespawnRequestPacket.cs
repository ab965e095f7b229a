using System;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>A request to respawn: the type byte alone, nothing after it. 1 byte.</summary>
public static class RespawnRequestPacket
{
    public const int Size = 1;

    public static int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.RespawnRequest);
        return w.Position;
    }

    public static void Read(ref WireReader r)
    {
        // The type byte is already consumed here. Any byte after it makes the request malformed.
        if (r.Remaining != 0) throw new FormatException("respawn request size");
    }
}
