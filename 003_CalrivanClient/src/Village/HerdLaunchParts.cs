using System;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Village;

/// <summary>
/// Registers the village's herd launch part with the launch-part catalog when the module loads.
/// </summary>
internal static class HerdLaunchParts
{
    /// <summary>
    /// This runs once as the assembly loads, so the part is listed before any launch looks it up.
    /// The factory builds a fresh HerdsPart each time.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("village.herds", new Func<ILaunchPart>[]
            {
                () => new HerdsPart()
            });
    }
}
