using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// Registers <see cref="FeedbackPart"/> with the launch part catalog under "ui-shell/Feedback" when the module loads.
/// </summary>
internal static class FeedbackLaunchParts
{
    /// <summary>
    /// Runs once, before any other code in this assembly, so registration needs no explicit call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register(
            "ui-shell/Feedback",
            () => new FeedbackPart());
    }
}
