/*
 * Registers the game's three preference sections (combat feel, minimap and onboarding) with the
 * settings store, and gives UserSettings a typed accessor for each. Each section pairs a default
 * record with a writer that flattens it into a JsonObject and a reader that rebuilds it one key at
 * a time. The reader passes the matching default field as each key's fallback. Combat feel also
 * carries numbered migrations that rewrite an older document. Onboarding carries a Clean step that
 * normalizes its acknowledgement list once it has been read. All three sections sit in the
 * "interface" group under distinct keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Settings.Store;

namespace Calrivan.Client.Game;

/// <summary>The game's own versioned preferences: the typed reads the HUD, combat and
/// presentation read, plus the sections the player changes in Settings.</summary>
public static class GameSettings
{
    /// <summary>
    /// Typed read of the combat-feel section through Section&lt;T&gt;. The migrations below call it
    /// on the document they are rewriting, and the settings pages call it on the current settings.
    /// </summary>
    public static CombatFeelSettings CombatFeel(this UserSettings settings) =>
        settings.Section<CombatFeelSettings>();

    public static MinimapSettings Minimap(this UserSettings settings) =>
        settings.Section<MinimapSettings>();

    public static OnboardingSettings Onboarding(this UserSettings settings) =>
        settings.Section<OnboardingSettings>();

    /// <summary>
    /// Every entry gives group, key, default, writer and reader. Migration 4 returns the document
    /// untouched unless the lead is Full, so Off and Light pass through, and only Full becomes
    /// Light. The onboarding writer stores hints as a bool and seen as a string array, and its
    /// reader falls back to the default for each. Clean then runs OrdinalSet, which drops blank
    /// ids, removes duplicates and sorts ordinally, so ["b", "a", "b", " "] becomes ["a", "b"].
    /// </summary>
    internal static SettingsSection[] Sections() =>
    [
        new SettingsSection<CombatFeelSettings>("interface", "combatFeel", CombatFeelSettings.Default,
            WriteCombatFeel, ReadCombatFeel)
        {
            // Version 3 turns the aim preview off; version 4 softens a full camera lead to light.
            Migrations =
            [
                new SettingsMigration(3, "aim-preview-off",
                    document => document.With(CombatFeel(document) with { AimPreview = false })),
                new SettingsMigration(4, "camera-lead-light",
                    document => CombatFeel(document).CameraLead != WorldRendering.Camera.CameraLead.Full
                        ? document
                        : document.With(CombatFeel(document) with { CameraLead = WorldRendering.Camera.CameraLead.Light })),
            ],
        },
        new SettingsSection<MinimapSettings>("interface", "minimap", MinimapSettings.Default,
            WriteMinimap, ReadMinimap),
        new SettingsSection<OnboardingSettings>("interface", "onboarding", OnboardingSettings.Default,
            o => new JsonObject { ["hints"] = o.Hints, ["seen"] = SettingsJson.StringArray(o.Seen) },
            (r, o, d) => new OnboardingSettings(r.Bool(o, "hints", d.Hints), r.Strings(o, "seen", d.Seen)))
        {
            // A hand-edit that breaks the acknowledgement set's shape — a duplicate, a blank
            // row, any order — is healed by the reader itself: unique ordinal ids, the shape
            // every writer produces.
            Clean = o => o with { Seen = OrdinalSet(o.Seen) },
        },
    ];

    /// <summary>Unique, nonblank acknowledgement ids in ordinal order — the reader's
    /// self-healing shape for onboarding.seen (a hand-edited file is repaired the moment it is
    /// read back, not at the next write).</summary>
    private static IReadOnlyList<string> OrdinalSet(IReadOnlyList<string> ids) =>
        Array.AsReadOnly(ids.Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray());

    /// <summary>
    /// Enum fields are stored by name through ToString, for example "Light" for a camera lead, and
    /// ReadCombatFeel parses them back with r.Enum. Every key here must match the reader's key
    /// exactly, or the stored value is ignored and the default comes back on the next read.
    /// </summary>
    private static JsonObject WriteCombatFeel(CombatFeelSettings f) => new()
    {
        ["hitstop"] = f.Hitstop,
        ["perfectGuardText"] = f.PerfectGuardText,
        ["weaponTrails"] = f.WeaponTrails,
        ["strikeOverlay"] = f.StrikeOverlay,
        ["damageNumbers"] = f.DamageNumbers,
        ["cameraKick"] = f.CameraKick,
        ["allGroundTelegraphs"] = f.AllGroundTelegraphs,
        ["holdToHeavy"] = f.HoldToHeavy,
        ["hitstopProfile"] = f.HitstopProfile.ToString(),
        ["rumble"] = f.Rumble,
        ["rumbleStrength"] = f.RumbleStrength,
        ["threatEdges"] = f.ThreatEdges,
        ["cameraLead"] = f.CameraLead.ToString(),
        ["aimIndicator"] = f.AimIndicator,
        ["aimOpacity"] = f.AimOpacity,
        ["aimPreview"] = f.AimPreview,
        ["gameCursor"] = f.GameCursor,
        ["aimLook"] = f.AimLook.ToString(),
        ["aimAssist"] = f.AimAssist.ToString(),
    };

    /// <summary>
    /// The first four values go to the constructor and the rest are init properties; each one falls
    /// back to the default's field. RumbleStrength is read with the range 0 to 1 and AimOpacity
    /// with 0.2 to 1, the same ranges as the sliders on the settings page.
    /// </summary>
    private static CombatFeelSettings ReadCombatFeel(
        SettingsReader r, JsonObject o, CombatFeelSettings d) => new(
            r.Bool(o, "hitstop", d.Hitstop),
            r.Bool(o, "perfectGuardText", d.PerfectGuardText),
            r.Bool(o, "weaponTrails", d.WeaponTrails),
            r.Bool(o, "strikeOverlay", d.StrikeOverlay))
        {
            DamageNumbers = r.Bool(o, "damageNumbers", d.DamageNumbers),
            CameraKick = r.Bool(o, "cameraKick", d.CameraKick),
            AllGroundTelegraphs = r.Bool(o, "allGroundTelegraphs", d.AllGroundTelegraphs),
            HoldToHeavy = r.Bool(o, "holdToHeavy", d.HoldToHeavy),
            HitstopProfile = r.Enum(o, "hitstopProfile", d.HitstopProfile),
            Rumble = r.Bool(o, "rumble", d.Rumble),
            RumbleStrength = r.Bounded(o, "rumbleStrength", d.RumbleStrength, 0f, 1f),
            ThreatEdges = r.Bool(o, "threatEdges", d.ThreatEdges),
            CameraLead = r.Enum(o, "cameraLead", d.CameraLead),
            AimIndicator = r.Bool(o, "aimIndicator", d.AimIndicator),
            AimOpacity = r.Bounded(o, "aimOpacity", d.AimOpacity, 0.2f, 1f),
            AimPreview = r.Bool(o, "aimPreview", d.AimPreview),
            GameCursor = r.Bool(o, "gameCursor", d.GameCursor),
            AimLook = r.Enum(o, "aimLook", d.AimLook),
            AimAssist = r.Enum(o, "aimAssist", d.AimAssist),
        };

    /// <summary>
    /// Shape, corner and size are written as enum names, while cells is written as a plain integer.
    /// </summary>
    private static JsonObject WriteMinimap(MinimapSettings m) => new()
    {
        ["shown"] = m.Shown,
        ["shape"] = m.Shape.ToString(),
        ["corner"] = m.Corner.ToString(),
        ["size"] = m.Size.ToString(),
        ["cells"] = m.Cells,
        ["monsters"] = m.Monsters,
    };

    /// <summary>
    /// Cells is clamped to 2 through 5 after reading, which is the zoom slider's range, so a
    /// hand-edited 9 becomes 5 and a 0 becomes 2.
    /// </summary>
    private static MinimapSettings ReadMinimap(
        SettingsReader r, JsonObject o, MinimapSettings d) => new(
            r.Bool(o, "shown", d.Shown),
            r.Enum(o, "shape", d.Shape),
            r.Enum(o, "corner", d.Corner),
            r.Enum(o, "size", d.Size),
            Math.Clamp(r.Int(o, "cells", d.Cells), 2, 5),
            r.Bool(o, "monsters", d.Monsters));
}
