using System.Collections.Generic;
using Obririx.Net;
using Obririx.Net.Action;
using Calrivan.Protocol;
namespace Calrivan.ClientCore {
/// <summary>
/// Character-local quest and village roster data.
/// </summary>
public sealed partial class GameClient
{
    /// <summary>
    /// Sorted, so rows enumerate in ascending id order.
    /// </summary>
    private readonly SortedDictionary<uint, QuestRowEntry> _quests = new();
    // Villager rows, keyed by id.
    private readonly SortedDictionary<uint, VillageRowEntry> _villages = new();
}
}
