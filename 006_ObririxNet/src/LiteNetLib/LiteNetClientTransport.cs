/*
 * Connects the client to one server over LiteNetLib and forwards its events to the IClientEvents
 * passed to Poll. The manager starts on the first Connect. Each Connect replaces the peer that
 * Send, Disconnect and RoundTripMs act on; with no peer, those calls do nothing and RoundTripMs
 * gives 0. Events reach the caller only during Poll, because the listener callbacks read the
 * events object that Poll sets and then clears.
 */
using System.Net;
using System.Net.Sockets;
using LiteNetLib;

namespace Obririx.Net.LiteNetLib;

/// <summary>The game's client connection over LiteNetLib: one server, events only inside Poll.</summary>
public sealed class LiteNetClientTransport : IClientTransport, ILiteNetEventListener
{
    private readonly LiteNetManager _net;
    private LiteNetPeer? _peer;
    /// <summary>
    /// Set only for the length of a Poll, so callbacks that fire outside one find it null and are
    /// dropped.
    /// </summary>
    private IClientEvents? _events;

    public LiteNetClientTransport(LiteNetSettings? settings = null)
    {
        _net = new LiteNetManager(this)
        {
            DisconnectTimeout = (settings ?? new LiteNetSettings()).DisconnectTimeoutMs,
            AutoRecycle = true,
        };
    }

    public void Connect(string host, int port, ReadOnlySpan<byte> connectData)
    {
        if (!_net.IsRunning) _net.Start();
        _peer = _net.Connect(NetUtils.MakeEndPoint(host, port), connectData);
    }

    public void Poll(IClientEvents events)
    {
        _events = events;
        try { _net.PollEvents(); }
        finally { _events = null; }
    }

    public void Send(ReadOnlySpan<byte> data, Delivery delivery) => _peer?.Send(data, LiteNetMap.Of(delivery));

    public void Disconnect() => _peer?.Disconnect();

    public int RoundTripMs => _peer?.RoundTripTime ?? 0;

    public void Dispose() => _net.Stop();

    void ILiteNetEventListener.OnPeerConnected(LiteNetPeer peer) => _events?.OnConnected();
    void ILiteNetEventListener.OnPeerDisconnected(LiteNetPeer peer, global::LiteNetLib.DisconnectInfo info) => _events?.OnDisconnected(LiteNetMap.Of(info));
    /// <summary>
    /// With AutoRecycle on, the reader is recycled after this callback returns, so the span handed
    /// on is valid only during the call.
    /// </summary>
    void ILiteNetEventListener.OnNetworkReceive(LiteNetPeer peer, NetPacketReader reader, DeliveryMethod method) => _events?.OnReceive(reader.PeekRemainingBytesSpan());
    // A client accepts no connections.
    void ILiteNetEventListener.OnConnectionRequest(LiteConnectionRequest request) => request.Reject();
    void ILiteNetEventListener.OnNetworkError(IPEndPoint endPoint, SocketError socketError) { }
    void ILiteNetEventListener.OnNetworkReceiveUnconnected(IPEndPoint remote, NetPacketReader reader, UnconnectedMessageType type) { }
    void ILiteNetEventListener.OnNetworkLatencyUpdate(LiteNetPeer peer, int latency) { }
    void ILiteNetEventListener.OnPeerAddressChanged(LiteNetPeer peer, IPEndPoint previousAddress) { }
    void ILiteNetEventListener.OnMessageDelivered(LiteNetPeer peer, object userData) { }
}
