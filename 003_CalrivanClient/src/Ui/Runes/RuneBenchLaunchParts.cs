/*
 * Registers a factory for the Rune Bench part under the id "ui.runes" when the module loads,
 * before any other code in it runs.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Runes;

internal static class RuneBenchLaunchParts
{
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("ui.runes", () => new RuneBenchPart());
}
