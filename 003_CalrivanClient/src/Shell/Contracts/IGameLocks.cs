namespace Calrivan.Client.Shell.Contracts;

/// <summary>
/// All reserved lock counters for the active experience.
/// </summary>
public interface IGameLocks
{
    /// <summary>
    /// Held while game controls must not be polled.
    /// </summary>
    public ILockCounter GameInput { get; }

    /// <summary>
    /// Held while the camera must not be steered.
    /// </summary>
    public ILockCounter CameraControl { get; }
}
