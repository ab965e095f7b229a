using System;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.WorldRendering.Camera;

namespace Calrivan.Client.Net;

/// The server-driven camera's seams, assembled in one place: the rig follows
/// the player's own snapshot position (falling back to its held target before
/// the first tick), the down state comes from the same view, and the keys or
/// trackpad zoom.
public static class NetCamera
{
    /// <summary>
    /// Both closures are read by the rig on each evaluation, so they always see the view's latest
    /// snapshot rather than the state at wiring time.
    /// </summary>
    public static void Follow(FollowCameraRig rig, NetWorldView view)
    {
        // Captured once here, so the fallback stays on the target the rig held at wiring time even
        // if Framing.Target moves later.
        var hold = rig.Framing.Target;

        // OwnPosition is null until the first snapshot arrives; until then the rig keeps its held
        // target.
        rig.Follow = () => view.OwnPosition ?? hold;
        rig.Down = () => view.OwnDown;
    }

    /// The look-ahead: its level comes from the combat feel settings (the
    /// defaults when there are none) and is held back while a window is open;
    /// the aim is the host's last aim in millimetres, read through the stick
    /// or through the rig's unled mapping.
    public static void Lead(
        FollowCameraRig rig,
        NetSimHost host,
        KeyControlSource controls,
        ISettingsStore settings,
        Func<IWindowController> windows)
    {
        // windows() is called on every evaluation, so opening or closing a window takes effect at
        // once. A null settings store falls back to the default combat feel.
        rig.LeadLevel = () => AimLead.Applied(
            (settings?.Current.CombatFeel() ?? CombatFeelSettings.Default).CameraLead,
            WindowOpen(windows()));

        rig.LeadAim = () =>
        {
            var aim = host.LastAimMm;

            // An aim of exactly zero on both axes counts as no aim, so the rig gets no lead
            // target.
            if (aim.X == 0 && aim.Y == 0)
                return null;

            // Y is flipped and millimetres become metres: an aim of (1500, 2000) becomes (1.5,
            // -2.0).
            var world = new System.Numerics.Vector2(aim.X, -aim.Y) / 1000f;

            return controls.AimFromStick
                ? AimLead.StickAimM(world)
                : rig.Unled(world);
        };
    }

    /// A window counts only when it is open and neither pinned nor minimized.
    public static bool WindowOpen(IWindowController windows)
    {
        // With no controller, no window can hold the lead back.
        if (windows is null)
            return false;

        var open = windows.Open;

        for (var i = 0; i < open.Count; i++)
        {
            var frame = open[i];

            // Null entries are skipped. Pinned or minimized windows do not suppress the lead.
            if (frame is not null && frame.IsOpen && !frame.Pinned && !frame.Minimized)
                return true;
        }

        return false;
    }

    /// The rig's one zoom input: the pad zoom while its key is held and the
    /// player is not moving, otherwise the zoom-in/zoom-out keys and the
    /// trackpad's steps summed into a wheel zoom.
    public static void Zoom(FollowCameraRig rig, IKeyMappingRegistry keys)
    {
        // The trackpad is parented to the rig so it lives in the scene tree alongside it. The
        // closure drains its steps through Take.
        var trackpad = new TrackpadZoom { Name = "TrackpadZoom" };

        rig.AddChild(trackpad);

        rig.ZoomInput = goal =>
        {
            // The pad zoom wins only while the player stands still. While moving, the held pad key
            // falls through to the keys and trackpad.
            if (keys.IsDown("cameraZoomPad") && !KeyControlSource.Moving(keys))
                return CameraLens.PadZoomM(goal);

            // Zoom-out counts +1 and zoom-in counts -1, so holding both cancels out. With zoom-out
            // held and 2 trackpad steps, steps is 3.
            var steps = (keys.IsDown("cameraZoomOut") ? 1 : 0)
                      - (keys.IsDown("cameraZoomIn") ? 1 : 0)
                      + trackpad.Take();

            // With no net steps the goal passes through unchanged.
            return steps == 0 ? goal : CameraLens.WheelZoomM(goal, steps);
        };
    }
}
