/*
 * Reduces an endpoint to a per-source key: the IPv4 address, mapped ones included, or the top 64
 * bits of an IPv6 address. The family is tagged at bit 100 or 101, so keys from the two families
 * never collide. Null gives zero.
 */
using System.Net;
using System.Net.Sockets;
using System.Buffers.Binary;

namespace Obririx.Net;

public static class SourcePrefix
{
    public static UInt128 Of(IPEndPoint endPoint)
    {
        if (endPoint == null) return default;
        var address = endPoint.Address;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        Span<byte> raw = stackalloc byte[16];
        if (!address.TryWriteBytes(raw, out _)) return default;
        if (address.AddressFamily == AddressFamily.InterNetwork) return ((UInt128)1 << 100) | BinaryPrimitives.ReadUInt32BigEndian(raw);
        return ((UInt128)2 << 100) | BinaryPrimitives.ReadUInt64BigEndian(raw);
    }
}
