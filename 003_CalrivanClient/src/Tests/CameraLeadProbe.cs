using System.Globalization;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.WorldRendering.Camera;

namespace Calrivan.Client.Tests;

/// <summary>
/// Hosted proof that gun-line aiming survives a camera that leads the body. It resolves the aim
/// ray from the mouse through the rig's projection, using the pose that was last drawn, and
/// compares the ground hit against the aim Input stamped for the same frame. It also counts
/// frames where the camera moved between the draw and the read, and the largest lead seen.
/// </summary>
public partial class CameraLeadProbe : Node
{
    /// <summary>
    /// Below this lead length (0.1 m) the camera is treated as not leading, and the frame is not
    /// measured.
    /// </summary>
    private const float LeadingM = 0.1f;

    private NetSimHost? _host;
    private NetWorldView? _view;
    private FollowCameraRig? _rig;
    private Transform3D _drawnPose;
    private Vector3? _drawnBody;
    private int _measured;
    private int _movedBeforeRead;
    private float _worstM;
    private float _leadMostM;

    public bool Attach(Node shell)
    {
        _host = shell.FindChild("NetSimHost", recursive: true, owned: false) as NetSimHost;
        _view = shell.FindChild("NetWorldView", recursive: true, owned: false) as NetWorldView;
        _rig = shell.FindChild("FollowCameraRig", recursive: true, owned: false) as FollowCameraRig;
        ProcessPriority = 0;
        // Subscribed even if a node is missing; KeepDrawn tolerates nulls, and _ExitTree removes
        // the handler.
        RenderingServer.FramePostDraw += KeepDrawn;
        return _host != null && _view != null && _rig != null;
    }

    public override void _ExitTree()
    {
        RenderingServer.FramePostDraw -= KeepDrawn;
    }

    /// <summary>The pose and body the camera last drew, captured after the frame's draw.</summary>
    private void KeepDrawn()
    {
        if (_rig == null || _view == null) return;
        _drawnPose = _rig.GlobalTransform;
        _drawnBody = _view.OwnPosition;
    }

    /// <summary>
    /// Reads as the zero vector until the first frame has been drawn.
    /// </summary>
    public Vector3 Body => _drawnBody ?? default;

    public override void _Process(double delta)
    {
        // Nothing is measured before the first draw has stored a body.
        if (_host == null || _rig == null || _drawnBody is not { } body) return;
        float lead = _rig.Lead.Length();
        _leadMostM = Mathf.Max(_leadMostM, lead);
        var aim = _host.LastAimMm;
        // A zero aim means no aim was stamped; a rig that is not the current camera does not
        // define the cursor ray.
        if (lead < LeadingM || aim == Vector2I.Zero || !_rig.IsCurrent()) return;
        // Measured against what was drawn. A pose that changed since the draw is counted.
        if (!_rig.GlobalTransform.IsEqualApprox(_drawnPose)) _movedBeforeRead++;
        var cursor = GetViewport().GetMousePosition();
        // The rig gives a camera-local ray, which the drawn basis turns into world space.
        var direction = _drawnPose.Basis * _rig.ProjectLocalRayNormal(cursor);
        var hit = CursorAim.FlightPoint(Num(_drawnPose.Origin), Num(direction), Num(body));
        if (hit is not { } point) return;
        // Aim is in millimetres on the ground plane, with +Y mapped to -Z. For example, (1500,
        // -2000) gives a body offset of (1.5, 0, 2.0) m.
        var expected = body + new Vector3(aim.X, 0, -aim.Y) / 1000f;
        // Error is horizontal only, so a height difference is not counted.
        _worstM = Mathf.Max(_worstM, new Vector2(point.X - expected.X, point.Z - expected.Z).Length());
        _measured++;
    }

    public string State()
    {
        return string.Create(CultureInfo.InvariantCulture,
            $"measured={_measured} worst_error_m={_worstM:F3} moved_before_read={_movedBeforeRead} lead_most_m={_leadMostM:F2}");
    }

    private static System.Numerics.Vector3 Num(Vector3 v) => new(v.X, v.Y, v.Z);
}
