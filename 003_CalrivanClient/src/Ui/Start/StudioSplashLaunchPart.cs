using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Start;

/// Registers the studio splash with the launch-part catalog.
internal static class StudioSplashLaunchPart
{
    /// <summary>
    /// Runs when the assembly loads, so the splash is registered without an explicit call.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() =>
        LaunchPartCatalog.Register("ui.studio", [static () => new StudioSplashPart()]);
}
