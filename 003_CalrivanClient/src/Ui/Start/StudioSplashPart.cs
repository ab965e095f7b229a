using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Start;

/// The studio splash as a launch part, shown above the title screen.
public sealed class StudioSplashPart : ILaunchPart
{
    public string Id => "ui.studio";
    public int Order => 936; // On top of the title screen.

    public StudioSplash? Splash { get; private set; }

    public void Attach(ClientContext context)
    {
        // A headless display has nothing to show the splash on.
        if (!context.Played || DisplayServer.GetName() == "headless") return;
        // Shown under the same rule as the title screen.
        if (!StartRules.ShowsTitle(context.LaunchValues, OS.GetCmdlineArgs())) return;
        Splash = new StudioSplash();
        context.ScreenRoot.AddChild(Splash);
    }

    public void Detach() => LaunchNodes.Free(Splash);
}
