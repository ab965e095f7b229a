/*
 * Immutable record of one quest for display: Step of Steps progress, objective ways, past events,
 * area and reward text.
 */
using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Quests.Model;

public sealed record QuestEntry(
    uint Hash, string Id, string Title, string Giver, bool Done,
    int Step, int Steps, string Now, string WhereWas,
    IReadOnlyList<QuestWayView> Ways, IReadOnlyList<string> Happened,
    string Area, string Reward)
{
    /// <summary>
    /// Empty by default when no item rewards are given.
    /// </summary>
    public IReadOnlyList<Calrivan.World.Ports.QuestItemReward> RewardItems { get; init; }
        = Array.Empty<Calrivan.World.Ports.QuestItemReward>();
}
