/*
 * Adds the feedback layer (toasts, tooltips and tags) to the client and registers its services.
 * Attach builds one clock and one FeedbackServices bundle, then shares them with a FeedbackLayer
 * under the screen root and a world-space node under the world. Once the nodes exist, Provide
 * registers the layer's parts as context services. Detach frees both nodes and disposes the
 * localizer.
 */
using Godot;
using Calrivan.Client.Localization.Core;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Hud;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// Built-in plugin surface for contextual UI: toasts, world tooltips, and global tags.
/// It owns presentation nodes, while service contracts remain public and constructor-injectable.
/// </summary>
public sealed class FeedbackPart : ILaunchPart
{
    private readonly Localizer _localizer = new();

    private FeedbackLayer? _layer;

    private Node3D? _worldSpace;

    public string Id => "ui.feedback";

    public int Order => 910;

    public FeedbackLayer? Layer => _layer;

    public void Attach(ClientContext context)
    {
        // When this check fails, Attach returns before creating anything, so Layer stays null and
        // none of the feedback services are registered.
        if (!HudVisibility.ShowsHud(
                !context.Played,
                HudVisibility.BookmarkHidesUi(OS.GetCmdlineUserArgs()))) return;

        FeedbackClock clock = new();
        // The time source is a lambda over the clock, so services and the layer read the same
        // FeedbackClock instance.
        FeedbackServices services = new(
            context.Settings,
            _localizer,
            context.Keys,
            context.Service<Calrivan.Client.Settings.Contracts.IActiveInput>(),
            context.Service<UiScaleService>(),
            () => clock.Now);

        _worldSpace = new Node3D { Name = "FeedbackWorldSpace" };
        context.World.AddChild(_worldSpace);
        // The camera lambda runs at each use, taking the viewport's current 3D camera and falling
        // back to context.Camera when there is no viewport or camera.
        _layer = new FeedbackLayer(
            services,
            () => context.World.GetViewport()?.GetCamera3D() ?? context.Camera,
            _worldSpace,
            clock);
        context.ScreenRoot.AddChild(_layer);
        try
        {
            // Provide runs only after both nodes are added, so a failed registration can be undone
            // by Detach before the exception is rethrown.
            Provide(context);
        }
        catch
        {
            Detach();
            throw;
        }
    }

    public void Detach()
    {
        LaunchNodes.Free(_layer);
        LaunchNodes.Free(_worldSpace);
        _localizer.Dispose();
    }

    private void Provide(ClientContext context)
    {
        // _layer is assigned in Attach before Provide is called, which the null-forgiving operator
        // relies on.
        FeedbackLayer layer = _layer!;
        context.Provide<ISystemNotifications>(layer.System);
        context.Provide<ITooltipController>(layer.Tooltip);
        context.Provide<IWorldTooltipController>(layer.World);
        context.Provide<IUiTags>(layer.Tags);
        context.Provide<IOverlayLayers>(layer);
        context.Provide(layer.StatusColours);
    }
}
