using System;
using System.Collections.Generic;
using System.IO;
using Obririx.Sim.Kernel;
using Godot;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Quests;

/// <summary>
/// The quests pack the player's journal is drawn from, read once.
///
/// Every quest in the packs, in id order, the villages, and which quests are the notice-boards'
/// own. The packs named by <c>HG_PACKS</c> are read when it is set, the shipped ones otherwise;
/// a pack that fails to read leaves everything empty with a warning.
/// </summary>
public static class QuestContent
{
    /// <summary>
    /// The default Lazy mode reads the packs once, even on a concurrent first access. The result,
    /// including the empty fallback, is kept, so a failed read is never retried.
    /// </summary>
    private static readonly Lazy<(IReadOnlyList<QuestDef> Quests, IReadOnlyList<VillageDef> Villages,
        IReadOnlySet<uint> BoardQuests)> s_defs = new(() =>
    {
        try
        {
            string? paths = System.Environment.GetEnvironmentVariable("HG_PACKS");
            // An empty HG_PACKS counts as unset and falls back to the shipped packs.
            DefDb db = string.IsNullOrEmpty(paths) ? HgContent.Shipped : HgContent.Load(paths);
            return (
                QuestCatalog.InIdOrder(db),
                new System.Collections.Generic.List<VillageDef>(db.All<VillageDef>("villages")),
                Calrivan.Client.Ui.Quests.Model.QuestMarks.BoardQuests(QuestCatalog.Boards(db)));
        }
        catch (Exception ex) when (ex is IOException or FormatException or SimFormatException)
        {
            GD.PushWarning("quests: " + ex.Message);
            return (Array.Empty<QuestDef>(), Array.Empty<VillageDef>(), new HashSet<uint>());
        }
    });

    /// <summary>The quests, id order.</summary>
    public static IReadOnlyList<QuestDef> Quests => s_defs.Value.Quests;

    /// <summary>The villages.</summary>
    public static IReadOnlyList<VillageDef> Villages => s_defs.Value.Villages;

    /// <summary>The quests a village's notice-board carries — drawn from the board's own tables.</summary>
    public static IReadOnlySet<uint> BoardQuests => s_defs.Value.BoardQuests;
}
