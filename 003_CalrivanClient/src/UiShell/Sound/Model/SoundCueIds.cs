using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Sound.Model;

/// <summary>
/// The platform's UI cues (ADR 0043) — the stable ids shell features request;
/// the taxonomy (configuration, not in game code) gives each a bus, a stream
/// set, and its playback rules.
/// </summary>
public static class SoundCueIds
{
    /// <summary>A clickable element is activated (a button press).</summary>
    public const string UiClick = "ui_click";

    /// <summary>The shell opens — the window rises (the panel's open edge).</summary>
    public const string UiOpen = "ui_open";

    /// <summary>Everything closes — zero tabs, the window sinks (the panel's close edge).</summary>
    public const string UiClose = "ui_close";

    /// <summary>The selected tab moves — the wheel turns.</summary>
    public const string UiTab = "ui_tab";

    /// <summary>Every platform cue id, in declaration order.</summary>
    public static readonly IReadOnlyList<string> All = [UiClick, UiOpen, UiClose, UiTab];
}
