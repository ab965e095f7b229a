using System;
using System.Collections.Generic;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Lists;

/// <summary>
/// The visible, one-category-per-row slice of the tree: the rows a strip renders and
/// ←→ walk. A child is visible when all of its ancestors are on the selected path and
/// none of them is folded shut — nothing else.
/// </summary>
public static class CategoryStrip
{
    /// <summary>
    /// Pure so the strip's rule is testable headless. Depth drives the indent.
    /// </summary>
    public static IReadOnlyList<(CategoryNode Node, int Depth)> Visible(
        IReadOnlyList<CategoryNode> roots,
        string selected,
        ICollection<string> collapsed)
    {
        var result = new List<(CategoryNode, int)>();
        // Depth starts at 0 for roots.
        Visit(roots, 0, selected, collapsed, result);
        return result;
    }

    private static void Visit(
        IReadOnlyList<CategoryNode> nodes,
        int depth,
        string selected,
        ICollection<string> collapsed,
        List<(CategoryNode, int)> result)
    {
        foreach (var node in nodes)
        {
            // Every node at a visited level is listed; only descent into its children is gated.
            result.Add((node, depth));

            // A null selection matches no path, so only the roots are listed. A folded node on the
            // path still shows itself, just not its children.
            if (!OnPath(node.SubPath, selected) || collapsed.Contains(node.SubPath))
            {
                continue;
            }

            Visit(node.Children, depth + 1, selected, collapsed, result);
        }
    }

    /// <summary>
    /// True when the node governs the current selection: it is the selection itself or a
    /// proper ancestor of it. Exact segment match — <c>"building"</c> is on the path of
    /// <c>"building/security"</c> but not of <c>"buildingx/security"</c>, because the
    /// latter diverges at the first segment, where a prefix match would promise a
    /// subtree no item wears.
    /// </summary>
    public static bool OnPath(string path, string selected) =>
        selected is not null
        && (selected == path || selected.StartsWith(path + "/", StringComparison.Ordinal));
}
