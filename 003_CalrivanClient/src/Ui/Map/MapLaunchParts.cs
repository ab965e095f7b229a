/*
 * Registers the minimap as the launch part "ui.minimap" when this assembly's module initializes.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Map;

internal static class MapLaunchParts
{
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("ui.minimap", () => new MinimapPart());
    }
}
