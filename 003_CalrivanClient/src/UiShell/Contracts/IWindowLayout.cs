/*
 * Contract for window geometry: deriving a window's name from its content node, choosing a first
 * size and position from saved values, settings and the controller's extent or rect, keeping
 * frames on screen, snapping a dragged frame against others, and resolving collisions.
 */
using System.Collections.Generic;
using Godot;
namespace Calrivan.Client.UiShell.Contracts;

public interface IWindowLayout
{
    WindowLayoutTunables Tunables { get; }

    string WindowName(string contentNodeName);

    Vector2 InitialSize(
        Vector2 contentSize,
        Vector2? savedSize,
        WindowSettings settings,
        Vector2 controllerExtent);

    Vector2 InitialPosition(
        Vector2? savedPosition,
        Vector2 size,
        WindowSettings settings,
        Rect2 controllerRect);

    Rect2 PushIntoScreen(Rect2 frame, Rect2 screen);

    Rect2 LimitToScreen(Rect2 frame, float titleBarHeight, Rect2 screen);

    Rect2 Snap(
        Rect2 dragged,
        IReadOnlyList<Rect2> others,
        Vector2 pointerTravelSincePress);

    Vector2 Resolve(
        Rect2 frame,
        float titleBarHeight,
        CollisionResolver resolver,
        float uiScale,
        bool pushOut,
        Rect2 screen);
}
