namespace Calrivan.Client.UiShell.Contracts;

/// <summary>Child windows have no parent to walk to, so they cannot
/// discover the shell; the shell wires each opened window to itself through this.</summary>
public interface IUiCueSeam
{
    /// <summary>
    /// Set by the shell on each window it opens.
    /// </summary>
    IUiCueSink Cues { get; set; }
}
