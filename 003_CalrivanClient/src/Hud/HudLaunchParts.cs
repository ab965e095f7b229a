using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Hud;

/// <summary>
/// The HUD layer of the launch sequence: once the session has spawned, the
/// scene-attached controls come up on the screen layer above the world view.
/// </summary>
internal static class HudLaunchParts
{
    /// <summary>
    /// Runs when the assembly loads, so the parts are catalogued without any explicit call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("hud", () => new PlayerHudPart(), () => new PlaceNameCardPart());
    }
}

/// <summary>
/// The player's status bars and totem column. Slots are bound to the
/// session's local player-character entity, so the controls display replicated
/// component state as data without owning player state.
/// </summary>
public sealed class PlayerHudPart : ILaunchPart
{
    public string Id => "hud.player";

    public int Order => 900;

    /// <summary>The attached HUD instance, for scene parts pushed above it.</summary>
    public PlayerHud Hud { get; private set; }

    public void Attach(ClientContext context)
    {
        // Only played sessions with a net host get a HUD; otherwise Hud stays null.
        if (!context.Played || context.Service<INetSimHost>() is not { } host)
        {
            return;
        }

        var keys = context.Keys;
        var text = context.Service<Localization.Contracts.ILocalizer>();
        // The label and the keys are read through delegates, so each call sees the current values.
        Hud = new PlayerHud(host, () => Calrivan.Client.Instance.InstanceHudHolder.InteractLabel(keys),
            text == null ? null : key => text.Get(key),
            () => keys);
        context.ScreenRoot.AddChild(Hud);
        // Provided so parts attached later can find this instance.
        context.Provide(Hud);
    }

    public void Detach() => LaunchNodes.Free(Hud);
}
