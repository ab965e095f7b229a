using Godot;
using Calrivan.Client.WorldRendering.Camera;

namespace Calrivan.Client.Audio;

/// <summary>
/// The game's 3D listener: takes the active camera's orientation and sits at the camera, or,
/// behind a follow rig, on the line from the rig's target to the camera at most
/// <see cref="EarM"/> from the target.
/// </summary>
public partial class EarListener : AudioListener3D
{
    /// <summary>Process priority that runs after the camera, so the listener follows this
    /// frame's camera pose.</summary>
    public const int AfterCamera = 110;

    public EarListener(float earM)
    {
        EarM = earM;
        Name = "EarListener";
        ProcessPriority = AfterCamera;
    }

    public float EarM { get; }

    /// <summary>
    /// Makes this node the viewport's listener in place of the camera's.
    /// </summary>
    public override void _Ready() => MakeCurrent();

    public override void _Process(double delta)
    {
        // Without a camera the listener keeps its last transform.
        if (GetViewport()?.GetCamera3D() is not Camera3D cam)
        {
            return;
        }
        Vector3 eye = cam.GlobalPosition;
        if (cam is FollowCameraRig rig)
        {
            // Clamps the offset from the target, so a camera 30 m back with EarM 8 puts the ear 8
            // m from the target toward the camera.
            eye = rig.Target + (cam.GlobalPosition - rig.Target).LimitLength(EarM);
        }
        GlobalTransform = new Transform3D(cam.GlobalBasis, eye);
    }
}
