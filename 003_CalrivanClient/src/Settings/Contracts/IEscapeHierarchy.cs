using System;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>What a cancel press does: the last pushed handler, or the fallback when none is pushed.</summary>
public interface IEscapeHierarchy
{
    public void Push(Action handler);

    /// <summary>
    /// Pass the delegate that was pushed; a newly created lambda is a different delegate.
    /// </summary>
    public void Remove(Action handler);

    public Action Fallback { get; set; }

    public void HandleCancel();
}
