using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>The layers overlays are mounted on: the screen, the world projected to the screen, and the world itself.</summary>
public interface IOverlayLayers
{
    public Control ScreenOverlay { get; }

    public Control WorldOverlay { get; }

    /// <summary>
    /// A Node3D, not a Control: what is mounted here lives in the 3D scene.
    /// </summary>
    public Node3D WorldSpace { get; }
}
