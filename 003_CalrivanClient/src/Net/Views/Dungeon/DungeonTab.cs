/*
 * Builds a dev panel tab that drives the static DungeonStates fake by hand: a toggle for drawing
 * it, a live readout of which source is current, a scene choice, buttons that flip fake points and
 * the brand, and a freeze switch. The apply callback writes UseFake every time, but passes on the
 * scene or freeze only when it differs from the last value seen.
 */
using System.Collections.Generic;
using Calrivan.Client.DevPanel;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views.Dungeon;

/// The dungeon client's dev panel tab: the fake the client runs around, by hand.
public sealed class DungeonTab : IDevPanelTab
{
    public string Id => "dungeon";
    public string Title => "Dungeon";
    public int Order => 30;

    /// <summary>
    /// Starts at the same default the scene choice shows, so a first apply with the scene untouched
    /// does not reseed the fake.
    /// </summary>
    string _scene = DungeonStates.LaunchScene() ?? "start";
    bool _freeze;

    public DevPanelTabContent Build(DevPanelContext context) =>
        new(new List<DevSetting>
        {
            new BoolSetting("fake", "Draw the fake state", "Source", DungeonStates.UseFake),
            new ReadoutSetting("source", "Source", "Source",
                () => DungeonStates.Current == null ? "-" : DungeonStates.Current == DungeonStates.Fake ? "fake" : "server"),
            new ChoiceSetting("scene", "Scene", "Fake", FakeDungeonState.Scenes, DungeonStates.LaunchScene() ?? "start"),
            new ButtonSetting("lantern", "Light the next lantern (all lit: douse)", "Fake",
                () => DungeonStates.Fake?.StepLanterns()),
            new ButtonSetting("vents", "Turn the vents", "Fake",
                () => DungeonStates.Fake?.ToggleKind(DungeonPointKind.Vent)),
            new ButtonSetting("hearths", "Light or douse the rest hearths", "Fake",
                () => DungeonStates.Fake?.ToggleKind(DungeonPointKind.RestHearth)),
            new ButtonSetting("brand", "Brand in every hand", "Fake",
                () => DungeonStates.Fake?.ToggleBrand()),
            new BoolSetting("freeze", "Freeze root growth", "Fake", false),
        },
        v =>
        {
            DungeonStates.UseFake = v.Bool("fake");
            var scene = v.Text("scene");
            if (scene != _scene)
            {
                _scene = scene;
                // Reapplying a scene resets the fake's points, brand and doors, so only a real
                // change reaches it; with no fake yet, it is skipped.
                DungeonStates.Fake?.Apply(scene);
            }
            if (v.Bool("freeze") != _freeze)
            {
                _freeze = v.Bool("freeze");
                DungeonStates.Fake?.Freeze(_freeze);
            }
        });
}
