using System;
using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// One shared tooltip per client window, never parented to a specific widget.
/// </summary>
public interface ITooltipController
{
    /// <summary>
    /// There is only one tooltip, so each Show replaces what is showing; instant defaults to false.
    /// </summary>
    public void ShowText(string text, TooltipStyle style = TooltipStyle.Default, bool instant = false);

    /// <summary>The factory's nodes are parented into the shared panel.</summary>
    public void ShowRich(Func<Control> factory, bool instant = false);

    public void Hide();

    public bool Visible { get; }
}
