namespace Calrivan.Client.UiShell.Contracts;

using Godot;

/// <summary>
/// The cause tooltips' facade: the shell's hover path shows an already-built report
/// under an anchor, resolving each open target to its one handler or refusing it;
/// a reward dialog reads the same settled values under its own contract (architecture's
/// context.md UI rule). The facade owns the layer and the composition, never any
/// record's meaning. Tunables are exposed so a host or a test reads the sizings the
/// layout lays out with.
/// </summary>
public interface ICauseTooltips
{
    /// <summary>
    /// Callers read the sizings here but cannot set them.
    /// </summary>
    CauseTooltipTunables Tunables { get; }

    /// <param name="openTarget">
    /// The stable id under the pointer, or null for a cause no handler answers: a closed
    /// value gets no affordance, never a label naming no destination.
    /// </param>
    void ShowCause(CauseReport report, Control anchor, CauseOpenTarget? openTarget = null);

    /// <summary>
    /// This closes what ShowCause opened. Visible then reads false.
    /// </summary>
    void Hide();

    bool Visible { get; }
}
