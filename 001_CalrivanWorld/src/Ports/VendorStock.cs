namespace Calrivan.World.Ports;

using System;
using Obririx.Sim.Kernel;

/// <summary>One slot in a vendor's roster — what's for sale, at what price,
/// and how many. <c>Requires</c> is the content id of a quest that must be
/// done before the listing is offered, or null for an unconditioned line.</summary>
public readonly record struct VendorStock(uint Item, string ItemId, int Price, int Limit, string Requires = null)
{
    /// <summary>
    /// Whether this listing is open to <paramref name="character"/>: always when
    /// nothing is required, otherwise only once the required quest is done.
    /// </summary>
    public bool OpenTo(IQuestView quests, EntityId character)
        => Requires == null
           || quests.Status(character, quests.IndexOf(ContentId.Hash(Requires)), out _) == QuestStatus.Done;
}
