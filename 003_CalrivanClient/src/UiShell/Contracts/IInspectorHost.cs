using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>The inspector: the current entry, the history behind it, and the one pinned entry.</summary>
public interface IInspectorHost
{
    public IWindowContent? Current { get; }

    /// <summary>
    /// Only one entry can be pinned at a time.
    /// </summary>
    public IWindowContent? Pinned { get; }

    public IReadOnlyList<InspectorHistoryEntry> History { get; }

    /// <summary>Captions of the entries behind <see cref="Current"/>, oldest first.</summary>
    public IReadOnlyList<string> Breadcrumb { get; }

    /// <summary>
    /// Check CanGoBack and CanPin before offering Back and Pin.
    /// </summary>
    public bool CanGoBack { get; }

    /// <summary>
    /// Pin returns a bool as well, so a call made when pinning is not allowed can report that it
    /// failed.
    /// </summary>
    public bool CanPin { get; }

    /// <summary>The live width — 0 while hidden.</summary>
    public float InspectorWidth { get; }

    /// <summary>
    /// How the pinned entry is shown; FloatingAllowed says whether the floating form is permitted.
    /// </summary>
    public InspectorPinnedPresentation PinnedPresentation { get; }

    public bool FloatingAllowed { get; }

    /// <param name="worldPoint">The world position the entry belongs to, if any.</param>
    public void Open(IWindowContent content, InspectorOrigin origin, Vector3? worldPoint = null);

    /// <summary>Pops one level.</summary>
    public bool Back();

    public void Close();

    /// <summary>
    /// Takes the current entry into the one pinned place.
    /// </summary>
    public bool Pin();

    public void Unpin();

    /// <summary>
    /// ClosePinned is separate from Unpin, so either can be called on its own.
    /// </summary>
    public void ClosePinned();

    /// <summary>Fired when the subject of a showing inspector is gone, with the reason.</summary>
    public event Action<InspectorSelectionCovered>? SelectionCovered;
}
