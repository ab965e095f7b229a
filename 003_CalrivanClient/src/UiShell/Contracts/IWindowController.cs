using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// The open window frames, their order, and the verbs that spawn, raise and close them.
/// </summary>
public interface IWindowController
{
    /// <summary>Document order, so the last element is the topmost.</summary>
    public IReadOnlyList<IWindowFrame> Open { get; }

    /// <summary>
    /// The last element of Open; null when nothing is open.
    /// </summary>
    public IWindowFrame? Foremost { get; }

    /// <summary>
    /// True while a modal frame is among the open ones.
    /// </summary>
    public bool ModalOpen { get; }

    /// <summary>A second spawn with the same tag brings the existing frame to front.</summary>
    public IWindowFrame? Spawn(PackedScene contentTemplate, object? uniqueTag = null);

    /// <summary>Null when nothing open carries <paramref name="tag"/>.</summary>
    public IWindowFrame? Find(object? tag);

    /// <summary>
    /// Moves the frame to the end of Open, which makes it Foremost.
    /// </summary>
    public void BringToFront(IWindowFrame frame);

    /// <summary>
    /// Closes the front frame as if its close button were pressed.
    /// </summary>
    public bool CloseForemost();

    public void CloseAll();

    public void ResolveAll();

    public event Action<IWindowFrame>? Opened;

    /// <summary>
    /// The frame's own Closing event fires before this one.
    /// </summary>
    public event Action<IWindowFrame>? Closed;

    /// <summary>
    /// Fires whenever a different frame becomes the last in Open.
    /// </summary>
    public event Action<IWindowFrame>? ForemostChanged;
}

/// <summary>One open window: its content, title bar and geometry.</summary>
public interface IWindowFrame
{
    /// <summary>
    /// The hosted content; its WindowName is the key the saved record is kept under.
    /// </summary>
    public IWindowContent Content { get; }

    /// <summary>The spawn tag.</summary>
    public object? Tag { get; }

    /// <summary>
    /// Settable on the frame, so a title can change after spawn.
    /// </summary>
    public string Title { get; set; }

    public string Subtitle { get; set; }

    public bool Pinned { get; set; }

    public bool Minimized { get; }

    public bool IsOpen { get; }

    public Rect2 Rect { get; }

    /// <summary>
    /// left picks which end of the title bar the button goes on.
    /// </summary>
    public void AddTitleBarButton(Control button, bool left);

    public void Highlight();

    /// <summary>The verb the title-bar close button runs; fires <see cref="Closing"/> first.</summary>
    public void Close();

    /// <summary>
    /// Call when the content's size changes, e.g. on IUiScale.Changed.
    /// </summary>
    public void RefreshMinimumSize();

    /// <summary>
    /// Raised by Close before the window goes away.
    /// </summary>
    public event Action? Closing;
}
