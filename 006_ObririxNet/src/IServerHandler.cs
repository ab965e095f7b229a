using System.Net;

namespace Obririx.Net;

/// <summary>
/// The game's side of a <see cref="ServerHost"/>. Every call runs inside the host's Poll, on its
/// thread.
/// </summary>
public interface IServerHandler
{
    /// <summary>A connect refused before its key was read: full, maintenance or throttled.</summary>
    void OnRefused(IPEndPoint remote, RefusalStage stage);

    /// <summary>
    /// A connect whose key was read. Accept, reject or defer it here; left undecided, the host
    /// applies the key's verdict.
    /// </summary>
    void OnConnect(ConnectAttempt attempt);

    void OnJoin(int peer);

    void OnLeave(int peer, DisconnectInfo info);

    /// <summary>A packet that passed pacing; the span is valid only during the call.</summary>
    void OnPacket(int peer, ReadOnlySpan<byte> data, long nowMs);

    /// <summary>The peer overran its rate and is being disconnected.</summary>
    void OnRateKick(int peer, RateLimiter? limiter);

    /// <summary>Whether the game's loop is alive, for the health ping's answer.</summary>
    bool Healthy { get; }
}
