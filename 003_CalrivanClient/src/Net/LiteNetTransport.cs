using System;
using Obririx.Net;
using Calrivan.Protocol;

namespace Calrivan.Client.Net;

// The deliveries: Send is sequenced (a late move is stale and the player is sending more);
// SendReliable is for character ops and welcome, which must not be lost; SendBulk is for zone
// pulls, which must not be lost either.
public sealed class LiteNetTransport : INetTransport, IDisposable, IClientEvents
{
    // One session: the client transport owns the poll loop that delivers Received. The client
    // waits 15 s of silence before it disconnects.
    readonly ClientSession _session = new(new Obririx.Net.LiteNetLib.LiteNetClientTransport(new() { DisconnectTimeoutMs = 15_000 }));

    PacketHandler? _received;
    Action<bool>? _connectedChanged;

    // Why the last refused attempt ended, for the log line.
    public string? Refusal { get; private set; }

    // Set only when the refusal carried an update offer - who should install what, and the record
    // that says how.
    public UpdateOffer? Update { get; private set; }

    // The reason the server wrote as it ended a LIVE session, when it wrote one. Reset by
    // Connect at the START - this survives the disconnect that carries it, which is where the
    // UI reads it.
    public string? Kick { get; private set; }

    public int TransportRttMs => _session.RoundTripMs;

    public void Connect(string host, int port, string key)
    {
        Connect(host, port, key, default);
    }

    public void Connect(string host, int port, string key, ReadOnlySpan<byte> login)
    {
        // Kick is reset only here, so it outlives the disconnect that set it.
        Kick = null;
        _session.ConnectWithKey(host, port, key, login);
    }

    // One poll pass: the handlers are assigned on entry and cleared on return, and the session
    // reports through this object's events in between.
    public void Poll(PacketHandler received, Action<bool> connectedChanged)
    {
        _received = received;
        _connectedChanged = connectedChanged;
        // The finally clears the handlers even when one throws, so events raised outside a poll
        // pass reach no one.
        try { _session.Poll(this); }
        finally { _received = null; _connectedChanged = null; }
    }

    // IClientEvents: the transport's own verdicts, forwarded to the handlers while a poll pass
    // is in progress.
    void IClientEvents.OnConnected() => _connectedChanged?.Invoke(true);
    void IClientEvents.OnDisconnected(DisconnectInfo info)
    {
        // The refusal payload is decoded here: the session delivers bytes and the kind, nothing more.
        if (info.Kind == DisconnectKind.Refused)
        {
            // Refusal and Update are never reset, so they keep the last refused attempt; a refusal
            // with no offer sets Update to null.
            Refusal = ConnectKey.Describe(info.Data);
            Update = UpdateOffer.TryRead(info.Data, out var offer) ? offer : null;
        }
        else if (info.Kind == DisconnectKind.Kicked && info.Data.Length > 0)
            Kick = LoginRefusal.KickReason(info.Data);
        // Raised after the fields are set, so the handler can read the reason.
        _connectedChanged?.Invoke(false);
    }
    void IClientEvents.OnReceive(ReadOnlySpan<byte> data) => _received?.Invoke(data);

    public void Send(ReadOnlySpan<byte> data)
        => _session.Send(data, Delivery.Sequenced);

    public void SendReliable(ReadOnlySpan<byte> data)
        => _session.Send(data, Delivery.Reliable);

    public void SendBulk(ReadOnlySpan<byte> data)
        => _session.Send(data, Delivery.ReliableOrdered);

    public void Dispose()
    {
        _session.Dispose();
    }
}
