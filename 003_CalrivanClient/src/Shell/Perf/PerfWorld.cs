namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// The world state as the perf overlay shows it: session identity, the
/// server tick, the integer RTT in milliseconds, -1 until a measurement
/// exists, and the entity count, null when there is none.
/// </summary>
public sealed record PerfWorld(
    string Session,
    long Tick,
    int RttMs,
    long? Entities)
{
    /// <summary>Placeholder shown before any snapshot has been consumed.</summary>
    public static readonly PerfWorld None = new("none", 0, -1, Entities: null);
}
