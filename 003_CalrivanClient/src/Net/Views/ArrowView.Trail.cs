using Godot;

namespace Calrivan.Client.Net.Views;

public sealed partial class ArrowView
{
    /// <summary>The ribbon through the kept positions, flat across the flight, fading from the head
    /// (hot when burning, pale otherwise) to a transparent tail.</summary>
    private void DrawTrail(float yaw)
    {
        _trail.ClearSurfaces();
        if (_history.Count < 2) return;
        // Across the flight: the yaw's right on the ground plane.
        var side = new Basis(Vector3.Up, yaw) * Vector3.Right * (TrailWidth / 2f);
        var head = _burning ? HotTrail : PaleTrail;
        _trail.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip, s_trail);
        for (var i = 0; i < _history.Count; i++)
        {
            var colour = head;
            // The oldest sample is fully transparent, the newest fully lit.
            colour.A = (float)i / (_history.Count - 1);
            _trail.SurfaceSetColor(colour);
            _trail.SurfaceAddVertex(_history[i] - side);
            _trail.SurfaceSetColor(colour);
            _trail.SurfaceAddVertex(_history[i] + side);
        }
        _trail.SurfaceEnd();
    }
}
