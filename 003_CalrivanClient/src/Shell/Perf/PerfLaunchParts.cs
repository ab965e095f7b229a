using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// Registers the perf overlay's launch part with the launch-part catalog.
/// </summary>
internal static class PerfLaunchParts
{
    /// <summary>
    /// This runs when the assembly loads, before ClientShell._Ready calls LaunchPartCatalog.Create.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register(
        "shell/Perf",
        () => new PerfOverlayPart());
}

/// <summary>
/// The player's performance meter, attached on the context's screen root; whether it starts
/// visible comes from the launch values and the command line. It follows the HUD's UI scale.
/// </summary>
public sealed class PerfOverlayPart : ILaunchPart
{
    Client.UiShell.Hud.UiScaleService? _scale;

    public string Id => "shell.perf-overlay";

    /// <summary>
    /// Order 900 places this part after every part with a lower Order, at whatever services they
    /// provided.
    /// </summary>
    public int Order => 900;  // perf-overlay attach slot

    /// <summary>The attached overlay, provided to the context.</summary>
    public PerfOverlay? Overlay { get; private set; }

    public void Attach(ClientContext context)
    {
        // The scale service may be absent. The overlay then still attaches but does not follow the
        // UI scale.
        var scale = context.Service<Client.UiShell.Hud.UiScaleService>();
        Overlay = new PerfOverlay(
            context.Service<IPerfWorldSource>(),
            PerfLaunch.StartsVisible(context.LaunchValues, OS.GetCmdlineUserArgs()));
        if (scale is not null)
            scale.Changed += Overlay.OnUiScaleChanged;
        // The instance is kept so Detach unsubscribes from the same service it subscribed to.
        _scale = scale;
        context.ScreenRoot.AddChild(Overlay);
        // If AddChild throws, the overlay is never provided and the runner records an attach
        // failure.
        context.Provide<PerfOverlay>(Overlay);
    }

    public void Detach()
    {
        // The handler is removed before the node is freed, so the service keeps no handler on a
        // freed overlay.
        if (_scale is not null && Overlay is not null)
            _scale.Changed -= Overlay.OnUiScaleChanged;
        // Free tolerates a null or already-freed Overlay.
        LaunchNodes.Free(Overlay);
    }
}
