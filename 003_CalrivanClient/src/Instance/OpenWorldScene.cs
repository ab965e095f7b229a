/*
 * Collects the world node's direct 3D children, leaving out cameras and directional lights, and
 * shows or hides them together. Hidden children also stop processing, and any child named
 * CellStreamer is suspended. While the world is hidden, the view's ground height becomes a flat
 * zero, and the saved height function comes back when the world is shown again.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.World;

namespace Calrivan.Client.Instance;

/// <summary>
/// The overworld scene hidden while an instance is playing.
/// </summary>
public sealed class OpenWorldScene
{
    private readonly Node3D _world;
    private readonly List<Node3D> _nodes = new();

    private Func<float, float, float>? _height;

    public bool Shown { get; private set; } = true;

    public OpenWorldScene(Node3D world)
    {
        _world = world;
        foreach (Node child in world.GetChildren())
        {
            // The list is fixed here, so children added to the world later are never toggled.
            // Cameras and directional lights stay visible and keep processing.
            if (child is Node3D node && child is not Camera3D and not DirectionalLight3D) _nodes.Add(node);
        }
    }

    public Node3D World => _world;

    /// <summary>
    /// Reads only the first collected node. It is false when nothing was collected or that node has
    /// been freed.
    /// </summary>
    public bool Visible => _nodes.Count > 0 && GodotObject.IsInstanceValid(_nodes[0]) && _nodes[0].Visible;

    /// <summary>Show or hide the open world for the run that follows.</summary>
    public void Show(bool shown, NetWorldView? view)
    {
        _world.GetNodeOrNull<CellStreamer>("CellStreamer")?.Suspend(!shown);
        foreach (Node3D node in _nodes)
        {
            if (!GodotObject.IsInstanceValid(node)) continue;
            node.Visible = shown;
            node.ProcessMode = shown ? Node.ProcessModeEnum.Inherit : Node.ProcessModeEnum.Disabled;
        }
        if (view is not null)
        {
            // The height is saved only on a shown-to-hidden change, so hiding twice cannot
            // overwrite the saved function with the flat zero.
            if (!shown && Shown) _height = view.GroundHeight;
            // Showing before any hide keeps the view's current height, because nothing was saved.
            view.GroundHeight = shown ? _height ?? view.GroundHeight : static (_, _) => 0f;
        }
        Shown = shown;
    }
}
