namespace Calrivan.Client.Hud;

using System.Collections.Generic;
using Godot;

/// <summary>
/// Hides every HUD canvas layer for the lifetime of an opted-in window, and
/// puts it back exactly when the last of them closes. Layers are shown back by
/// identity, not by recomputing HUD rules, so whatever was visible before the
/// window opened is visible afterwards. Layers that join the tree while the
/// windows are open are hidden too, and Canvas back-edges already attached
/// outside the tree are ignored.
/// </summary>
public static class HudHider
{
    /// <summary>
    /// The first owner added triggers hiding and the last owner removed triggers showing. Adding
    /// the same owner twice counts once.
    /// </summary>
    private static readonly HashSet<object> Owners = [];
    /// <summary>
    /// This records only layers this class turned off, so a layer that was already hidden stays
    /// hidden after Show.
    /// </summary>
    private static readonly List<CanvasLayer> Hidden = [];
    private static SceneTree? _tree;

    /// <summary>True while any opted-in window is open.</summary>
    public static bool Active => Owners.Count > 0;

    public static void Hide(object owner, Node anyNode)
    {
        // Owners after the first only join the set, because hiding has already happened.
        if (!Owners.Add(owner) || Owners.Count > 1)
        {
            return;
        }

        // With no node in the tree, the owner is still recorded but nothing is hidden, and Show
        // later finds nothing to restore.
        if (!GodotObject.IsInstanceValid(anyNode) || !anyNode.IsInsideTree())
        {
            return;
        }

        _tree = anyNode.GetTree();
        _tree.NodeAdded += OnAdded;
        Collect(_tree.Root);
    }

    public static void Show(object owner)
    {
        if (!Owners.Remove(owner) || Owners.Count > 0)
        {
            return;
        }

        if (_tree is not null && GodotObject.IsInstanceValid(_tree))
        {
            // Unhooking is skipped when the tree is already freed, since there is nothing left to
            // detach from.
            _tree.NodeAdded -= OnAdded;
        }

        _tree = null;
        foreach (var layer in Hidden)
        {
            // A freed node has already lost its visible flag; reading it here
            // would touch an object that no longer has one.
            if (GodotObject.IsInstanceValid(layer))
            {
                layer.Visible = true;
            }
        }

        Hidden.Clear();
    }

    /// <remarks>
    /// World-space and window-space consumers each attach their Canvas (layer
    /// 100/101) to the viewport directly, outside the tree: their back-edges
    /// make GetParent/GetChildren/GetChildOrNull resolve them spuriously. The
    /// layer range is the HUD's own, and it keeps window layers visible.
    /// </remarks>
    private static bool IsHud(CanvasLayer layer) => layer.Layer > 0 && layer.Layer < 90;

    private static void OnAdded(Node node)
    {
        if (node is CanvasLayer layer)
        {
            HideLayer(layer);
        }
    }

    private static void HideLayer(CanvasLayer layer)
    {
        // Layers that are already invisible are skipped, so they are never recorded and Show never
        // turns them on.
        if (!layer.Visible || !IsHud(layer))
        {
            return;
        }

        layer.Visible = false;
        Hidden.Add(layer);
    }

    private static void Collect(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            // The walk stops at a CanvasLayer, so layers nested under one are neither hidden nor
            // recorded.
            if (child is CanvasLayer layer)
            {
                HideLayer(layer);
            }
            else
            {
                Collect(child);
            }
        }
    }
}
