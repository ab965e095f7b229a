/*
 * Adds the fishing part to the launch part catalog under "ui.fish" as the assembly loads.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Craft;

/// <summary>The fishing part's registration.</summary>
internal static class FishLaunchParts
{
    /// <summary>
    /// The factory builds a new FishingPart on each call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("ui.fish", () => new FishingPart());
}
