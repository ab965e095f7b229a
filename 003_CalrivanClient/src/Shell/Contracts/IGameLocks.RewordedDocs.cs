namespace Calrivan.Client.Shell.Contracts;

/// <summary>
/// The two counters every game-wide lock increments, built once, so they exist before anything subscribes.
/// </summary>
public interface IGameLocks
{
    /// <summary>
    /// Held while any pusher has not yet popped; see ILockCounter for the pairing.
    /// </summary>
    public ILockCounter GameInput { get; }

    /// <summary>Yields the chase camera's manual orbit to a screen that has taken the cursor.</summary>
    public ILockCounter CameraControl { get; }
}
