using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Village;

/// <summary>Registers the village's kiln part with the launch part catalog.</summary>
internal static class KilnLaunchParts
{
    /// <summary>
    /// Runs at module load, so the kiln part is in the catalog before any launch looks it up.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("village.kilns", new System.Func<Shell.Contracts.ILaunchPart>[] { () => new KilnsPart() });
    }
}
