namespace Obririx.Sim.Kernel;

/// <summary>
/// As a record, variants can be derived from Default with with-expressions, leaving Default
/// unchanged.
/// </summary>
public sealed record SimConfig
{
    public static readonly SimConfig Default = new();

    public bool RecordCommandLog { get; init; } = false;

    /// <summary>Optional seed for schedule tie-breaks. Unset by default.</summary>
    public ulong? ScheduleTieSeed { get; init; } = null;

    /// <summary>Worker threads for partitioned systems. Default 1 = sequential. Whatever value is
    /// used, the partitioned outputs merge in a fixed order, so a different value still produces
    /// the identical world.</summary>
    public int WorkerThreads { get; init; } = 1;
}

public sealed record CommandLogEntry(
    long Tick,
    long Sequence,
    Command Command,
    string? RejectCode);
