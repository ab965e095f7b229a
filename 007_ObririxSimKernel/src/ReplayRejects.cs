namespace Obririx.Sim.Kernel;

/// <summary>
/// Deterministic replay comparison (seam #5, docs/design/HOST_SESSION_CONTRACT.md
/// §3.8.10) — verify a rebuild against recorded claims. Forking/mutation
/// ("what-if from tick T") deliberately waits on the clone machine
/// (§3.8.11-12): a fork is a restore plus a command override, not a new capability.
/// </summary>
public static class ReplayRejects
{
    public const string NoCheckpoints = "replay has no checkpoints";
    public const string TickOutOfRange = "checkpoint tick outside the replayed range";
    /// <summary>
    /// A replay must end on a checkpoint so that the final state is always compared.
    /// </summary>
    public const string MissingFinal = "no checkpoint at the final tick";
    /// <summary>
    /// Every recorded checkpoint must be compared. A shorter comparison is rejected, not treated as
    /// a partial pass.
    /// </summary>
    public const string CountMismatch = "compared checkpoint count differs from recorded";
}
