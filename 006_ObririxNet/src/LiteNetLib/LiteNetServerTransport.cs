/*
 * Listens for clients over LiteNetLib, maps its callbacks onto the IServerEvents given to Poll,
 * and lets the game address peers by LiteNetLib peer id. Unconnected messages are enabled so that
 * probes can arrive and be answered without a connection. Each connect request is wrapped in a
 * Request that copies its data, so the game can hold the request and answer it after the poll that
 * delivered it.
 */
using System.Net;
using System.Net.Sockets;
using LiteNetLib;

namespace Obririx.Net.LiteNetLib;

/// <summary>
/// The listen side over LiteNetLib. Peers are LiteNetLib's peer ids; connect requests can be held
/// and answered after the poll that brought them; unconnected messages carry the probes.
/// </summary>
public sealed class LiteNetServerTransport : IServerTransport, ILiteNetEventListener
{
    private readonly LiteNetManager _net;
    private readonly IPAddress _bind;
    /// <summary>
    /// Non-null only while Poll runs, so events raised outside a poll are dropped.
    /// </summary>
    private IServerEvents? _events;

    public LiteNetServerTransport(LiteNetSettings? settings = null)
    {
        settings ??= new LiteNetSettings();
        _bind = settings.Bind;
        _net = new LiteNetManager(this)
        {
            DisconnectTimeout = settings.DisconnectTimeoutMs,
            AutoRecycle = true,
            UnconnectedMessagesEnabled = true,
            IPv6Enabled = false,
        };
    }

    /// <summary>
    /// The IPv4 address comes from the settings, and the constructor turns IPv6 off.
    /// </summary>
    public bool Start(int port) => _net.Start(_bind, IPAddress.IPv6Any, port);

    public int Port => _net.LocalPort;

    public int ConnectedCount => _net.ConnectedPeersCount;

    public void Poll(IServerEvents events)
    {
        _events = events;
        try { _net.PollEvents(); }
        finally { _events = null; }
    }

    public void Send(int peer, ReadOnlySpan<byte> data, Delivery delivery)
    {
        // A peer id that is no longer connected is skipped instead of raising an error.
        if (_net.TryGetPeerById(peer, out var p)) p.Send(data, LiteNetMap.Of(delivery));
    }

    public void Disconnect(int peer, ReadOnlySpan<byte> data)
    {
        if (_net.TryGetPeerById(peer, out var p)) _net.DisconnectPeer(p, data);
    }

    public void SendUnconnected(IPEndPoint to, ReadOnlySpan<byte> data) => _net.SendUnconnectedMessage(data, to);

    /// <summary>
    /// Gives 0 for an unknown peer, as the client transport does when it has no peer.
    /// </summary>
    public int RoundTripMs(int peer) => _net.TryGetPeerById(peer, out var p) ? p.RoundTripTime : 0;

    public void Dispose() => _net.Stop();

    /// <summary>
    /// Wrapping the request instead of answering it here leaves it pending, so a handler may decide
    /// now or later.
    /// </summary>
    void ILiteNetEventListener.OnConnectionRequest(LiteConnectionRequest request) => _events?.OnConnectRequest(new Request(request));
    void ILiteNetEventListener.OnPeerConnected(LiteNetPeer peer) => _events?.OnConnected(peer.Id);
    void ILiteNetEventListener.OnPeerDisconnected(LiteNetPeer peer, global::LiteNetLib.DisconnectInfo info) => _events?.OnDisconnected(peer.Id, LiteNetMap.Of(info));
    void ILiteNetEventListener.OnNetworkReceive(LiteNetPeer peer, NetPacketReader reader, DeliveryMethod method) => _events?.OnReceive(peer.Id, reader.PeekRemainingBytesSpan());
    void ILiteNetEventListener.OnNetworkReceiveUnconnected(IPEndPoint remote, NetPacketReader reader, UnconnectedMessageType type) => _events?.OnUnconnected(remote, reader.PeekRemainingBytesSpan());
    void ILiteNetEventListener.OnNetworkError(IPEndPoint endPoint, SocketError socketError) { }
    void ILiteNetEventListener.OnNetworkLatencyUpdate(LiteNetPeer peer, int latency) { }
    void ILiteNetEventListener.OnPeerAddressChanged(LiteNetPeer peer, IPEndPoint previousAddress) { }
    void ILiteNetEventListener.OnMessageDelivered(LiteNetPeer peer, object userData) { }

    /// <summary>A LiteNetLib request left unanswered stays pending, so any request can be held.</summary>
    private sealed class Request : IDeferrableConnectRequest
    {
        private readonly LiteConnectionRequest _request;
        private readonly byte[] _data;
        private bool _decided;

        public Request(LiteConnectionRequest request)
        {
            _request = request;
            // Copied because the reader's bytes do not outlive the poll, while a deferred
            // request's Data may be read later.
            _data = request.Data.PeekRemainingBytes();
        }

        public IPEndPoint Remote => _request.RemoteEndPoint;
        public ReadOnlySpan<byte> Data => _data;

        public int Accept()
        {
            _decided = true;
            // Gives -1 for no peer when LiteNetLib's accept returns none.
            return _request.Accept()?.Id ?? -1;
        }

        public void Reject(ReadOnlySpan<byte> data = default)
        {
            _decided = true;
            _request.Reject(data);
        }

        /// <summary>
        /// A request can be held until it is accepted or rejected; after that, deferral is refused.
        /// </summary>
        public bool TryDefer() => !_decided;
    }
}
