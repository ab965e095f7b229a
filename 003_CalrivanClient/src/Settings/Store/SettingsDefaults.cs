using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.Store;

/// <summary>
/// The parametric-default builder (#71, #78, #79). Pure functions over
/// <see cref="UserSettings"/> — no engine object mutated; the engine products are derived elsewhere.
///
/// <see cref="OsShouldReduceAnimation"/> + <see cref="WithOsReduceMotion"/> let a cold start take the OS preference;
/// a warm load preserves the player's explicit toggle (§19.10).
/// </summary>
public static class SettingsDefaults
{
    /// <summary>The OS reduces animation.</summary>
    public const int OsReducesAnimation = 1;

    /// <summary>The OS keeps animation.</summary>
    public const int OsKeepsAnimation = 0;

    /// <summary>The OS's reduce-animation answer (§19.10).</summary>
    public static int OsShouldReduceAnimation() => DisplayServer.AccessibilityShouldReduceAnimation();

    /// <summary>
    /// Apply the OS's current answer to the defaults it seeds — never a ceiling (§19.10, KD-28, #79).
    /// <see cref="OsReducesAnimation"/> arms <see cref="InterfaceSettings.ReduceMotion"/>;
    /// <see cref="OsKeepsAnimation"/> disarms it. Any other answer — e.g. <c>-1</c>, the "unqueryable/unknown"
    /// marker (#79) — leaves the settings untouched.
    /// </summary>
    public static UserSettings WithOsReduceMotion(UserSettings defaults, int osAnswer) => osAnswer switch
    {
        OsReducesAnimation => defaults with { Interface = defaults.Interface with { ReduceMotion = true } },
        OsKeepsAnimation => defaults with { Interface = defaults.Interface with { ReduceMotion = false } },
        _ => defaults,  // unknown — keep the caller's defaults
    };

    /// <summary>
    /// Create the parametric defaults: <c>localeCode</c> is the locale a cold boot picks; graphics, audio, camera,
    /// interface and window defaults are fixed, and the sections are filled with their defaults.
    /// </summary>
    public static UserSettings Create(string localeCode) => new(
        Version: SettingsMigrations.CurrentVersion,
        Camera: new CameraSettings(RunInBackground: true),
        Interface: new InterfaceSettings(InterfaceScale: 1.0f),
        Identity: new IdentitySettings(LocaleCode: localeCode),
        Graphics: new GraphicsSettings(
            AntiAliasing: AntiAliasing.Temporal,
            VerticalSync: true,
            VerticalSyncCount: 1),
        Audio: new AudioSettings(Volumes: new float[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f }),
        KeyOverrides: new Dictionary<string, InputBinding>(StringComparer.Ordinal),
        Windows: new Dictionary<string, WindowRecord>(StringComparer.OrdinalIgnoreCase))
    {
        // Sections is set through an initializer rather than the constructor. Each call builds a
        // fresh volume array and fresh dictionaries, so one result can be changed without
        // affecting another. The eight volumes at 1 are full volume for every channel ApplyAudio
        // reads. Key bindings are case-sensitive, while window placements ignore case.
        // ReduceMotion is left at its default; WithOsReduceMotion sets it from the OS answer.
        Sections = SettingsSections.Defaults(),
    };
}
