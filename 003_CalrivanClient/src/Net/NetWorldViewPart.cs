using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.World;
using Calrivan.ClientCore;
using Calrivan.World.Ports;
using Godot;

namespace Calrivan.Client.Net;

// One shared view node for the simulated session, added under the screen's World.
public sealed class NetWorldViewPart : ILaunchPart
{
    public string Id => "net.world-view";
    public int Order => 300;
    public NetWorldView View { get; private set; } = null!;

    public void Attach(ClientContext context)
    {
        // Needs the host that net.session (order 100) provided; otherwise View stays null.
        if (!context.Played || context.Service<NetSimHost>() is not { } host) return;

        View = new NetWorldView(host, context.Settings,
            () => context.Service<ILocalizer>());

        // The crowd detail cap, when the launch sets one.
        if (context.Launch.Values.TryGetValue("crowd-full", out var crowdFull)
            && int.TryParse(crowdFull, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var fullHeadroom))
            View.CrowdFullDetail = fullHeadroom;

        // The world's ground probes, when the scene provides them.
        if (CozyScene.Of(context.World) is { } scene)
        {
            // GroundHeight changes only when the scene reports one, while Water is always taken
            // from the scene.
            if (scene.GroundHeight() is { } ground) View.GroundHeight = ground;
            View.Water = scene.Water();
        }

        context.World.AddChild(View);
        context.Provide(View);

        // The world view makes the cursor readable, so only now can the mouse be wired as an aim
        // source the controls source polls.
        context.Service<NetSessionPart>()?.SetMouseAim(View.MouseAimMm);
    }

    public void Detach() => LaunchNodes.Free(View);
}
