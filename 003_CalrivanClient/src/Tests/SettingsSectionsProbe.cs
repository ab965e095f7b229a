/*
 * Writes a version-2 settings file, opens it through a SettingsStore with a do-nothing engine,
 * then checks the migrated sections, the load warnings, the change events, the saved JSON and a
 * fresh reread. Each failed check adds a message to a list, and the list is joined with "; ", so
 * an empty result means every check passed. The order matters: Update must run before Save so the
 * file holds Cells = 2, and the reread must follow Save so it opens a current-version file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Settings.Store;

namespace Calrivan.Client.Tests;

/// <summary>
/// What transform-registry-file-sections.md adds to the file.
/// </summary>
public partial class SettingsSectionsProbe : Node
{
    /// <summary>
    /// The checks expect the store to repair these values: rumbleStrength 7 reset to the default
    /// with a warning, cells 9 clamped to 5, and the seen list ["b","a","a"," "] deduplicated,
    /// stripped of the blank id and sorted to ["a","b"]; aimPreview true and cameraLead Full are
    /// expected to be changed by the two migrations.
    /// </summary>
    private const string OldFile =
        "{\"version\":2,\"interface\":"
        + "{\"textSize\":1.25,\"combatFeel\":{\"aimLook\":\"Crisp\",\"aimPreview\":true,\"cameraLead\":\"Full\",\"rumbleStrength\":7},"
        + "\"minimap\":{\"shape\":\"Square\",\"cells\":9},\"onboarding\":{\"hints\":false,\"seen\":[\"b\",\"a\",\"a\",\" \"]}}}";

    /// <summary>
    /// Writes a file from an older build under <paramref name="folder"/>, which
    /// the store migrates, and checks what the store did with it.
    /// Empty means it passed.
    /// </summary>
    public string Run(string folder)
    {
        string path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, OldFile);
        SettingsStore store = Open(path);
        UserSettings u = store.Current;
        var failures = new List<string>();
        // Expect records a failure and does not throw, so a single run reports every failing
        // check.
        void Expect(bool ok, string what) { if (!ok) failures.Add(what); }

        Expect(GameSettings.CombatFeel(u).AimLook == AimLookStyle.Crisp, "combatFeel.aimLook not read");
        Expect(!GameSettings.CombatFeel(u).AimPreview, "the aim-preview-off migration did not run");
        Expect(
            GameSettings.CombatFeel(u).CameraLead == WorldRendering.Camera.CameraLead.Light,
            "the camera-lead-light migration did not run"
        );
        Expect(
            GameSettings.CombatFeel(u).RumbleStrength == CombatFeelSettings.Default.RumbleStrength,
            "an out-of-range rumble strength was kept"
        );
        Expect(
            store.Report.Warnings.Any(w => w.Contains("rumbleStrength", StringComparison.Ordinal)),
            "no warning for the bad rumble strength"
        );
        Expect(
            GameSettings.Minimap(u).Shape == MinimapShape.Square && GameSettings.Minimap(u).Cells == 5,
            "minimap not read or zoom not clamped"
        );
        Expect(
            !GameSettings.Onboarding(u).Hints && GameSettings.Onboarding(u).Seen.SequenceEqual(new[] { "a", "b" }),
            "onboarding seen ids not cleaned"
        );
        Expect(u.Interface.TextSize == 1.25f, "a built-in value next to the sections was lost");
        // SequenceEqual checks both which migrations ran and their order.
        Expect(
            store.Report.MigrationsApplied.SequenceEqual(new[] { "aim-preview-off", "camera-lead-light" }),
            "migrations: " + string.Join(",", store.Report.MigrationsApplied)
        );

        // A section change fires once for its type and not for the layer.
        var sections = new List<Type>();
        // Both handlers are subscribed only after loading, so they see just the Update below.
        var layers = new List<SettingsChange>();
        store.SectionChanged += sections.Add;
        store.Changed += layers.Add;
        // A section-only edit is expected to raise SectionChanged once with
        // typeof(MinimapSettings) and to raise Changed not at all.
        store.Update(u => u.With(GameSettings.Minimap(u) with { Cells = 2 }));
        Expect(
            sections.SequenceEqual(new[] { typeof(MinimapSettings) }) && layers.Count == 0,
            "change events: " + string.Join(",", sections.Select(t => t.Name))
        );

        // Saved inside the interface group, next to the built-ins.
        store.Save();
        // The raw JSON is parsed to confirm that the sections are written as keys inside the
        // "interface" object.
        JsonObject file = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        JsonObject core = file["interface"]!.AsObject();
        Expect(file["version"]!.GetValue<int>() == SettingsMigrations.CurrentVersion, "saved version");
        Expect(core["combatFeel"]?["aimLook"]?.GetValue<string>() == "Crisp", "saved interface.combatFeel.aimLook");
        Expect(core["minimap"]?["cells"]?.GetValue<int>() == 2, "saved interface.minimap.cells");
        // A count of 2 shows that the cleaned seen list, not the original four entries, was saved.
        Expect(core["onboarding"]?["seen"]?.AsArray().Count == 2, "saved interface.onboarding.seen");

        // A second store on the same path must read back equal Sections and Interface values and,
        // because the version is now current, must apply no migrations.
        SettingsStore reread = Open(path);
        Expect(
            reread.Current.Sections.Equals(store.Current.Sections)
                && reread.Current.Interface == store.Current.Interface,
            "the saved file read back differently"
        );
        Expect(reread.Report.MigrationsApplied.Count == 0, "a current file ran migrations");

        return string.Join("; ", failures);
    }

    /// <summary>
    /// Each call builds an independent store with a fixed "en" environment, a delegate returning 0
    /// and a null final argument.
    /// </summary>
    private static SettingsStore Open(string path) =>
        new(
            path,
            new SettingsEnvironment("en", "en", new[] { "en" }, () => 0, null),
            new LocaleDetector(),
            new NoEngine()
        );

    /// <summary>
    /// Its methods are empty, so loading and updating the store changes nothing in the running
    /// engine.
    /// </summary>
    private sealed class NoEngine : ISettingsEngine
    {
        public void ApplyRunInBackground(bool run) { }
        public void ApplyAudio(AudioSettings audio) { }
        public void ApplyFrameCap(int verticalSyncCount) { }
        public void ApplyVerticalSync(bool enabled, int verticalSyncCount) { }
    }
}
