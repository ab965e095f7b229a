namespace Calrivan.Client.Shell.Contracts;

/// <summary>
/// An active game tool. Carries lifecycle hooks, overridable escape, an overridable disallowance
/// set, and the overridable tool-updating flag; the mouse-usable-for condition is separate.
/// </summary>
public interface IMouseTool
{
    /// <summary>Crosshair hover highlighting, interaction and pointer visibility are suppressed.</summary>
    void OnEnable();

    /// <summary>Input handling stops; a re-enabled tool behaves as newly created.</summary>
    void OnDisable();

    /// <summary>
    /// This is separate from OnDisable. A disabled tool can be enabled again.
    /// </summary>
    void OnRemove();

    /// <summary>If false, canceling this tool never opens the pause menu.</summary>
    bool CanEscape { get; }

    /// <summary>Fixed after enable; mouse-usable-for fails while any of these bits persists.</summary>
    GameFeature DisallowedFeatures { get; }

    /// <summary>
    /// True for an interactive toolbar surface (the build mode); false for a game tool that
    /// merely happens to be active (the third-person camera). The flag, not a tool's type,
    /// decides what the stack's toolbar presence means, so a test tool can drive the build
    /// mode pair without carrying the build mode's own fixtures.
    /// </summary>
    bool IsBuilder { get; }
}
