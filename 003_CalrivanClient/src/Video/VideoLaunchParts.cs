/*
 * Adds the video part to the launch catalog under "video" when the module loads.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Video;

internal static class VideoLaunchParts
{
    [ModuleInitializer]
    internal static void Register()
    {
        // The catalog gets a factory, so each call builds a fresh VideoPart.
        LaunchPartCatalog.Register(
            "video",
            () => new VideoPart());
    }
}
