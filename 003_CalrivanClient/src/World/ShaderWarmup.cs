using Godot;
using System.Collections.Generic;

namespace Calrivan.Client.World;

/// <summary>
/// First use of a shader pair is a compile stall, visible as a hitch. This
/// stages every distinct (mesh × material) of the given models as a
/// MultiMeshInstance3D with one tiny instance just in front of the camera,
/// so the shaders compile before play, and reports done after a fixed
/// number of frames.
/// </summary>
public partial class ShaderWarmup : Node3D
{
    /// <summary>Frames to keep the staged parts drawn before
    /// <see cref="Done"/>.</summary>
    public int Frames { get; set; } = 3;
    public bool Done => _left <= 0;
    public int Parts { get; private set; }
    /// <summary>
    /// Starting at int.MaxValue keeps Done false until Run has staged the parts.
    /// </summary>
    private int _left = int.MaxValue;
    private Camera3D? _cam;

    /// <summary>Stages one MultiMeshInstance3D per distinct (mesh ×
    /// material) in front of <paramref name="cam"/>.</summary>
    public void Run(Camera3D cam, IEnumerable<ModelEntry> models)
    {
        _cam = cam;
        Name = "ShaderWarmup";
        var seen = new HashSet<(Rid mesh, Rid material)>();
        foreach (var entry in models)
            foreach (var part in entry.Parts)
            {
                // A part without a material keys on the default Rid, so such parts are
                // deduplicated per mesh only.
                if (!seen.Add((part.Mesh.GetRid(),
                               part.Material?.GetRid() ?? default)))
                    continue;
                var multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    Mesh = part.Mesh,
                    InstanceCount = 1,
                };
                // At 0.001 scale the part is drawn but too small to notice, and drawing it is what
                // compiles the shader.
                multimesh.SetInstanceTransform(0,
                    Transform3D.Identity.Scaled(Vector3.One * 0.001f));
                AddChild(new MultiMeshInstance3D
                {
                    Multimesh = multimesh,
                    MaterialOverride = part.Material,
                    CastShadow = part.Shadow,
                });
                Parts++;
            }
        _left = Frames;
        // Placed now so the first frame already draws the staged parts.
        Follow();
    }

    public override void _Process(double delta)
    {
        Follow();
        // Done becomes true after Frames process calls. With Frames at 0 or below, it is true as
        // soon as Run returns.
        if (_left > 0)
            _left--;
    }

    /// <summary>Keeps the staged parts half a metre past the camera's
    /// near plane, so they stay in view while the camera moves.</summary>
    private void Follow()
    {
        // Once the camera is freed, the parts stay where they were last placed.
        if (_cam is null || !GodotObject.IsInstanceValid(_cam))
            return;
        var xf = _cam.GlobalTransform;
        // -Basis.Z is the camera's forward direction, so the parts sit 0.5 m beyond the near
        // plane.
        GlobalTransform = new Transform3D(xf.Basis,
            xf.Origin - xf.Basis.Z * (_cam.Near + 0.5f));
    }
}
