using System.Collections.Generic;
using Godot;
using Obririx.Sim.Kernel;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.World.Ports;

namespace Calrivan.Client.Village;

/// <summary>The cow herds in the village's meadow.</summary>
public sealed class HerdsPart : ILaunchPart
{
    public string Id => "village.herds";

    /// <summary>After the scene (pets it feeds) and the flock.</summary>
    public int Order => 285;

    /// <summary>The live view, once attached — a test reaches in through this.</summary>
    public HerdView View { get; private set; }

    public void Attach(ClientContext context)
    {
        // Without a village view or a herd plan nothing is added, and View stays null.
        if (context.Service<VillageLifeView>() is not { } village || Plan() is not { } plan) return;

        ActorKit kit = ActorKit.Load();
        // Without the actor kit there are no cows to build, so the part adds nothing.
        if (!kit.Available) return;

        HerdView view = new HerdView(plan, kit, context.Service<NetSimHost>(), village.NowMs)
        {
            GroundHeight = village.GroundHeight,
            // Lazily: the seated world may be spawned after the village view
            Players = () => context.Service<NetWorldView>()
        };
        View = view;
        context.World.AddChild(View);
        context.Provide(View);
    }

    public void Detach() => LaunchNodes.Free(View);

    /// <summary>The server's herd list, for the player's realm — null until it arrives.</summary>
    public static HerdPlan Plan()
    {
        DefDb herds = ServerPacks.Load("herds");
        if (herds is null) return null;
        List<HerdDef> defs = [.. herds.All<HerdDef>("herds")];
        defs.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));     // the one ordering both sides agree on
        // An empty herd list counts as no plan, so Attach adds nothing.
        return defs.Count > 0 ? new HerdPlan(defs) : null;
    }
}
