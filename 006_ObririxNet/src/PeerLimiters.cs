namespace Obririx.Net;

using System;

/// <summary>
/// One <see cref="RateLimiter"/> per peer, allocated at the highest id going and grown only when an id past the end appears — the dictionary an early version of this was is the allocation a per-packet path must not make.
/// </summary>
public sealed class PeerLimiters {

    private readonly RatePolicy _policy;
    private RateLimiter?[] _limiters = new RateLimiter?[64];

    /// <summary>Start an empty set over <paramref name="policy"/> — the same policy for every peer, which is how a protocol's contract is a single thing to read.</summary>
    public PeerLimiters(RatePolicy policy) => _policy = policy;

    /// <summary>
    /// Judge a packet from <paramref name="peer"/> against its own budget, creating the limiter on first sight rather than up front: a peer that never sends costs nothing, which per-connection limiters allocated at connection time do not.
    /// An empty packet is reported as malformed.
    /// </summary>
    public Admission Admit(int peer, ReadOnlySpan<byte> data, long nowMs) {
        if (peer < 0) throw new ArgumentOutOfRangeException(nameof(peer));
        // Grows to at least peer + 1, otherwise doubling. With length 64, peer 70 gives 128 and
        // peer 500 gives 501.
        if (peer >= _limiters.Length) Array.Resize(ref _limiters, Math.Max(peer + 1, _limiters.Length * 2));
        // The limiter's clock starts at the first packet seen, not at connection.
        RateLimiter limiter = _limiters[peer] ??= new RateLimiter(_policy, nowMs);

        // A kicked peer is refused before its type byte is read.
        if (limiter.Kicked) return Admission.Kick;
        // The first byte is the packet type. An empty packet has none, so it counts against the
        // malformed budget instead.
        return data.IsEmpty ? limiter.ReportMalformed(nowMs) : limiter.Admit(data[0], data.Length, nowMs);
    }

    /// <summary>Report a malformed packet from <paramref name="peer"/>. A peer not yet seen, or already kicked, passes.</summary>
    public Admission ReportMalformed(int peer, long nowMs)
        => peer >= 0 && peer < _limiters.Length && _limiters[peer] is { Kicked: false } limiter ? limiter.ReportMalformed(nowMs) : Admission.Pass;

    /// <summary>Drop all of a peer's state — a peer slot being reused begins with none, so a new occupant is not judged against its predecessor's budget.</summary>
    public void Reset(int peer) {
        // A null slot makes the next Admit create a fresh limiter.
        if (peer >= 0 && peer < _limiters.Length) _limiters[peer] = null;
    }

    /// <summary>A peer's limiter, for tests and monitoring; null until the peer has been seen.</summary>
    public RateLimiter? Of(int peer) => peer < 0 || peer >= _limiters.Length ? null : _limiters[peer];
}
