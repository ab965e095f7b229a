namespace Obririx.Net;

/// <summary>A token bucket's shape: PerSecond tokens refill each second, up to Burst held.</summary>
public readonly record struct PacketLimit(int PerSecond, int Burst);

/// <summary>
/// The per-type budgets one protocol grants every peer, filled by <see cref="PacketCatalog.ApplyTo"/>,
/// and when a peer that keeps overrunning them is kicked.
/// </summary>
public sealed class RatePolicy
{
    private readonly PacketLimit?[] _limits = new PacketLimit?[256];
    private readonly bool[] _pooled = new bool[256];
    private readonly bool[] _outsideWindow = new bool[256];

    /// <summary>Drops within one second past which the peer is kicked.</summary>
    public int KickAfterDrops { get; init; } = 50;

    /// <summary>The malformed packets a peer may send before it is kicked.</summary>
    public PacketLimit Malformed { get; init; } = new(1, 5);

    /// <summary>
    /// Budget one type. Pooled types share one bucket, whose rate and burst are the sums of theirs;
    /// a type outside the window refills only on whole seconds.
    /// </summary>
    public RatePolicy Limit(byte type, PacketLimit limit, bool pooled = false, bool outsideWindow = false)
    {
        _limits[type] = limit;
        _pooled[type] = pooled;
        _outsideWindow[type] = outsideWindow;
        return this;
    }

    internal PacketLimit? LimitOf(byte type) => _limits[type];
    internal bool Pooled(byte type) => _pooled[type];
    internal bool OutsideWindow(byte type) => _outsideWindow[type];

    /// <summary>The shared bucket of every pooled type: the sums of their limits.</summary>
    internal PacketLimit Pool
    {
        get
        {
            int perSecond = 0, burst = 0;
            for (int t = 0; t < 256; t++)
                if (_pooled[t] && _limits[t] is PacketLimit l) { perSecond += l.PerSecond; burst += l.Burst; }
            return new PacketLimit(perSecond, burst);
        }
    }
}

/// <summary>
/// One peer's buckets under a <see cref="RatePolicy"/>, counted in thousandths of a token like
/// <see cref="ConnectGuard"/>; every bucket starts full. A type the policy does not name counts as
/// malformed. Once kicked, a limiter stays kicked.
/// </summary>
public sealed class RateLimiter
{
    private const int PoolBucket = 256, MalformedBucket = 257;
    private readonly RatePolicy _policy;
    private readonly PacketLimit _pool;
    private readonly long _startMs;
    private readonly long[] _tokens = new long[258];
    private readonly long[] _at = new long[258];
    private readonly bool[] _seen = new bool[258];
    private long _windowMs;
    private int _drops;

    public RateLimiter(RatePolicy policy, long nowMs)
    {
        _policy = policy;
        _pool = policy.Pool;
        _startMs = nowMs;
        _windowMs = nowMs;
    }

    public bool Kicked { get; private set; }

    /// <summary>Judge one packet of <paramref name="type"/>; the length is not budgeted.</summary>
    public Admission Admit(byte type, int length, long nowMs)
    {
        if (Kicked) return Admission.Kick;
        if (_policy.LimitOf(type) is not PacketLimit limit) return ReportMalformed(nowMs);
        bool pooled = _policy.Pooled(type);
        if (Take(pooled ? PoolBucket : type, pooled ? _pool : limit, _policy.OutsideWindow(type), nowMs)) return Admission.Pass;
        // A new second starts a new count of drops.
        if (nowMs - _windowMs >= 1000) { _windowMs = nowMs; _drops = 0; }
        if (++_drops <= _policy.KickAfterDrops) return Admission.Drop;
        Kicked = true;
        return Admission.Kick;
    }

    /// <summary>A malformed packet is dropped while the malformed budget lasts, and kicks past it.</summary>
    public Admission ReportMalformed(long nowMs)
    {
        if (Kicked) return Admission.Kick;
        if (Take(MalformedBucket, _policy.Malformed, false, nowMs)) return Admission.Drop;
        Kicked = true;
        return Admission.Kick;
    }

    private bool Take(int bucket, PacketLimit limit, bool wholeSeconds, long nowMs)
    {
        if (!_seen[bucket]) { _seen[bucket] = true; _tokens[bucket] = limit.Burst * 1000L; _at[bucket] = nowMs; }
        // Whole-second buckets refill by PerSecond at each second boundary counted from the start.
        long gained = wholeSeconds
            ? ((nowMs - _startMs) / 1000 - (_at[bucket] - _startMs) / 1000) * limit.PerSecond * 1000
            : Math.Max(0, nowMs - _at[bucket]) * limit.PerSecond;
        long filled = Math.Min(limit.Burst * 1000L, _tokens[bucket] + Math.Max(0, gained));
        bool taken = filled >= 1000;
        _tokens[bucket] = taken ? filled - 1000 : filled;
        _at[bucket] = nowMs;
        return taken;
    }
}
