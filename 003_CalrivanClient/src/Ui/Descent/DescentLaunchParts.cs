using Calrivan.Client.Shell.Contracts;
using System.Runtime.CompilerServices;

namespace Calrivan.Client.Ui.Descent;

/// <summary>Launch parts contributed by the descent feature package.</summary>
internal static class DescentLaunchParts
{
    /// <summary>
    /// Runs when the module loads, so registration needs no caller.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => Calrivan.Client.Shell.Runtime.LaunchPartCatalog.Register(
        "ui.descent",
        () => new RunScreensPart());
}
