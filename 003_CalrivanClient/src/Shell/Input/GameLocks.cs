using Calrivan.Client.Shell.Contracts;

namespace Calrivan.Client.Shell.Input;

/// <summary>
/// All reserved lock counters for the active experience.
/// </summary>
public sealed class GameLocks : IGameLocks
{
    /// <inheritdoc />
    public ILockCounter GameInput { get; } = new LockCounter();

    /// <inheritdoc />
    public ILockCounter CameraControl { get; } = new LockCounter();
}
