using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.World.Lift;

/// <summary>Registers the well lift part when the module loads.</summary>
internal static class WellLiftLaunchParts
{
    /// <summary>
    /// Runs when the assembly loads, so the part is in the catalog before any launch asks for it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("world.well-lift", () => new WellLiftPart());
}

/// <summary>
/// Puts a lift on the well the scene's "lift" block names: a view added under the world, and a
/// ground height that follows the deck where the lift stands.
/// </summary>
public sealed class WellLiftPart : ILaunchPart
{
    public string Id => "world.well-lift";
    public int Order => 305;

    /// <summary>The lift's view — null until attached, and where the scene has no lift.</summary>
    public WellLiftView View { get; private set; }

    public void Attach(ClientContext context)
    {
        // Outside played sessions, or without a net world view, scene script or lift block,
        // nothing attaches and View stays null.
        if (!context.Played || context.Service<NetWorldView>() is not { } view ||
            CozyScene.Of(context.World) is not { } script ||
            script.LayerNumbers("lift") is not { } block)
            return;
        if (WellLiftModel.From(block) is not { } model)
            return;
        // The previous ground function is captured first; a lambda reading view.GroundHeight
        // itself would call itself endlessly.
        var ground = view.GroundHeight;
        view.GroundHeight = (x, z) => model.Height(x, z, ground(x, z));
        View = new WellLiftView(model, view, context.World);
        context.World.AddChild(View);
        context.Provide(View);
    }

    public void Detach() => LaunchNodes.Free(View);
}
