namespace Calrivan.Client.Ui.Quests;

/// <summary>
/// What the quest journal can do. Progress needs no seam: it comes from the journal the bridge already polls.
/// </summary>
public interface IQuestSink
{
    /// <summary>A wire index, not a row of the rendered list — only active quests have one.</summary>
    public bool Abandon(int questIndex);
}
