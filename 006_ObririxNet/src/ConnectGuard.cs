/*
 * Rate-limits connection attempts per source with a token bucket counted in thousandths of a
 * token, using the caller's millisecond clock.
 */
namespace Obririx.Net;

public sealed class ConnectGuard
{
    public const int MaxSources = 10_000;
    private readonly PacketLimit _limit;
    private readonly Dictionary<UInt128, (long Tokens, long At)> _buckets = new();
    public ConnectGuard(PacketLimit limit) { _limit = limit; }
    public bool Admit(UInt128 source, long nowMs)
    {
        if (!_buckets.TryGetValue(source, out var bucket))
        {
            // When the table is full and a new source arrives, every bucket is dropped, so all
            // sources start again with a full burst.
            if (_buckets.Count >= MaxSources) _buckets.Clear();
            bucket = (_limit.Burst * 1000, nowMs);
        }
        long elapsed = Math.Max(0, nowMs - bucket.At);
        // Refill is elapsed milliseconds times PerSecond thousandths, capped at Burst tokens. For
        // example, PerSecond 2 adds 1000 thousandths, which is one attempt, every 500 ms.
        long filled = Math.Min(_limit.Burst * 1000, bucket.Tokens + elapsed * _limit.PerSecond);
        bool admitted = filled >= 1000;
        _buckets[source] = (admitted ? filled - 1000 : filled, nowMs);
        return admitted;
    }
}
