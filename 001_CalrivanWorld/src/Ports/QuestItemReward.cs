using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>One "give_item" reward line: an item content id and how many to give.</summary>
public readonly record struct QuestItemReward(string Item, int Count)
{
    /// <summary>
    /// Recomputed from Item on every read; nothing is cached.
    /// </summary>
    public uint Hash => ContentId.Hash(Item);
}
