using Godot;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>Where a tooltip's panel sits so that it never leaves the screen.</summary>
/// <remarks>The window's DPI and scale arrive as plain numbers so the clamp is
/// the same whatever the surface is.</remarks>
public static class TooltipPlacement
{
    public const float DefaultDpi = 96f;

    /// <summary>
    /// A zero or negative report is treated as the default; 144 dpi gives 1.5, 96 gives 1.
    /// </summary>
    public static float DpiFactor(int reportedDpi) =>
        reportedDpi <= 0 ? 1f : reportedDpi / DefaultDpi;

    /// <summary>A point offset from the cursor, still on screen.</summary>
    /// <remarks>Kept off the pointer so that the thing under the mouse stays
    /// readable.</remarks>
    public static Vector2 AtCursor(Vector2 cursor, Vector2 offset, float dpiFactor, Vector2 contentSize, Rect2 screen) =>
        Clamp(cursor + offset * dpiFactor, contentSize, screen);

    /// <summary>A point beside an anchor: above it when the panel fits there, else below it,
    /// still on screen.</summary>
    public static Vector2 NextTo(Rect2 anchor, Vector2 contentSize, float gap, Rect2 screen)
    {
        var above = anchor.Position.Y - gap - contentSize.Y;
        var y = above >= screen.Position.Y ? above : anchor.End.Y + gap;
        return Clamp(new Vector2(anchor.Position.X, y), contentSize, screen);
    }

    /// <summary>The nearest point at which a panel of this size fits inside the screen.</summary>
    /// <remarks>Done per axis on purpose. A panel wider than the screen has
    /// nowhere fully on screen to go, and the degenerate answer is to pin its
    /// near edge rather than to chase a point that does not exist.</remarks>
    public static Vector2 Clamp(Vector2 desired, Vector2 contentSize, Rect2 screen) =>
        new(
            ClampAxis(desired.X, contentSize.X, screen.Position.X, screen.End.X),
            ClampAxis(desired.Y, contentSize.Y, screen.Position.Y, screen.End.Y));

    /// <summary>
    /// On a 0–1920 axis, a 400-wide panel wanted at 1700 lands at 1520; a 2000-wide panel gets
    /// Max(0, −80) = 0, pinning its near edge.
    /// </summary>
    private static float ClampAxis(float start, float length, float low, float high) =>
        Mathf.Clamp(start, low, Mathf.Max(low, high - length));
}
