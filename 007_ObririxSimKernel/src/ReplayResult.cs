namespace Obririx.Sim.Kernel;

/// <summary>Verdict of replaying a capture against the saved checkpoints.</summary>
/// <param name="Ok">True when every ticked section and final hash matched.</param>
/// <param name="TicksRun">Ticks actually executed (stops at first divergence).</param>
/// <param name="FinalHash">Hash recomputed by the replay.</param>
/// <param name="DivergedTick">First tick whose checkpoint differed, or null.</param>
/// <param name="DivergedSection">First differing section name, or null.</param>
/// <param name="Error">Set when replay could not run at all (def mismatch, bad file).</param>
public sealed record ReplayResult(
    bool Ok,
    long TicksRun,
    ulong FinalHash,
    long? DivergedTick,
    string? DivergedSection,
    string? Error)
{
    /// <summary>Checkpoints recomputed and compared against the file.</summary>
    public int CheckpointsCompared { get; init; }
}
