using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>What a window frame hosts, and the frame's calls into it.</summary>
public interface IWindowContent
{
    public Control Root { get; }

    public WindowSettings Settings { get; }

    public string Title { get; }

    /// <summary>The name the window's saved record is kept under.</summary>
    public string WindowName { get; }

    /// <summary>
    /// Hands the content the frame that hosts it, for calls back into the frame.
    /// </summary>
    public void OnAttached(IWindowFrame frame);

    public void OnShown();

    public void OnHidden();

    public void OnClosed();
}
