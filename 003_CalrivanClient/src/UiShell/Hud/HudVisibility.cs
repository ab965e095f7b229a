using System;
using System.Collections.Generic;
using Calrivan.Client.Capture;

namespace Calrivan.Client.UiShell.Hud;

/// <summary>Whether the in-game UI should be hidden, so a capture frame shows the world.</summary>
public static class HudVisibility
{
    /// <summary>
    /// Normal play always shows the HUD. During a capture it shows unless the bookmark
    /// asked for a bare frame: <c>hide_ui: false</c> keeps the HUD.
    /// </summary>
    public static bool ShowsHud(bool capture, bool bookmarkHidesUi) =>
        !capture || !bookmarkHidesUi;

    /// <summary>
    /// Whether the bookmark the launch asks for has <c>hide_ui</c> set. No bookmark, or one
    /// that does not say, hides the UI.
    /// </summary>
    public static bool BookmarkHidesUi(IEnumerable<string> userArgs)
    {
        // Only the first --bookmark= argument counts, and later ones are ignored.
        foreach (string arg in userArgs)
        {
            if (!arg.StartsWith("--bookmark=", StringComparison.Ordinal))
                continue;
            string name = arg["--bookmark=".Length..];
            // A bookmark that fails to load, or leaves HideUi unset, hides the UI.
            return Bookmark.Load(name)?.HideUi ?? true;
        }
        return true;
    }
}
