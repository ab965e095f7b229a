namespace Calrivan.Client.Shell.Contracts;

using Godot;

/// <summary>
/// The single world-target answer shared by the reticle and pointer-resolved
/// interactions: a forward ray over collidable topology, with a mouse cursor
/// soft-snapped to a ground column when it dips below the horizon (ADR 0057).
/// </summary>
public interface IWorldPointer
{
    /// <summary>The pointer's last captured desktop position.</summary>
    Vector2 ScreenPosition { get; }

    /// <summary>
    /// Soft snapping belongs to the mouse cursor, and the reticle and touch kinds use the forward
    /// ray.
    /// </summary>
    WorldPointerKind Kind { get; }

    /// <summary>True while a click would be consumed by the window's interface.</summary>
    bool IsOverUi { get; }

    /// <summary>
    /// The mouse cursor's below-horizon footprint, a runtime-only back-end of the
    /// same target channel; null when no build grid is loaded or the cursor is
    /// off the map (ADR 0057).
    /// </summary>
    WorldPointerTarget? SoftSnapTarget { get; }
}
