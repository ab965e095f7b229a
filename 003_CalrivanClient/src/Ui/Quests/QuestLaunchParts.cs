using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Quests;

/// <summary>
/// Registers the quest journal's launch parts — the log and the minimap's marker for its pin —
/// from a module initialiser.
/// </summary>
internal static class QuestLaunchParts
{
    /// <summary>
    /// Runs when the module loads, so registration needs no explicit call. The catalog receives
    /// factories, not instances.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register(
        "ui.quests",
        () => new QuestLogPart(),
        () => new QuestMarkerPart());
}
