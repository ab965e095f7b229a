using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Net;

// Registered into the core's catalog when THIS module loads - Core discovers the modules that are
// really there and launches them in order.
// Attach order is 100->500: the host first (it owns the door), THEN its presenters.
internal static class NetLaunchParts
{
    /// <summary>
    /// Runs when the assembly loads, so the catalog holds these parts without anything naming this
    /// class. Attach order comes from each part's Order, not from this order.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("net", () => new NetSessionPart());
        LaunchPartCatalog.Register("net", () => new NetWorldViewPart());
        LaunchPartCatalog.Register("net", () => new NetCameraPart());
    }
}
