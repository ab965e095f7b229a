/*
 * Keeps HUD canvas layers hidden for as long as at least one owner object holds a claim, with one
 * static owner set shared by every caller. The first claim hides each visible layer numbered 1 to
 * 89 already in the tree, then subscribes to NodeAdded so layers added later are hidden too.
 * Releasing the last claim unsubscribes and makes the layers it hid visible again.
 */
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.UiShell.Hud;

public static class HudHider
{
    private static readonly HashSet<object> Owners = new();
    private static readonly List<CanvasLayer> Hidden = new();
    private static SceneTree? _tree;

    public static bool Active => Owners.Count > 0;

    public static void Hide(object owner, Node anyNode)
    {
        // A repeated owner only joins the set, and so does any owner after the first; only the
        // first claim walks the tree.
        if (!Owners.Add(owner) || Owners.Count > 1)
            return;
        if (!GodotObject.IsInstanceValid(anyNode) || !anyNode.IsInsideTree())
            return;

        _tree = anyNode.GetTree();
        _tree.NodeAdded += OnAdded;
        Collect(_tree.Root);
    }

    public static void Show(object owner)
    {
        if (!Owners.Remove(owner) || Owners.Count > 0)
            return;

        if (_tree is not null && GodotObject.IsInstanceValid(_tree))
            _tree.NodeAdded -= OnAdded;
        _tree = null;
        foreach (var layer in Hidden)
            if (GodotObject.IsInstanceValid(layer))
                layer.Visible = true;
        Hidden.Clear();
    }

    private static bool IsHud(CanvasLayer layer) => layer.Layer is > 0 and < 90;

    private static void OnAdded(Node node)
    {
        if (node is CanvasLayer layer)
            HideLayer(layer);
    }

    private static void HideLayer(CanvasLayer layer)
    {
        if (!layer.Visible || !IsHud(layer))
            return;

        layer.Visible = false;
        Hidden.Add(layer);
    }

    private static void Collect(Node node)
    {
        // Recursion stops at a CanvasLayer, so a canvas layer nested inside another one is not
        // visited here.
        foreach (var child in node.GetChildren())
        {
            if (child is CanvasLayer layer)
                HideLayer(layer);
            else
                Collect(child);
        }
    }
}
