/*
 * Adds the gathering part to the launch part catalog under "ui.gather" as the assembly loads.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Craft;

/// <summary>The gathering part's registration.</summary>
internal static class CraftLaunchParts
{
    /// <summary>
    /// Runs once when the module loads, with no explicit caller needed.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("ui.gather", () => new GatherPart());
}
