using System.Buffers.Binary;
using System.Net.Sockets;

namespace Obririx.Net;

public interface IPacket<TSelf> where TSelf : struct, IPacket<TSelf>
{
    // static abstract: the type byte moves onto the struct and the receive side
    // becomes one generic path with no per-type handler to forget.
    static abstract byte TypeId { get; }
    /// <summary>
    /// This is the per-type upper bound on the bytes Write produces.
    /// </summary>
    static abstract int MaxBytes { get; }
    int Write(Span<byte> dest);
    /// <summary>
    /// The reader comes by ref, so the caller's Position advances past this packet.
    /// </summary>
    static abstract TSelf Read(ref WireReader r);
}
