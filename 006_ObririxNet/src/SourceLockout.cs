/*
 * Locks a source out for five minutes after five failures within one minute, with all state
 * guarded by one lock. Fail stamps failures with the injected clock, while LockedOut takes the
 * current time from its caller.
 */
namespace Obririx.Net;

public sealed class SourceLockout
{
    private System.Func<System.DateTimeOffset> _clock;
    public const int MaxFailuresPerMinute = 5;
    public const int MaxTrackedSources = 10_000;
    private readonly object _gate;
    private readonly Dictionary<UInt128, Queue<DateTimeOffset>> _failures;
    private readonly Dictionary<UInt128, DateTimeOffset> _lockedUntil;
    public SourceLockout(Func<DateTimeOffset> clock) { _clock = clock; _gate = new(); _failures = new(); _lockedUntil = new(); }
    /// <summary>
    /// Entries a minute old or more are dropped first, so the fifth recent failure sets the lock
    /// and erases that source's history. A new source arriving past MaxTrackedSources clears every
    /// history.
    /// </summary>
    public void Fail(UInt128 source)
    { lock (_gate) { var now = _clock(); if (_failures.Count >= MaxTrackedSources && !_failures.ContainsKey(source)) _failures.Clear(); if (!_failures.TryGetValue(source, out var queue)) _failures[source] = queue = new(); while (queue.Count > 0 && now - queue.Peek() >= FailureWindow) queue.Dequeue(); queue.Enqueue(now); if (queue.Count < MaxFailuresPerMinute) return; if (_lockedUntil.Count >= MaxTrackedSources) _lockedUntil.Clear(); _lockedUntil[source] = now + LockoutDuration; _failures.Remove(source); } }
    /// <summary>
    /// An expired lock is removed on lookup, and false is returned from then on.
    /// </summary>
    public bool LockedOut(UInt128 source, DateTimeOffset now)
    { lock (_gate) { if (!_lockedUntil.TryGetValue(source, out var until)) return false; if (now < until) return true; _lockedUntil.Remove(source); return false; } }
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(5); private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(1);
}
