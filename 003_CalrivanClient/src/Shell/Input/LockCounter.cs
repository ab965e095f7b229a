using Calrivan.Client.Shell.Contracts;

namespace Calrivan.Client.Shell.Input;

/// <summary>
/// One reserved game-wide hold counter.
/// </summary>
public sealed class LockCounter : ILockCounter
{
    /// <inheritdoc />
    public int Count { get; private set; }

    /// <inheritdoc />
    public bool IsLocked => Count > 0;

    /// <inheritdoc />
    public void Push() => Count = checked(Count + 1);

    /// <inheritdoc />
    public void Pop()
    {
        // An unmatched Pop leaves the count at zero rather than going negative, so one later Push
        // still locks.
        if (Count > 0)
        {
            Count--;
        }
    }
}
