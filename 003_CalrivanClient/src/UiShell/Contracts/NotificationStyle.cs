using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>Visual chrome resolved for a given <see cref="NotificationType"/>.</summary>
///   <param name="Type">The type this style applies to.</param>
///   <param name="Background">Background colour of the panel.</param>
///   <param name="Text">Default text colour for header + detail.</param>
///   <param name="IconColour">Tint applied to the type icon.</param>
///   <param name="Icon">Optional icon texture; null when not loaded yet.</param>
///   <param name="Sound">Optional audio cue played when the notification first appears. Null when no sting asset is loaded.</param>
public sealed record NotificationStyle(
    NotificationType Type,
    Color Background,
    Color Text,
    Color IconColour,
    Texture2D? Icon,
    AudioStream? Sound
);
