using System.Runtime.CompilerServices;
using Calrivan.Client.DevPanel;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Settings.KeyInput;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Godot;

namespace Calrivan.Client.DevPanel;

internal static class DevPanelLaunchParts
{
    /// <summary>
    /// Runs when the assembly loads, so "dev-panel" is in the catalog without any caller naming
    /// this type.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register(
        "dev-panel",
        () => new DeveloperPanelPart());
}

/// <summary>
/// Mounts the developer panel on the game's screen root (order 950).
/// </summary>
public sealed class DeveloperPanelPart : ILaunchPart
{
    public string Id => "dev-panel.panel";
    public int Order => 950;

    /// <summary>The open panel, or null if none was built.</summary>
    public DeveloperPanel? Panel { get; private set; }

    private HotkeyDispatcher? _hotkeys;

    public void Attach(ClientContext context)
    {
        // Outside played sessions nothing is built and Panel stays null.
        if (!context.Played)
        {
            return;
        }

        var panelContext = new DevPanelContext().With(context);
        // A failing tab factory is reported to Godot's error output through this callback.
        Panel = new DeveloperPanel(
            panelContext,
            DevPanelTabs.All(failure => GD.PushError($"dev panel: tab factory failed: {failure}")),
            "user://dev-panel");
        context.ScreenRoot.AddChild(Panel);
        // The debug-window key (interfaceDebug) opens the panel where the build allows cheats.
        _hotkeys = context.Service<IHotkeyDispatcher>() as HotkeyDispatcher;
        if (_hotkeys is not null)
        {
            _hotkeys.OpenCheats = Panel.Toggle;
        }
    }

    public void Detach()
    {
        if (_hotkeys is not null)
        {
            _hotkeys.OpenCheats = null;
        }
        _hotkeys = null;
        LaunchNodes.Free(Panel);
    }
}
