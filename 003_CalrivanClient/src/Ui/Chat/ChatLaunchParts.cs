/*
 * At module load, registers a factory that builds a ChatPart under "ui.chat" in the launch-part
 * catalogue.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Chat;

internal static class ChatLaunchParts
{
    /// <summary>The live client's composition.</summary>
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("ui.chat", () => new ChatPart());
}
