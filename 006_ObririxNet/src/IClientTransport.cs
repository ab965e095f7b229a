namespace Obririx.Net;

/// <summary>
/// The game's connection, what it sees of whichever transport it was handed. The game speaks
/// delivery classes and byte views; the transport speaks reliability channels and MTUs, and what
/// fragments and what does not is the transport's secret.
/// </summary>
public interface IClientTransport : IDisposable
{
    /// <summary>Begin connecting to host:port. The result comes back through Poll.</summary>
    void Connect(string host, int port, ReadOnlySpan<byte> connectData);

    /// <summary>Advance the connection and deliver what arrived, through the handler.</summary>
    void Poll(IClientEvents events);

    /// <summary>
    /// Delivery picks the class per message; whether the bytes get fragmented is left to the
    /// transport.
    /// </summary>
    void Send(ReadOnlySpan<byte> data, Delivery delivery);

    /// <summary>Leave, the polite packet included. The server's disconnect callback confirms it.</summary>
    void Disconnect();

    /// <summary>This side's round trip, the clock-offset correction's input.</summary>
    int RoundTripMs { get; }
}

/// <summary>
/// These callbacks are delivered through Poll, by the handler Poll was given.
/// </summary>
public interface IClientEvents
{
    void OnConnected();
    void OnDisconnected(DisconnectInfo info);
    void OnReceive(ReadOnlySpan<byte> data);
}
