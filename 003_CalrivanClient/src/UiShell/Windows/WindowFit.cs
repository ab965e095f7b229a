/*
 * Returns a copy of window settings flagged as sized to its content, with resizing disabled on
 * every axis.
 */
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Windows;

public static class WindowFit {
    /// <summary>
    /// The with expression builds a new value and leaves the passed settings unchanged.
    /// </summary>
    public static WindowSettings ContentSized(WindowSettings settings) =>
        settings with {
            ContentSized = true,
            Resizable = WindowResizeAxes.None
        };
}
