/*
 * Adds a GameAudioPart factory to LaunchPartCatalog under the key "audio", run by the runtime when
 * this assembly's module is initialized.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Audio;

internal static class AudioLaunchParts
{
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("audio", () => new GameAudioPart());
    }
}
