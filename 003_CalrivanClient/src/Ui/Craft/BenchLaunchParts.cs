/*
 * Registers a BenchPart factory under "ui.bench" in the launch-part catalog when the module loads.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Craft;

internal static class BenchLaunchParts
{
    [ModuleInitializer]
    internal static void Register() =>
        LaunchPartCatalog.Register("ui.bench",
            static () => new BenchPart());
}
