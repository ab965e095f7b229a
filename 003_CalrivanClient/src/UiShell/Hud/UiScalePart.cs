/*
 * Launch part that builds the UI scale service from stored settings, launch values and
 * command-line user arguments. It adds the service under the screen root and provides it to the
 * client context; Detach frees it.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Capture;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Hud;

public sealed class UiScalePart : ILaunchPart
{
    public string Id => "ui.scale";
    public int Order => 880;
    public UiScaleService Scale { get; private set; } = null!;

    public void Attach(ClientContext context)
    {
        Scale = UiScaleLaunch.Create(context.Settings, context.LaunchValues,
            OS.GetCmdlineUserArgs());
        context.ScreenRoot.AddChild(Scale);
        context.Provide(Scale);
    }

    public void Detach() => LaunchNodes.Free(Scale);
}
