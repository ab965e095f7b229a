using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Node-tree traversal for the client's Godot work: depth-first pre-order, children in their own
/// order, as a lazy iterator (no list allocation for callers that bail early).
/// </summary>
public static class NodeTree
{
    /// <summary>
    /// Yields root itself first when it is a T.
    /// </summary>
    public static IEnumerable<T> Descendants<T>(Node root) where T : Node
    {
        var stack = new Stack<Node>(); // children pushed in reverse so the first child pops first
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (node is T t) yield return t;
            for (var i = node.GetChildCount() - 1; i >= 0; i--) stack.Push(node.GetChild(i));
        }
    }

    /// <summary>The union of every descendant mesh's box in the root's space, or null for a mesh-less tree.</summary>
    public static Aabb? Bounds(Node3D root)
    {
        Aabb? b = null;
        // Every box is mapped into the root's own space, so the root's placement in the world
        // never changes the result.
        var toRoot = root.GlobalTransform.AffineInverse();
        foreach (var node in Descendants<MeshInstance3D>(root))
        {
            if (node.Mesh is null) continue;
            // GetAabb is local to the mesh. Transforming it gives the axis-aligned box around the
            // turned box, so a rotated mesh widens it.
            var box = (toRoot * node.GlobalTransform) * node.GetAabb();
            b = b is { } prev ? prev.Merge(box) : box;
        }

        return b;
    }

    public static T? First<T>(Node root) where T : Node
    {
        foreach (var node in Descendants<T>(root)) return node;
        return null;
    }
}
