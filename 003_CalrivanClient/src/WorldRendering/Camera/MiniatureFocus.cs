using System;
using Godot;

namespace Calrivan.Client.WorldRendering.Camera;

/// <summary>
/// Drives Godot Depth of Field from the distance of the subject currently on screen.
/// When <see cref="MiniatureFocusSettings.FollowFocus"/> is off,
/// <see cref="MiniatureFocusSettings.FixedFocusMetres"/> is used instead.
/// </summary>
public partial class MiniatureFocus : Node
{
    /// <param name="focusDistanceMetres">
    /// The world-space distance at which the subject on screen sits from the camera,
    /// or a non-positive or non-finite value when there is no subject in view.
    /// </param>
    public MiniatureFocus(
        Godot.Camera3D camera,
        Func<float> focusDistanceMetres)
    {
        _camera = camera;
        _focusDistance = focusDistanceMetres;
        Name = nameof(MiniatureFocus);

        // Runs while paused (Mode = Always), so the focus distance keeps
        // tracking the subject.
        ProcessMode = ProcessModeEnum.Always;
    }

    private readonly Godot.Camera3D _camera;
    private readonly Func<float> _focusDistance;

    public MiniatureFocusSettings Settings { get; set; } = new MiniatureFocusSettings();

    public DepthOfFieldFrame Applied { get; private set; } = MiniatureFocusRules.Off;

    public override void _Ready() => Apply();

    public override void _Process(double delta) => Apply();

    /// <summary>
    /// Builds a Godot DoF effect from current settings and focus, reusing the
    /// camera's practical attributes when it already has them.
    /// </summary>
    public void Apply()
    {
        DepthOfFieldFrame frame = MiniatureFocusRules.Frame(
            _focusDistance(),
            Settings);

        // Skips rewriting the attributes when nothing changed, but only while the camera still
        // holds practical attributes; if those were replaced, the frame is written again.
        if (frame == Applied && CurrentDepthOfField() is not null)
        {
            return;
        }

        // A disabled frame never creates attributes, so the camera is left as it was.
        if (!frame.Enabled && CurrentDepthOfField() is null)
        {
            Applied = frame;
            return;
        }

        // Reusing existing attributes keeps their other practical settings; only the DoF fields
        // below are overwritten, and an Off frame clears both blurs.
        var attributes = CurrentDepthOfField() ?? new CameraAttributesPractical();

        attributes.DofBlurNearEnabled = frame.NearEnabled;
        attributes.DofBlurFarEnabled = frame.Enabled;
        attributes.DofBlurNearDistance = frame.NearDistance;
        attributes.DofBlurNearTransition = frame.NearTransition;
        attributes.DofBlurFarDistance = frame.FarDistance;
        attributes.DofBlurFarTransition = frame.FarTransition;
        attributes.DofBlurAmount = frame.Amount;

        // Needed when a new attributes object was created above.
        _camera.Attributes = attributes;
        Applied = frame;
    }

    private CameraAttributesPractical? CurrentDepthOfField() =>
        _camera.Attributes as CameraAttributesPractical;
}
