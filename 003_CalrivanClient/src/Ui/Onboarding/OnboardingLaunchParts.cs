using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Onboarding;

/// <summary>Catalogues the onboarding part by name so the shell reaches it without a reference.</summary>
internal static class OnboardingLaunchParts
{
    /// <summary>
    /// Runs once when the module is initialised, so no caller has to register it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() =>
        LaunchPartCatalog.Register("ui.onboarding", () => new OnboardingPart());
}
