using System;
using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>Modal and anchored dialogs; answers go to a callback.</summary>
public interface IDialogs
{
    /// <summary>Modal. Cancel and click-away resolve to onNo.</summary>
    public void Confirm(string title, string text, Action onYes, Action? onNo = null);

    /// <summary>A recoverable failure. <paramref name="details"/> is null when there is nothing internal to report.</summary>
    public void Error(string title, string text, string? details = null);

    /// <summary><b>Modal.</b> Asks for a name of at most <paramref name="maxLength"/> characters.</summary>
    public void Rename(string title, string current, int maxLength, Action<string> onRenamed);

    /// <summary>
    /// Anchored above <paramref name="anchor"/>, which must be on screen. Not modal.
    /// </summary>
    public void ConfirmBubble(Control anchor, string text, Action onYes);

    /// <summary>
    /// Anchored like <see cref="ConfirmBubble"/>, one button, and <b>not modal</b>.
    /// </summary>
    public void MessageBubble(Control anchor, string text);
}
