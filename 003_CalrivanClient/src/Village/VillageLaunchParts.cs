using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Village;

/// <summary>Registers the village's launch part with the launch part catalog.</summary>
internal static class VillageLaunchParts
{
    /// <summary>
    /// Runs at module load, so the village part is in the catalog before any launch looks it up.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("village", new System.Func<Shell.Contracts.ILaunchPart>[] { () => new VillageLifePart() });
    }
}
