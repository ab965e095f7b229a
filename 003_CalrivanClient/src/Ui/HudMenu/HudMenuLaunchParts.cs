/*
 * Registers a factory for HudMenuPart under "ui.hudmenu" with the launch catalog when the module
 * loads.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.HudMenu;

internal static class HudMenuLaunchParts
{
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register(
        "ui.hudmenu",
        [() => new HudMenuPart()]);
}
