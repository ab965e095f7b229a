/*
 * Plain enums for settings, two of them bit flags combined with bitwise OR.
 */
using System;

namespace Calrivan.Client.Settings.Contracts;

public enum AntiAliasing { None, FastApproximate, Temporal, Subpixel }

public enum AudioChannel { Master, WorldEffects, Voices, GlobalEffects, Music, LocalMusic, Ambience, Interface }

public enum BindingKind { None, Key, MouseButton, PadButton, PadAxis }

public enum ColourTheme { Day, Dusk, HighContrast }

public enum GlyphFamily { Generic, SteamDeck, Xbox, PlayStation }

public enum GraphicsPreset { Low, Medium, High, Handheld }

public enum HeldActionMode { Hold, Toggle }

public enum InputDevice { KeyboardMouse, Gamepad, Touch }

/// <summary>
/// Power-of-two values so modifiers combine: Ctrl|Shift is 3, Ctrl|Alt|Meta is 13.
/// </summary>
[Flags]
public enum KeyModifiers
{
    None = 0,
    Ctrl = 1,
    Shift = 2,
    Alt = 4,
    Meta = 8,
}

public enum PromptStyle { Auto, KeyboardMouse, SteamDeck, Xbox, PlayStation, GenericGamepad, Touch }

/// <summary>
/// Explicit values with gaps (1, 2, 4, 6, 7 and 11 unused); because each number is written out,
/// reordering members never changes a value, and without Flags these are not meant to be combined.
/// </summary>
public enum SettingsChange
{
    AudioMix = 0,
    InterfaceScale = 3,
    Locale = 5,
    Graphics = 8,
    TextSize = 9,
    ReduceMotion = 10,
    ColourTheme = 12,
    PromptStyle = 13,
    HeldActionMode = 14,
    PauseOnUrgent = 15,
    NotificationCategoryMutes = 16,
    /// <summary>Everything may have changed at once.</summary>
    All = 17,
}

public enum ShadowLevel { Off, Low, High }

/// <summary>
/// Horizontal|Vertical is 3, meaning both axes; None is 0.
/// </summary>
[Flags]
public enum WindowResizeAxes
{
    None = 0,
    Horizontal = 1,
    Vertical = 2,
}

public enum WindowSpawnLocation { Free, BottomMenu, LeftMenu }
