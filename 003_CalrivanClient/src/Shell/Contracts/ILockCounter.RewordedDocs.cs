namespace Calrivan.Client.Shell.Contracts;

/// <summary>
/// A lock that is held while its count is above zero. Every <c>Push</c> is paired with a <c>Pop</c>.
/// </summary>
public interface ILockCounter
{
    /// <summary>The count's current value.</summary>
    public int Count { get; }

    /// <summary>Equivalent to <c>Count &gt; 0</c>; exists so callers never write that comparison.</summary>
    public bool IsLocked { get; }

    /// <summary>
    /// Push and Pop must balance; one missed Pop leaves the lock held for good.
    /// </summary>
    public void Push();

    public void Pop();
}
