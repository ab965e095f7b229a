using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Quests.Model;

/// <summary>
/// A quest row's wire status in the quest log's words: not taken yet, under way, handed in.
/// </summary>
public static class ProgressStatus
{
    public const byte Locked = QuestRowEntry.StatusNone;
    public const byte Active = QuestRowEntry.StatusActive;
    public const byte Done = QuestRowEntry.StatusDone;
}
