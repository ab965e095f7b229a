using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// Where the cues of a subtree are answered (REQ-UI-D-045): the nearest seam,
/// walking up from a node.
/// </summary>
public static class UiCueSeams
{
    /// <summary>The nearest enclosing seam's cues, or <c>null</c> when no ancestor declares one.</summary>
    public static IUiCueSink? Nearest(Node node)
    {
        // The walk starts at node itself, so a seam answers its own cues. It stops after the root,
        // whose parent is null.
        for (var current = node; current is not null; current = current.GetParent())
        {
            if (current is IUiCueSeam seam)
            {
                return seam.Cues;
            }
        }

        return null;
    }
}
