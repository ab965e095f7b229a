using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>Named widgets that can be found and highlighted by tag.</summary>
public interface IUiTags
{
    /// <summary>
    /// One tag names one widget; Highlight finds the widget by that tag.
    /// </summary>
    public void Register(string tag, Control widget);

    public void Unregister(string tag);

    public void Highlight(string tag, bool on);
}
