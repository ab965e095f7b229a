/*
 * At module load, registers a factory under "ui-shell" that creates a fresh WindowsPart per call.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.UiShell;

internal static class UiShellLaunchParts
{
    [ModuleInitializer]
    internal static void Register() =>
        LaunchPartCatalog.Register("ui-shell", () => new WindowsPart());
}
