using Godot;
using Calrivan.Client.DevPanel;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Dev panel tab holding the creature cosmetics toggle.
/// </summary>
public sealed class CreaturesTab : IDevPanelTab
{
    public string Id => "creatures";
    public string Title => "Creatures";
    public int Order => 40;

    /// <summary>
    /// The toggle starts from the current switch, and applying writes it straight back. The tab
    /// keeps no copy of its own.
    /// </summary>
    public DevPanelTabContent Build(DevPanelContext context) => new(
        [new BoolSetting("extras", "Tail springs and the shake fidget", "Life", CreatureExtras.On)],
        values => CreatureExtras.On = values.Bool("extras"));
}

/// <summary>
/// Only the exact value "1" turns the cosmetics on. An unset or any other value leaves them off.
/// </summary>
public static class CreatureExtras
{
    /// <summary>
    /// Client-local switch for the creature cosmetics, seeded from HG_CREATURE_EXTRAS once at
    /// startup; the creatures tab's "extras" toggle is the control.
    /// </summary>
    public static bool On { get; set; } = OS.GetEnvironment("HG_CREATURE_EXTRAS") == "1";
}
