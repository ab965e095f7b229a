/*
 * Registers seven instance-session parts with the launch part catalog, each under a string id
 * paired with a lambda that builds a fresh part instance, so the catalog can create parts by id.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Instance;

/// <summary>
/// Self-registration of every instance-session part (LK-8355) in the launch
/// part catalog, keyed by id.
/// </summary>
internal static class InstanceLaunchParts
{
    /// <summary>
    /// The module initializer runs this once when the module loads, before its code is used, so
    /// these entries exist without an explicit call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register(
            "instance",
            () => new InstanceLoaderPart());
        LaunchPartCatalog.Register(
            "instance.prompts",
            () => new InteractionArbiterPart());
        LaunchPartCatalog.Register(
            "instance.revive",
            () => new RevivePart());
        LaunchPartCatalog.Register(
            "instance.leave",
            () => new LeavePart());
        LaunchPartCatalog.Register(
            "instance.interact",
            () => new InteractPart());
        LaunchPartCatalog.Register(
            "instance.chest",
            () => new ChestPart());
        LaunchPartCatalog.Register(
            "instance.player_menu",
            () => new PlayerMenuPart());
    }
}
