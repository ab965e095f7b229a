/*
 * At module load, registers a factory under "ui.admin" that creates a fresh AdminPart per call.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Admin;

internal static class AdminLaunchParts
{
    [ModuleInitializer]
    internal static void Register() =>
        LaunchPartCatalog.Register("ui.admin", () => new AdminPart());
}
