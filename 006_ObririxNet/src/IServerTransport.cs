using System.Net;

namespace Obririx.Net;

/// <summary>
/// The listen side.
/// </summary>
public interface IServerTransport : IDisposable
{
    /// <summary>Bind and listen; Port tells which port was bound.</summary>
    bool Start(int port);

    int Port { get; }

    /// <summary>Advance everything and drain into the handler. All callbacks run here, and only
    /// here, which is the single-threaded contract the route owner's status machine needs.</summary>
    void Poll(IServerEvents events);

    void Send(int peer, ReadOnlySpan<byte> data, Delivery delivery);

    /// <summary>Boot one peer, carrying the goodbye.</summary>
    void Disconnect(int peer, ReadOnlySpan<byte> data);

    /// <summary>Query-class traffic: connectionless.</summary>
    void SendUnconnected(IPEndPoint to, ReadOnlySpan<byte> data);

    /// <summary>
    /// Round trip is tracked per peer, unlike the client's single value.
    /// </summary>
    int RoundTripMs(int peer);

    int ConnectedCount { get; }
}

/// <summary>
/// Every callback here runs inside IServerTransport.Poll and nowhere else.
/// </summary>
public interface IServerEvents
{
    /// <summary>
    /// The request is answered with Accept or Reject, or held when it is an
    /// IDeferrableConnectRequest and TryDefer returns true.
    /// </summary>
    void OnConnectRequest(IConnectRequest request);
    void OnConnected(int peer);
    void OnDisconnected(int peer, DisconnectInfo info);
    void OnReceive(int peer, ReadOnlySpan<byte> data);
    /// <summary>
    /// Connectionless query traffic arrives here; SendUnconnected to the same endpoint answers it.
    /// </summary>
    void OnUnconnected(IPEndPoint from, ReadOnlySpan<byte> data);
}

/// <summary>
/// A connection waiting on its verdict. The versioned key rides in connectData: a mismatch is
/// a Reject whose data is the version trailer that names the server's build and protocol.
/// </summary>
public interface IConnectRequest
{
    IPEndPoint Remote { get; }
    /// <summary>
    /// On a versioned connect, this carries the string VersionedKey.Check parses.
    /// </summary>
    ReadOnlySpan<byte> Data { get; }
    int Accept();
    /// <summary>
    /// On a version mismatch, this data is VersionedKey.RejectData, which the client reads back
    /// with TryReadReject.
    /// </summary>
    void Reject(ReadOnlySpan<byte> data = default);
}

/// <summary>The optional second half of a connect request: holding it unanswered until it can
/// be decided later. A transport that cannot hold requests hands every one over decided.</summary>
public interface IDeferrableConnectRequest : IConnectRequest
{
    /// <summary>Hold the request, unanswered, and answer it later; false when a decision already
    /// left or this requester cannot hold one, and the caller decides normally.</summary>
    bool TryDefer();
}
