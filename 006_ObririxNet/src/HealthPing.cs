namespace Obririx.Net;

using System;
using System.Net;

/// <summary>
/// The process-liveness half of a hub's probe surface: the one answer a process outside it can have without connecting as a game client, and that needs no protocol to exist beyond these bytes.
/// Distinct from the hello in its query bytes and replies, so the two stay independently detectable.
/// </summary>
/// <remarks>
/// Only a datagram equal to the ping bytes counts as a question, and only from loopback.
/// The two answers carry the outcome: a reply's bytes say which answer it is, and the reading side treats every datagram that is not exactly one of the two replies as no answer at all.
/// </remarks>
public sealed class HealthPing {

    private readonly byte[] _ping, _healthy, _unhealthy;

    /// <summary>Assemble an exchange: the question bytes and the two replies, which must differ from each other and from the question — a reply echoing the question would turn one defect (treating any echo as the answer) into a hang.</summary>
    public HealthPing(ReadOnlySpan<byte> ping, ReadOnlySpan<byte> healthy, ReadOnlySpan<byte> unhealthy) {
        // All three must share one length.
        if (ping.IsEmpty || healthy.Length != ping.Length || unhealthy.Length != ping.Length) throw new ArgumentException("health ping and replies must be non-empty and of one length");
        // All three must be pairwise distinct, or Read could not tell a reply from a ping.
        if (healthy.SequenceEqual(unhealthy) || healthy.SequenceEqual(ping) || unhealthy.SequenceEqual(ping)) throw new ArgumentException("health ping and replies must differ");
        _ping = ping.ToArray();
        _healthy = healthy.ToArray();
        _unhealthy = unhealthy.ToArray();
    }

    /// <summary>The question bytes a prober sends.</summary>
    public ReadOnlySpan<byte> Ping => _ping;

    /// <summary>
    /// Answer a received datagram: only a ping from loopback is answered — with the healthy reply, or the unhealthy one once the hub's loop has died.
    /// </summary>
    /// <param name="from">The datagram's source, as the socket reports it.</param>
    /// <param name="data">What arrived.</param>
    /// <param name="healthy">Whether the hub's loop is alive.</param>
    /// <returns>The reply to send, or null for no reply.</returns>
    public byte[]? Answer(IPEndPoint from, ReadOnlySpan<byte> data, bool healthy) {
        // Anything that is not loopback or not exactly the ping bytes gets no reply at all.
        if (!IPAddress.IsLoopback(from.Address) || !data.SequenceEqual(_ping)) return null;
        // The stored reply array is returned, not a copy, so every call hands out the same
        // instance.
        return healthy ? _healthy : _unhealthy;
    }

    /// <summary>Read a received datagram as a reply: the answer it carries, or <see cref="HealthAnswer.None"/> for something else entirely — another game's traffic, a corrupted reply, a reply of another generation.</summary>
    public HealthAnswer Read(ReadOnlySpan<byte> data) =>
        data.SequenceEqual(_healthy) ? HealthAnswer.Healthy :
        data.SequenceEqual(_unhealthy) ? HealthAnswer.Unhealthy : HealthAnswer.None;
}
