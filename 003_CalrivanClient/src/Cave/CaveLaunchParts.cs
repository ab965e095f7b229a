using System;
using System.Runtime.CompilerServices;
using Calrivan.Client.Instance;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.World;
using Calrivan.Protocol;

namespace Calrivan.Client.Cave;

/// <summary>Registers this feature's launch stages for the LaunchRoot <c>_CompositionRoot</c> to merge.</summary>
internal static class CaveLaunchParts
{
    /// <summary>
    /// This runs when the assembly loads, so both entries are in the catalog before the composition
    /// root merges it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        // Factories, not instances: each launch gets a fresh part.
        LaunchPartCatalog.Register("cave", new Func<ILaunchPart>[] { () => new CaveViewPart() });
        LaunchPartCatalog.Register("cave.door", new Func<ILaunchPart>[] { () => new CaveDoorPart() });
    }
}

/// <summary>The cave view: the black that yawns open and — the point of it all — the world becoming a
/// cave's. It needs the host, the zone and the open world scene, and its own relative order is the whole of
/// what it is for: the fade-down arrives, then the world, so the staging never shows a cave's floor in the open.</summary>
public sealed class CaveViewPart : ILaunchPart
{
    public string Id => "cave.view";

    /// <summary>After the scene and the name tables it reads, next to what it draws over (the claims press and
    /// the title reveal).</summary>
    public int Order => 295;

    /// <summary>The live cave view once attached, for later stages and tools that read it back.</summary>
    public CaveView View { get; private set; } = null!;

    public void Attach(ClientContext context)
    {
        // The view only exists in a played session.
        if (!context.Played) return;
        var host = context.Service<NetSimHost>();
        var zone = context.Service<ZoneFile>();
        // With no host, no zone or a zone without caves, no view is made and View stays null.
        if (host is null || zone is null || zone.CaveFiles.Count == 0) return;
        var openWorld = context.Service<OpenWorldScene>();
        if (openWorld is null) return;

        // The world view is looked up at every swap rather than now, so one provided after this
        // stage is still found.
        View = new CaveView(host, zone, openWorld, () => context.Service<NetWorldView>()!);
        context.ScreenRoot.AddChild(View);
        // Provided so later stages and tools can fetch the same view.
        context.Provide(View);
    }

    public void Detach() => LaunchNodes.Free(View);
}
