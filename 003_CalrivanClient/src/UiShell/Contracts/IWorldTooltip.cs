/*
 * Contract for tooltips pinned to 3D world points: a controller creates them; each can be moved,
 * retexted or removed.
 */
using Godot;

namespace Calrivan.Client.UiShell.Contracts;

public interface IWorldTooltip
{
    Vector3 Anchor { get; set; }

    string Text { get; set; }

    bool Collapsible { get; }

    void Remove();
}

public interface IWorldTooltipController
{
    IWorldTooltip Create(
        Vector3 anchor,
        string text,
        bool collapsible = false,
        bool clampToScreen = true);
}
