/*
 * Adds a factory that builds a new LookPickerPart to LaunchPartCatalog under "look" when the
 * module initializes, without any explicit call.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Look;

internal static class LookLaunchParts
{
    /// <summary>Joins the "look" group.</summary>
    [ModuleInitializer]
    internal static void Register()
        => LaunchPartCatalog.Register("look", () => new LookPickerPart());
}
