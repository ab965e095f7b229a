using System;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.WorldRendering.Camera;
using Godot;

namespace Calrivan.Client.Net;

// The shared simulated session's follow camera: one rig, created here and aimed at the session's
// player against the shared view. Kept in its own part so each launch part stays cohesive.
//
// The rig is parented under the World and made current while the run is up, and freed with the
// session (Detach).
public sealed class NetCameraPart : ILaunchPart
{
    public string Id => "net.camera";
    public int Order => 500;
    public FollowCameraRig Rig { get; private set; } = null!;

    public void Attach(ClientContext context)
    {
        if (!context.Played || context.Service<NetWorldView>() is not { } view) return;
        // In Godot, higher priorities process later, so the rig runs after nodes at the default
        // priority of 0.
        Rig = new FollowCameraRig { ProcessPriority = 100 };
        // Launch-arg framing override: --camera=<profile> picks the framing before entering the tree.
        foreach (var a in OS.GetCmdlineUserArgs())
            if (a.StartsWith("--camera=", StringComparison.Ordinal))
                Rig.UseFraming(a[9..]);
        context.World.AddChild(Rig);
        Rig.MakeCurrent();
        NetCamera.Follow(Rig, view);
        NetCamera.Zoom(Rig, context.Keys);
        // The look-ahead the rig paints, driven by the session's host and the device reader.
        var session = context.Service<NetSessionPart>();
        // Without a played session and its controls, the rig gets no lead.
        if (session?.Controls is { } controls && session.Host is { } host)
            NetCamera.Lead(Rig, host, controls, context.Settings,
                () => context.Service<IWindowController>());
    }

    public void Detach() => LaunchNodes.Free(Rig);
}
