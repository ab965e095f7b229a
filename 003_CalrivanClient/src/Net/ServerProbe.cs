using System;
using System.Net;
using System.Net.Sockets;
using Calrivan.Protocol;
using LiteNetLib;

namespace Calrivan.Client.Net;

/// <summary>
/// One hello against a server before the session starts: the query goes out as an unconnected
/// datagram (the server host answers those), again every <see cref="ResendMs"/> in case one is
/// lost, and <see cref="Done"/> tells the answer once - or null when none came within
/// <see cref="TimeoutMs"/>.
/// </summary>
public sealed class ServerProbe : ILiteNetEventListener, IDisposable
{
    public const int ResendMs = 500;
    public const int TimeoutMs = 2000;

    readonly LiteNetManager _net;
    readonly IPEndPoint _server;
    long _startMs = -1;
    long _sentMs;
    ServerHello.Info? _answer;
    bool _done;

    public event Action<ServerHello.Info?>? Done;

    public ServerProbe(string host, int port)
    {
        _net = new LiteNetManager(this) { UnconnectedMessagesEnabled = true, IPv6Enabled = false };
        _net.Start();
        _server = NetUtils.MakeEndPoint(host, port);
    }

    public void Poll(long nowMs)
    {
        if (_done) return;
        if (_startMs < 0) _startMs = nowMs;
        if (_sentMs == 0 || nowMs - _sentMs >= ResendMs)
        {
            _net.SendUnconnectedMessage(ServerHello.Query(), _server);
            // Never 0 once sent, so a clock that starts at 0 still waits for the next resend.
            _sentMs = Math.Max(nowMs, 1);
        }
        _net.PollEvents();
        // Told after the poll returns, so a handler may dispose the probe.
        if (_answer is { } hello) Finish(hello);
        else if (nowMs - _startMs >= TimeoutMs) Finish(null);
    }

    void Finish(ServerHello.Info? hello)
    {
        _done = true;
        Done?.Invoke(hello);
    }

    public void Dispose() => _net.Stop();

    void ILiteNetEventListener.OnNetworkReceiveUnconnected(IPEndPoint remote, NetPacketReader reader, UnconnectedMessageType type)
    {
        if (ServerHello.TryReadAnswer(reader.PeekRemainingBytesSpan(), out var info)) _answer = info;
    }

    // A probe accepts and makes no connections.
    void ILiteNetEventListener.OnConnectionRequest(LiteConnectionRequest request) => request.Reject();
    void ILiteNetEventListener.OnPeerConnected(LiteNetPeer peer) { }
    void ILiteNetEventListener.OnPeerDisconnected(LiteNetPeer peer, global::LiteNetLib.DisconnectInfo info) { }
    void ILiteNetEventListener.OnNetworkReceive(LiteNetPeer peer, NetPacketReader reader, DeliveryMethod method) { }
    void ILiteNetEventListener.OnNetworkError(IPEndPoint endPoint, SocketError socketError) { }
    void ILiteNetEventListener.OnNetworkLatencyUpdate(LiteNetPeer peer, int latency) { }
    void ILiteNetEventListener.OnPeerAddressChanged(LiteNetPeer peer, IPEndPoint previousAddress) { }
    void ILiteNetEventListener.OnMessageDelivered(LiteNetPeer peer, object userData) { }
}
