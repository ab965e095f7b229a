using System;

namespace Calrivan.Client.Shell.Contracts;

/// <summary>Bit flags so a tool's disallowance set and a feature's requirement share one encoding.</summary>
[Flags]
public enum GameFeature
{
    /// <summary>
    /// Each feature is its own bit, so sets combine with | and None is the empty set.
    /// </summary>
    None = 0,
    Picking = 1 << 0,
    Delete = 1 << 1,
    DragDelete = 1 << 2,
}

/// <summary>How the world pointer is driven: mouse cursor, reticle or touch.</summary>
public enum WorldPointerKind { MouseCursor, Reticle, Touch }

/// <summary>The mouse cursor's soft-snapped footprint on a ground column (ADR 0057).</summary>
public readonly record struct WorldPointerTarget;

/// <summary>Bit-addressed visibility channels; a client may carry more than one.</summary>
[Flags]
public enum UiCanvasTag
{
    /// <summary>
    /// Each tag is its own bit, so one mask in SetVisibility or Toggle can address several channels
    /// at once.
    /// </summary>
    None = 0,
    Menu = 1 << 0,
    Windows = 1 << 1,
    Notification = 1 << 2,
    WorldOverlay = 1 << 3,
    WorldSpace = 1 << 4,
    GameUi = 1 << 5,
    Tutorial = 1 << 6,
}

/// <summary>A client's registration identity: the canvas it draws on and its tag set.</summary>
public interface ITaggedCanvas
{
    UiCanvasTag Tags { get; }

    bool Visible { get; set; }
}
