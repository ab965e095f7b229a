namespace Calrivan.Client.Shell.Contracts;

/// <summary>
/// One reserved, nesting game-wide hold counter.
/// </summary>
/// <remarks>
/// Any positive <see cref="Count"/> holds. Whether the counter holds at all is what
/// <see cref="IsLocked"/> is for.
/// </remarks>
public interface ILockCounter
{
    /// <summary>
    /// How many holders currently hold the counter.
    /// </summary>
    public int Count { get; }

    /// <summary>
    /// Whether anything holds the counter, that is, <see cref="Count"/> is positive.
    /// </summary>
    public bool IsLocked { get; }

    /// <summary>
    /// A holder takes hold.
    /// </summary>
    public void Push();

    /// <summary>
    /// A holder lets it go.
    /// </summary>
    public void Pop();
}
