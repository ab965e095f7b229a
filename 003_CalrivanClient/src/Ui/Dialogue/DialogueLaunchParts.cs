using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Dialogue;

// Launch-part registration for the dialogue UI, driven by a module initializer.
internal static class DialogueLaunchParts
{
    /// <summary>
    /// Runs once when the module loads, with no explicit call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register(
            "ui.dialogue",
            () => new DialoguePart());
    }
}
