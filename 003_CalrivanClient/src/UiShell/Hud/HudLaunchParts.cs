using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;
using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Capture;

namespace Calrivan.Client.UiShell.Hud;

/// <summary>Registers the HUD's launch parts with the client shell.</summary>
internal static class HudLaunchParts
{
    /// <summary>
    /// This runs once when the module loads, so the part is registered without any explicit call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("ui-shell/Hud",
        () => new UiScalePart());
}
