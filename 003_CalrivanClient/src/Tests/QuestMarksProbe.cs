using Godot;
using Calrivan.Client.Ui.Quests;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>
/// Quest verification harness: resolves catalogue indexes by their authored id so the
/// headless runner needs no index map that would drift when a quest is added. Reads
/// <see cref="QuestContent.Quests"/>, so the index is the catalogue index.
/// </summary>
public partial class QuestMarksProbe : Node
{
    public int IndexOf(string id)
    {
        var hash = ContentId.Hash(id);
        var qs = QuestContent.Quests;
        // Linear scan; the first quest with a matching hash wins, and -1 means no match.
        for (var i = 0; i < qs.Count; i++) if (qs[i].Hash == hash) return i;
        return -1;
    }
}
