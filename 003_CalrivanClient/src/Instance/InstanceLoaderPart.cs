using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;

namespace Calrivan.Client.Instance;

/// <summary>
/// The instance loader as a runner part (LK-8352): loads the instance zones,
/// points the sim host's zone lookups at them, wraps the launch's world in an
/// open-world scene and attaches the loader node to the screen root.
/// </summary>
public sealed class InstanceLoaderPart : ILaunchPart
{
    public string Id => "instance.loader";
    public int Order => 290;

    public InstanceLoader Loader { get; private set; }

    public void Attach(ClientContext context)
    {
        // Nothing is loaded or provided otherwise; Loader stays null and Detach then receives
        // null.
        if (!context.Played || context.Service<NetSimHost>() is not { } host)
            return;
        var zones = InstanceZones.Load();
        context.Provide(zones);
        // The with-expression keeps the rest of the host config and only redirects its zone
        // lookups to the loaded zones.
        host.Config = host.Config with
        {
            ZoneFor = zones.ZoneFor,
            RunZoneFor = zones.RunZoneFor,
        };
        // The scene wraps the world this launch built.
        var world = new OpenWorldScene(context.World);
        context.Provide(world);
        Loader = new InstanceLoader(
            host,
            zones,
            world,
            context.Locks,
            context.Settings,
            menus: () => context.Service<MenuStrings>(),
            worldView: () => context.Service<NetWorldView>()
        );
        // The loader is a tree node.
        context.ScreenRoot.AddChild(Loader);
        context.Provide(Loader);
    }

    public void Detach() => LaunchNodes.Free(Loader);
}
