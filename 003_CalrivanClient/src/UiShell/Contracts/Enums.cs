/*
 * Declares the shared enums of the UI shell: notification tiers and types, save file kinds, trend
 * direction and tone, window exclusions and world tooltip kinds.
 */
using System;

namespace Calrivan.Client.UiShell.Contracts;

public enum NotificationTier
{
    Info,

    Attention,

    ActNow,

    Quest,
}

public enum NotificationType
{
    Default,

    BrokenRide,

    AdCampaign,

    PersonExperience,

    PersonDeath,

    Research,

    Save,

    ContentManager,

    Goal,

    ScenarioComplete,
}

public enum SaveFileKind
{
    SavedGame,

    Scenario,

    CustomCampaign,

    Other,
}

public enum TrendDirection
{
    Flat,

    Up,

    Down,
}

public enum TrendTone
{
    Normal,

    Good,

    Bad,
}

/// <summary>
/// Each member is a distinct power of two, so exclusions combine bitwise; for example, Builder |
/// Finances is 3, and None (0) has no bits set.
/// </summary>
[Flags]
public enum WindowExclusion
{
    None = 0,

    Builder = 1,

    Finances = 2,

    LoadGame = 4,

    PersonInfo = 8,

    RideInfo = 16,

    ShopInfo = 32,

    EffectsInfo = 64,

    SpeakerInfo = 128,

    ProductSelection = 256,
}

public enum WorldTooltipKind
{
    Plain,

    TwoLine,

    Height,

    Angle,

    Thought,

    Experience,

    TokenRequirement,
}
