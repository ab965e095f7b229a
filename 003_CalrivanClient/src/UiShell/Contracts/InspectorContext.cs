
namespace Calrivan.Client.UiShell.Contracts;

/// <summary>Where an inspector was opened from.</summary>
public enum InspectorOrigin
{
    /// <summary>An ordinary HUD tab panel button and the Town Hall.
    /// Silent in every setting: it opens nothing else to announce.</summary>
    Hud,

    /// <summary>A toggle on the task dock: the Quests toggle and the
    /// Characters portraits.</summary>
    Dock,

    /// <summary>A world interaction: a baking oven, a pillar, or a Being.</summary>
    World,

    /// <summary>A toast.</summary>
    Notification,

    /// <summary>Any inspector link: another inspector opened this one.
    /// Confirms only when that one needs it.</summary>
    Inspector
}

/// <summary>How a docked inspector is presented over and beside the dock.</summary>
public enum InspectorPinnedPresentation
{
    /// <summary>Pinned state not applicable: Panel mode never pins. Render
    /// as a fully open dock.</summary>
    None,

    /// <summary>Pinned, not focused: renders as a panel tab collapsed to
    /// its label and X, an image if it announced one, otherwise text.</summary>
    CollapsedTab,

    /// <summary>Pinned and focused: renders beside the dock with the dock's
    /// own child rows visible above it.</summary>
    SideBySide
}

/// <summary>How a modal's backdrop treats the rest of the screen.</summary>
public enum ModalBackdrop
{
    /// <summary>The default. The game behind the modal is hidden and does
    /// not receive clicks.</summary>
    Blurred,

    /// <summary>Nothing behind it is darkened; clicks outside go straight to
    /// it and on through to the game. Only for a modal with an option to
    /// turn it off. A caller setting this owes its user that option.</summary>
    None
}
