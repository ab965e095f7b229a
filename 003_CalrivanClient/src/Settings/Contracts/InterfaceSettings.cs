using System.Collections.Generic;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// The interface section of the settings, led by the interface scale.
/// </summary>
public sealed record InterfaceSettings(float InterfaceScale)
{
    /// <summary>
    /// Text size factor, separate from the interface scale.
    /// </summary>
    public float TextSize { get; init; } = 1.0f;

    /// <summary>
    /// Trims motion the interface adds for itself.
    /// </summary>
    public bool ReduceMotion { get; init; }

    /// <summary>
    /// The palette the interface paints in, a <see cref="Contracts.ColourTheme" />
    /// member; dusk by default.
    /// </summary>
    public ColourTheme ColourTheme { get; init; } = ColourTheme.Dusk;

    /// <summary>
    /// How strongly the camera shakes.
    /// </summary>
    public float CameraShake { get; init; } = 0.35f;

    /// <summary>
    /// The style prompts are shown in.
    /// </summary>
    public PromptStyle PromptStyle { get; init; }

    /// <summary>
    /// How a key fires a held action – toggling it with repeated presses, or
    /// holding it while the key is held.
    /// </summary>
    public HeldActionMode HeldActionMode { get; init; }

    /// <summary>
    /// The notification categories whose toasts are muted; their history stays.
    /// </summary>
    public IReadOnlyList<string> NotificationCategoryMutes { get; init; } = [];

    /// <summary>
    /// Whether an urgent notification pauses the game.
    /// </summary>
    public bool PauseOnUrgent { get; init; }
}
